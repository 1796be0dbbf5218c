/*
 * Maps a colour to the velocity of the nearest entry in a list of named RGB colour entries,
 * comparing only red, green and blue.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SymeVex {
[System.Serializable]
public class MidiLedColorEntry
{
    public string name;
    public float[] rgb;
    public int velocity;

    /// <summary>
    /// Entries with a null or shorter-than-three rgb array read as black, so they still take part
    /// in the nearest-colour search.
    /// </summary>
    public Color ToColor()
    {
        if (rgb == null || rgb.Length < 3) return Color.black;
        return new Color(rgb[0], rgb[1], rgb[2]);
    }
}

[System.Serializable]
public class MidiLedPreset
{
    public string name;
    public string init_sysex;
    public List<MidiLedColorEntry> colors;

    /// <summary>
    /// Uses Euclidean distance in RGB with alpha ignored, and strict less-than keeps the first of
    /// equal matches. Example: input (1,0,0) against (0.9,0,0) at velocity 7 and (1,0,0) at
    /// velocity 5 gives 0.1 and 0, so 5. Null or empty colors returns 0.
    /// </summary>
    public int FindClosestVelocity(Color input)
    {
        if (colors == null || colors.Count == 0)
            return 0;

        float minDist = float.MaxValue;
        int bestVelocity = 0;

        foreach (var c in colors)
        {
            Color col = c.ToColor();
            float dist = Vector3.Distance(new Vector3(input.r, input.g, input.b), new Vector3(col.r, col.g, col.b));
            if (dist < minDist)
            {
                minDist = dist;
                bestVelocity = c.velocity;
            }
        }
        return bestVelocity;
    }
}

}
