/*
 * Holds serializable records for MIDI note and knob readings, with equality comparers for them,
 * plus one container per UI kind (Toggle, Slider, Button, TMP_Dropdown). Each container pairs its
 * UI list with lists of mapping toggles, note infos, knob infos and key codes. The comparers let
 * these records be compared and hashed by content rather than by reference.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// MIDI Noteの情報を保持するクラス
/// </summary>
[System.Serializable]
public class MidiNoteInfomation { public MidiInputManager.MidiChannel MidiChannel; public int noteNum; public float velocity; }
/// <summary>
/// MIDI Noteの比較クラス
/// </summary>
public class CompareMidiNoteInfomation : IEqualityComparer<MidiNoteInfomation>
{
    public bool Equals(MidiNoteInfomation p1, MidiNoteInfomation p2)
    {
        // The reference check returns true at once for the same instance, or for two nulls.
        if (p1 == p2)
        {
            return true;
        }

        // Velocity is compared exactly as a float, so the same channel and note number with
        // velocities 0.5 and 0.6 count as different notes.
        if (p1.MidiChannel == p2.MidiChannel && p1.noteNum == p2.noteNum && p1.velocity == p2.velocity)
        {
            return true;
        }

        return false;
    }

    public int GetHashCode(MidiNoteInfomation p)
    {
        int i = p.MidiChannel.GetHashCode();
        int n = p.noteNum.GetHashCode();
        int v = p.velocity.GetHashCode();

        // XOR does not depend on field order. For example, hash parts 5 and 3 give 6 whichever
        // field holds which, so such collisions are settled by Equals. Equal records always hash
        // alike because every compared field feeds the hash.
        return (i ^ n ^ v);
    }
}

/// <summary>
/// Midi Knobの情報を保持するクラス
/// </summary>
[System.Serializable]
public class MidiKnobInfomation { public MidiInputManager.MidiChannel MidiChannel; public int knobNum; public float value; }
/// <summary>
/// Midi Knobの情報を保持するクラス
/// </summary>
public class CompareMidiKnobInfomation : IEqualityComparer<MidiKnobInfomation>
{
    public bool Equals(MidiKnobInfomation p1, MidiKnobInfomation p2)
    {
        if (p1 == p2)
        {
            return true;
        }

        // The knob's value is part of equality, so two readings of one knob at different values
        // are not equal.
        if (p1.MidiChannel == p2.MidiChannel && p1.knobNum == p2.knobNum && p1.value == p2.value)
        {
            return true;
        }

        return false;
    }

    public int GetHashCode(MidiKnobInfomation p)
    {
        int i = p.MidiChannel.GetHashCode();
        int n = p.knobNum.GetHashCode();
        int v = p.value.GetHashCode();

        return (i ^ n ^ v);
    }
}

/// <summary>
/// Toggle用IList
/// </summary>
[System.Serializable]
public class ToggleUIInformation
{
    /// <summary>
    /// Toggleのリスト
    /// </summary>
    public List<Toggle> toggleList;
    /// <summary>
    /// The Slider, Button and Dropdown containers repeat these same four lists under the same
    /// names, so code that handles one UI kind can use the same field names for the others.
    /// </summary>
    public List<Toggle> mappingToggles;
    public List<MidiNoteInfomation> midiNoteInfoList;
    public List<MidiKnobInfomation> midiKnobInfoList;
    public List<KeyCode> keyCodeList;
}

/// <summary>
/// Slider用IList
/// </summary>
[System.Serializable]
public class SliderUIInformation
{
    /// <summary>
    /// Sliderのリスト
    /// </summary>
    public List<Slider> sliderList;

    public List<Toggle> mappingToggles;
    public List<MidiNoteInfomation> midiNoteInfoList;
    public List<MidiKnobInfomation> midiKnobInfoList;
    public List<KeyCode> keyCodeList;
}

/// <summary>
/// Button用IList
/// </summary>
[System.Serializable]
public class ButtonUIInformation
{
    /// <summary>
    /// Buttonのリスト
    /// </summary>
    public List<Button> buttonList;
    public List<Toggle> mappingToggles;
    public List<MidiNoteInfomation> midiNoteInfoList;
    public List<MidiKnobInfomation> midiKnobInfoList;
    public List<KeyCode> keyCodeList;
}

/// <summary>
/// DropdownTMP用IList
/// </summary>
[System.Serializable]
public class DropdownTMPUIInformation
{
    /// <summary>
    /// DropdownのリストTMP版
    /// </summary>
    public List<TMP_Dropdown> dropdownList;
    public List<Toggle> mappingToggles;
    public List<MidiNoteInfomation> midiNoteInfoList;
    public List<MidiKnobInfomation> midiKnobInfoList;
    public List<KeyCode> keyCodeList;
}
