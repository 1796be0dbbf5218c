/*
 * On start, copies the sprite's texture pixels and makes every pixel with a full red channel
 * transparent. The result is shown as a new sprite on a SpriteRenderer added to this object.
 */
using System.Collections.Generic;
using UnityEngine;

public class PngToMeshTest : MonoBehaviour
{
    public Texture2D tex;
    public Texture2D newText;
    public Sprite sprite;
    public List<Color> colorList;

    private Sprite mySprite;

    SpriteRenderer sr;
    // Start is called before the first frame update
    void Start()
    {
        sr = gameObject.AddComponent<SpriteRenderer>();
        // Sized from tex, so tex must match the sprite texture's size, because SetPixels below
        // writes that texture's pixel count.
        newText = new Texture2D(tex.width, tex.height, TextureFormat.ARGB32,false);
        // GetPixels needs the sprite's texture to be readable.
        Color[] pixels = sprite.texture.GetPixels();
        for (int i = 0; i < pixels.Length; i++)
        {
            Debug.Log(pixels[i]);
            // Only red at exactly 1.0 counts, so white turns clear while a pixel with red 0.99 is
            // kept.
            if (pixels[i].r == 1.0f)
            {
                pixels[i] = Color.clear;
            }
        }
        
        newText.SetPixels(pixels);
        newText.Apply();
        
        // The pivot is at the centre, with 100 texture pixels per world unit.
        mySprite = Sprite.Create(newText, new Rect(0,0,newText.width,newText.height), new Vector2(0.5f,0.5f), 100);
        sr.sprite = mySprite;
        
    }
    
}
