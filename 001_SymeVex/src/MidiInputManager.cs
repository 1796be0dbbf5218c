/*
 * Receives note-on, note-off and knob events from the RtMidiMultiDevice delegates. Each event goes
 * first to MidiMappingManager, when one exists, then to every UIInspector in uIInspectorList.
 * Start subscribes and OnDestroy unsubscribes, so events arrive only while the component exists.
 * The first read of Instance creates a GameObject carrying this component when none is stored yet.
 */
using System.Collections.Generic;
using SymeVex;
using SymeVex.UIToolkit;
using UnityEngine;

/// <summary>
/// MIDI入力を受け取り、MidiMappingManagerとUIInspectorへ転送する
/// </summary>
public class MidiInputManager : MonoBehaviour
{
    /// <summary>
    /// MidiInputのチャンネル数
    /// </summary>
    public enum MidiChannel
    {
        Ch1,
        Ch2,
        Ch3,
        Ch4,
        Ch5,
        Ch6,
        Ch7,
        Ch8,
        Ch9,
        Ch10,
        Ch11,
        Ch12,
        Ch13,
        Ch14,
        Ch15,
        Ch16,
        /// <summary>
        /// All comes after Ch16, so Ch1 to Ch16 become 0 to 15 and All becomes 16 in the int casts
        /// below.
        /// </summary>
        All,
    }

    private static MidiInputManager mInstance;

    private MidiInputManager()
    {
    }

    public static MidiInputManager Instance
    {
        get
        {
            if (mInstance == null)
            {
                var obj = new GameObject("MidiInputManager");
                mInstance = obj.AddComponent<MidiInputManager>();
            }

            return mInstance;
        }
    }

    [SerializeField] public List<UIInspector> uIInspectorList = new List<UIInspector>();

    public void Init()
    {
    }

    private void Start()
    {
        RtMidiMultiDevice.noteOnDelegate += GetNoteOn;
        RtMidiMultiDevice.noteOffDelegate += GetNoteOff;
        RtMidiMultiDevice.knobDelegate += GetKnob;
    }
    //<param name="deviceName">MidiControllereの名前</param>
    //<param name="midiChannel">チャンネルのInt</param>
    //<param name="noteNum">ノーツ</param>
    //<param name="velocity">どれだけ強く押したか</param>
    //<param name="knobNum">ノブのいくつ目かわかるプロパティー</param>
    //<param name="knobValue">どこまで回して入るか絶対値</param>

    //どのWindowにおいても押されたら一回呼ばれる関数
    void GetNoteOn(string deviceName, MidiChannel midiChannel, int noteNum, float velocity)
    {
        // Soft presses are dropped: a velocity of 0.6 is ignored and 0.61 passes. Note-off has no
        // such filter, so a release still arrives for a press dropped here.
        if (velocity <= 0.6f)
        {
            return;
        }
        #region UIの状態を変更する

        MidiMappingManager.instance?.OnMidiNoteOn((int)midiChannel, noteNum, velocity);

		// The mapping manager is called before the inspectors, and the inspectors are called in
		// list order.
		foreach (UIInspector uIInspector in uIInspectorList)
        {
            uIInspector.CallbackUIFromMidiNoteOn(midiChannel, noteNum, velocity);
        }
        #endregion
    }

    //どのWindowにおいても離されたら一回呼ばれる関数
    void GetNoteOff(string deviceName, MidiChannel midiChannel, int noteNum)
    {
        #region UIの状態を変更する

        MidiMappingManager.instance?.OnMidiNoteOff((int)midiChannel, noteNum);

		foreach (UIInspector uIInspector in uIInspectorList)
        {
            uIInspector.CallbackUIFromMidiNoteOff(midiChannel, noteNum);
        }
        #endregion
    }

    //どのWindowにおいても呼ばれる関数
    void GetKnob(string deviceName, MidiChannel midiChannel, int knobNum, float knobValue)
    {
        #region UIの状態を変更する

        MidiMappingManager.instance?.OnMidiCC((int)midiChannel, knobNum, knobValue);

		foreach (UIInspector uIInspector in uIInspectorList)
        {
            uIInspector.CallbackUIFromMidiKnob(midiChannel, knobNum, knobValue);
        }
        #endregion
    }

    private void OnDestroy()
    {
        // The delegates are static, so without these removals they would keep a reference to this
        // destroyed component and keep calling it.
        RtMidiMultiDevice.noteOnDelegate -= GetNoteOn;
        RtMidiMultiDevice.noteOffDelegate -= GetNoteOff;
        RtMidiMultiDevice.knobDelegate -= GetKnob;
    }
}
