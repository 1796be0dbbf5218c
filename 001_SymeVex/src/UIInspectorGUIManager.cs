/*
 * Builds the inspector list of MIDI note, MIDI knob and key bindings for the UI elements whose
 * mapping toggles appear in toggleList. InitInspectorWindow clears the three sets of parallel row
 * lists, destroys the old rows and calls UpdateUIInspectorGUI. That method walks toggle, slider,
 * button and dropdown info in this order and adds one prefab row for each binding not already
 * listed. DeleteMidiInfoContentManager passes each toggled-on row's list index to uIInspector and
 * then rebuilds the whole window. In update mode, a slider's new knob binding first removes that
 * slider's last knob row through the same delete-and-rebuild path.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIInspectorGUIManager : MonoBehaviour
{
    /// <summary>
    /// Mirrors modeToggle through SwitchMode, and only the slider knob pass reads it to choose
    /// between appending and replacing.
    /// </summary>
    [SerializeField] private bool isAddMode = false;
    [SerializeField] public Toggle modeToggle;
    [SerializeField] string uiName = "UIName";
    /// <summary>
    /// This pattern repeats for the list properties below: other code can set the value through the
    /// public setter, while the getter is private and this class reads the backing field directly.
    /// </summary>
    public string UIName {private get{ return uiName; }set{ uiName = value; }}

    /// <summary>
    /// An info entry adds rows only when one of its mappingToggles compares equal to an entry here.
    /// Entries that match none are ignored.
    /// </summary>
    [SerializeField] List<Toggle> toggleList = new List<Toggle>();
    public List<Toggle> ToggleList {private get{ return toggleList; }set{ toggleList = value; }}
    [SerializeField] List<ToggleUIInformation> toggleUIInfoList = new List<ToggleUIInformation>();
    public List<ToggleUIInformation> ToggleUIInfoList {private get{ return toggleUIInfoList; }set{ toggleUIInfoList = value; }}
    [SerializeField] List<SliderUIInformation> sliderUIInfoList = new List<SliderUIInformation>();
    public List<SliderUIInformation> SliderUIInfoList {private get{ return sliderUIInfoList; }set{ sliderUIInfoList = value; }}
    [SerializeField] List<ButtonUIInformation> buttonUIInfoList = new List<ButtonUIInformation>();
    public List<ButtonUIInformation> ButtonUIInfoList {private get{ return buttonUIInfoList; }set{ buttonUIInfoList = value; }}
    [SerializeField] List<DropdownTMPUIInformation> dropdownTMPUIInfoList = new List<DropdownTMPUIInformation>();
    public List<DropdownTMPUIInformation> DropdownTMPUIInfoList {private get{ return dropdownTMPUIInfoList; }set{ dropdownTMPUIInfoList = value; }}
    
    /// <summary>
    /// noteContentList, noteChannelList and noteNumList are appended together, so index r in all
    /// three describes the same row. That index is stored as the row's Index and passed to
    /// DeleteMappingFromGUIManager.
    /// </summary>
    [SerializeField] List<GameObject> noteContentList = new List<GameObject>();
    [SerializeField] List<MidiInputManager.MidiChannel> noteChannelList = new List<MidiInputManager.MidiChannel>();
    [SerializeField] List<int> noteNumList = new List<int>();
    /// <summary>
    /// The knob lists follow the same alignment rule as the note lists. FindLastKnobRow returns an
    /// index into knobChannelList that is then used directly on knobContentList.
    /// </summary>
    [SerializeField] List<GameObject> knobContentList = new List<GameObject>();
    [SerializeField] List<MidiInputManager.MidiChannel> knobChannelList = new List<MidiInputManager.MidiChannel>();
    [SerializeField] List<int> knobNumList = new List<int>();
    /// <summary>
    /// Key rows are deduplicated by KeyCode alone. keyContentList and keyCodeList stay
    /// index-aligned.
    /// </summary>
    [SerializeField] List<GameObject> keyContentList = new List<GameObject>();
    [SerializeField] List<KeyCode> keyCodeList = new List<KeyCode>();

    [SerializeField] TMP_Text textTMP;

    /// <summary>
    /// New rows are parented here. InitInspectorWindow destroys every child of this object, so it
    /// should hold only generated rows.
    /// </summary>
    [SerializeField] GameObject content;
    /// <summary>
    /// Each instance must carry a MidiInfoToggleContentManager for initialization and a Toggle,
    /// because deletion reads isOn from it.
    /// </summary>
    [SerializeField] GameObject midiInfoToggleContent;

    /// <summary>
    /// Receives the row index, MIDI type and key flag of each deleted row.
    /// </summary>
    public UIInspector uIInspector;


    private void Start() 
    {
        //トグルを変えた時に実行するメソッドを追加
        modeToggle.onValueChanged.AddListener((value) =>
        {
            // Until Start has run, changes to modeToggle do not reach isAddMode.
            SwitchMode(value);
        });
    }

    //追加/更新モードウィンドウを初期化する
    public void InitInspectorWindow()
    {
        // Setting isOn fires onValueChanged only when the value actually changes, so every rebuild
        // leaves the window in add mode.
        modeToggle.isOn = true;

        // The duplicate checks in UpdateUIInspectorGUI read these lists. If they were not cleared,
        // bindings from the previous build would count as listed and get no new row.
        noteContentList.Clear();
        noteChannelList.Clear();
        noteNumList.Clear();
        knobContentList.Clear();
        knobChannelList.Clear();
        knobNumList.Clear();
        keyContentList.Clear();
        keyCodeList.Clear();
        // Destroy takes effect at the end of the frame, so the old rows remain children of content
        // until then. They are no longer referenced by any list.
        foreach (Transform child in content.transform)
        {
            Destroy(child.gameObject);
        }
        textTMP.text = uiName;
        UpdateUIInspectorGUI();
    }

    //呼び出された時に、現在のGUI情報をもとに表示するメソッド
    public void UpdateUIInspectorGUI()
    {
        //ｺﾞﾘﾗ押し
        foreach (ToggleUIInformation toggleUIInfo in toggleUIInfoList)
        {
            foreach (Toggle toggle in toggleUIInfo.mappingToggles)
            {
                // Each toggleList entry equal to this mapping toggle reruns the block. Repeated
                // runs add nothing because of the duplicate checks.
                foreach (Toggle t in toggleList)
                {
                    if (toggle == t)
                    {
                        foreach (MidiNoteInfomation midiNoteInfo in toggleUIInfo.midiNoteInfoList)
                        {
                            // A note is skipped only when the same channel and number pair is
                            // already listed in one entry.
                            if (!IsListed(noteChannelList, noteNumList, midiNoteInfo.MidiChannel, midiNoteInfo.noteNum))
                            {
                                noteChannelList.Add(midiNoteInfo.MidiChannel);
                                noteNumList.Add(midiNoteInfo.noteNum);
                                // The row is created at the origin as a child of content.
                                var knobInstance = Instantiate(
                                    midiInfoToggleContent,
                                    new Vector3(0, 0, 0),
                                    Quaternion.identity,
                                    content.transform
                                );
                                MidiInfoToggleContentManager contentManager = knobInstance.GetComponent<MidiInfoToggleContentManager>();
                                contentManager.InitMidiInfoToggleContent(midiNoteInfo.MidiChannel, midiNoteInfo.noteNum, KeyCode.None);
                                contentManager._MidiType = MidiType.Note;
                                // Index is this row's position in the note lists. For example, the
                                // third distinct note gets index 2.
                                contentManager.Index = noteChannelList.Count - 1;
                                noteContentList.Add(knobInstance);
                            }
                        }
                        
                        foreach (MidiKnobInfomation midiKnobInfo in toggleUIInfo.midiKnobInfoList)
                        {
                            Debug.Log("aiueo" + midiKnobInfo.MidiChannel.ToString() + midiKnobInfo.knobNum.ToString());
                            if (!IsListed(knobChannelList, knobNumList, midiKnobInfo.MidiChannel, midiKnobInfo.knobNum))
                            {
                                knobChannelList.Add(midiKnobInfo.MidiChannel);
                                knobNumList.Add(midiKnobInfo.knobNum);
                                var knobInstance = Instantiate(
                                    midiInfoToggleContent,
                                    new Vector3(0, 0, 0),
                                    Quaternion.identity,
                                    content.transform
                                );
                                MidiInfoToggleContentManager contentManager = knobInstance.GetComponent<MidiInfoToggleContentManager>();
                                contentManager.InitMidiInfoToggleContent(midiKnobInfo.MidiChannel, midiKnobInfo.knobNum, KeyCode.None);
                                contentManager._MidiType = MidiType.Knob;
                                contentManager.Index = knobChannelList.Count - 1;
                                knobContentList.Add(knobInstance);
                            }
                        }

                        foreach (KeyCode keyCode in toggleUIInfo.keyCodeList)
                        {
                           // Unlike notes and knobs, keys are matched with List.Contains on the
                           // KeyCode only.
                           if(!keyCodeList.Contains(keyCode))
                           {
                                keyCodeList.Add(keyCode);
                                var knobInstance = Instantiate(
                                    midiInfoToggleContent,
                                    new Vector3(0, 0, 0),
                                    Quaternion.identity,
                                    content.transform
                                );
                                MidiInfoToggleContentManager contentManager = knobInstance.GetComponent<MidiInfoToggleContentManager>();
                                // Key rows are the only rows initialized with the trailing true
                                // argument.
                                contentManager.InitMidiInfoToggleContent(MidiInputManager.MidiChannel.Ch1, 0, keyCode, true);
                                contentManager._MidiType = MidiType.Knob;
                                contentManager.Index = knobChannelList.Count - 1;
                                keyContentList.Add(knobInstance);
                            } 
                        }
                    }
                }
            }
        }


        //ｽﾗｲﾀﾞｰ
        foreach (SliderUIInformation sliderUIInfo in sliderUIInfoList)
        {
            foreach (Toggle toggle in sliderUIInfo.mappingToggles)
            {
                foreach (Toggle t in toggleList)
                {
                    if (toggle == t)
                    {
                        foreach (MidiNoteInfomation midiNoteInfo in sliderUIInfo.midiNoteInfoList)
                        {
                            // In this pass a binding that is already listed is only logged and
                            // gets no second row.
                            if (IsListed(noteChannelList, noteNumList, midiNoteInfo.MidiChannel, midiNoteInfo.noteNum))
                            {
                                Debug.Log("ごりらしいぞ");
                            }
                            else
                            {
                                noteChannelList.Add(midiNoteInfo.MidiChannel);
                                noteNumList.Add(midiNoteInfo.noteNum);
                                var knobInstance = Instantiate(
                                    midiInfoToggleContent,
                                    new Vector3(0, 0, 0),
                                    Quaternion.identity,
                                    content.transform
                                );
                                MidiInfoToggleContentManager contentManager = knobInstance.GetComponent<MidiInfoToggleContentManager>();
                                contentManager.InitMidiInfoToggleContent(midiNoteInfo.MidiChannel, midiNoteInfo.noteNum, KeyCode.None);
                                contentManager._MidiType = MidiType.Note;
                                contentManager.Index = noteChannelList.Count - 1;
                                noteContentList.Add(knobInstance);
                            }
                        }
                        
                        // ToArray enumerates a copy, so changes made to midiKnobInfoList during
                        // the delete-and-rebuild below cannot break this loop's enumeration.
                        foreach (MidiKnobInfomation midiKnobInfo in sliderUIInfo.midiKnobInfoList.ToArray())
                        {
                            // Bindings that are already listed keep their row in both modes. Only
                            // new ones reach the mode choice.
                            if (!IsListed(knobChannelList, knobNumList, midiKnobInfo.MidiChannel, midiKnobInfo.knobNum))
                            {
                                // In add mode a new knob binding gets a new row; in update mode it
                                // replaces the most recently listed knob row of this slider.
                                if(isAddMode)
                                {
                                    knobChannelList.Add(midiKnobInfo.MidiChannel);
                                    knobNumList.Add(midiKnobInfo.knobNum);
                                    var knobInstance = Instantiate(
                                        midiInfoToggleContent,
                                        new Vector3(0, 0, 0),
                                        Quaternion.identity,
                                        content.transform
                                    );
                                    MidiInfoToggleContentManager contentManager = knobInstance.GetComponent<MidiInfoToggleContentManager>();
                                    contentManager.InitMidiInfoToggleContent(midiKnobInfo.MidiChannel, midiKnobInfo.knobNum, KeyCode.None);
                                    contentManager._MidiType = MidiType.Knob;
                                    contentManager.Index = knobChannelList.Count - 1;
                                    knobContentList.Add(knobInstance);
                                }
                                else
                                {
                                    // Marks this slider's last knob row as selected so
                                    // DeleteMidiInfoContentManager removes that binding. With no
                                    // such row, the binding is only added.
                                    int lastRow = FindLastKnobRow(sliderUIInfo.midiKnobInfoList);
                                    if (lastRow >= 0)
                                    {
                                        knobContentList[lastRow].GetComponent<Toggle>().isOn = true;
                                        // This call reenters UpdateUIInspectorGUI through
                                        // InitInspectorWindow while the outer loops are still
                                        // running. When it returns, the row lists hold the rebuilt
                                        // state.
                                        DeleteMidiInfoContentManager();
                                        // The rebuild put the window into add mode; update mode is kept.
                                        modeToggle.isOn = false;
                                    }
                                    // The rebuild may already have listed this binding.
                                    if (IsListed(knobChannelList, knobNumList, midiKnobInfo.MidiChannel, midiKnobInfo.knobNum))
                                    {
                                        continue;
                                    }

                                    // This is the same append as in add mode, so the new binding
                                    // takes the next knob index.
                                    knobChannelList.Add(midiKnobInfo.MidiChannel);
                                    knobNumList.Add(midiKnobInfo.knobNum);
                                    var knobInstance = Instantiate(
                                        midiInfoToggleContent,
                                        new Vector3(0, 0, 0),
                                        Quaternion.identity,
                                        content.transform
                                    );
                                    MidiInfoToggleContentManager contentManager = knobInstance.GetComponent<MidiInfoToggleContentManager>();
                                    contentManager.InitMidiInfoToggleContent(midiKnobInfo.MidiChannel, midiKnobInfo.knobNum, KeyCode.None);
                                    contentManager._MidiType = MidiType.Knob;
                                    contentManager.Index = knobChannelList.Count - 1;
                                    knobContentList.Add(knobInstance);
                                }

                            }
                        }


                        foreach (KeyCode keyCode in sliderUIInfo.keyCodeList)
                        {
                           // Duplicate keys are only logged here.
                           if(keyCodeList.Contains(keyCode))
                           {
                               Debug.Log("ごりらしいぞ");
                           }
                           else
                           {
                                keyCodeList.Add(keyCode);
                                var knobInstance = Instantiate(
                                    midiInfoToggleContent,
                                    new Vector3(0, 0, 0),
                                    Quaternion.identity,
                                    content.transform
                                );
                                MidiInfoToggleContentManager contentManager = knobInstance.GetComponent<MidiInfoToggleContentManager>();
                                contentManager.InitMidiInfoToggleContent(MidiInputManager.MidiChannel.Ch1, 0, keyCode, true);
                                contentManager._MidiType = MidiType.Note;
                                contentManager.Index = noteChannelList.Count - 1;
                                keyContentList.Add(knobInstance);
                            } 
                        }
                    }
                }
            }
        }


        //ﾎﾞﾀﾝ
        foreach (ButtonUIInformation buttonUIInfo in buttonUIInfoList)
        {
            foreach (Toggle toggle in buttonUIInfo.mappingToggles)
            {
                foreach (Toggle t in toggleList)
                {
                    if (toggle == t)
                    {
                        foreach (MidiNoteInfomation midiNoteInfo in buttonUIInfo.midiNoteInfoList)
                        {
                            if (!IsListed(noteChannelList, noteNumList, midiNoteInfo.MidiChannel, midiNoteInfo.noteNum))
                            {
                                noteChannelList.Add(midiNoteInfo.MidiChannel);
                                noteNumList.Add(midiNoteInfo.noteNum);
                                var knobInstance = Instantiate(
                                    midiInfoToggleContent,
                                    new Vector3(0, 0, 0),
                                    Quaternion.identity,
                                    content.transform
                                );
                                MidiInfoToggleContentManager contentManager = knobInstance.GetComponent<MidiInfoToggleContentManager>();
                                contentManager.InitMidiInfoToggleContent(midiNoteInfo.MidiChannel, midiNoteInfo.noteNum, KeyCode.None);
                                contentManager._MidiType = MidiType.Note;
                                contentManager.Index = noteChannelList.Count - 1;
                                noteContentList.Add(knobInstance);
                            }
                        }
                        
                        foreach (MidiKnobInfomation midiKnobInfo in buttonUIInfo.midiKnobInfoList)
                        {
                            if (!IsListed(knobChannelList, knobNumList, midiKnobInfo.MidiChannel, midiKnobInfo.knobNum))
                            {
                                knobChannelList.Add(midiKnobInfo.MidiChannel);
                                knobNumList.Add(midiKnobInfo.knobNum);
                                var knobInstance = Instantiate(
                                    midiInfoToggleContent,
                                    new Vector3(0, 0, 0),
                                    Quaternion.identity,
                                    content.transform
                                );
                                MidiInfoToggleContentManager contentManager = knobInstance.GetComponent<MidiInfoToggleContentManager>();
                                contentManager.InitMidiInfoToggleContent(midiKnobInfo.MidiChannel, midiKnobInfo.knobNum, KeyCode.None);
                                contentManager._MidiType = MidiType.Knob;
                                contentManager.Index = knobChannelList.Count - 1;
                                knobContentList.Add(knobInstance);
                            }
                        }

                        foreach (KeyCode keyCode in buttonUIInfo.keyCodeList)
                        {
                           if(!keyCodeList.Contains(keyCode))
                           {
                                keyCodeList.Add(keyCode);
                                var knobInstance = Instantiate(
                                    midiInfoToggleContent,
                                    new Vector3(0, 0, 0),
                                    Quaternion.identity,
                                    content.transform
                                );
                                MidiInfoToggleContentManager contentManager = knobInstance.GetComponent<MidiInfoToggleContentManager>();
                                contentManager.InitMidiInfoToggleContent(MidiInputManager.MidiChannel.Ch1, 0, keyCode, true);
                                contentManager._MidiType = MidiType.Note;
                                contentManager.Index = noteChannelList.Count - 1;
                                keyContentList.Add(knobInstance);
                            } 
                        }
                    }
                }
            }
        }


        //ﾄﾞﾛｯﾌﾟﾀﾞｳﾝ
        foreach (DropdownTMPUIInformation dropdownTMPUIInfo in dropdownTMPUIInfoList)
        {
            foreach (Toggle toggle in dropdownTMPUIInfo.mappingToggles)
            {
                foreach (Toggle t in toggleList)
                {
                    if (toggle == t)
                    {
                        foreach (MidiNoteInfomation midiNoteInfo in dropdownTMPUIInfo.midiNoteInfoList)
                        {
                            if (!IsListed(noteChannelList, noteNumList, midiNoteInfo.MidiChannel, midiNoteInfo.noteNum))
                            {
                                noteChannelList.Add(midiNoteInfo.MidiChannel);
                                noteNumList.Add(midiNoteInfo.noteNum);
                                var knobInstance = Instantiate(
                                    midiInfoToggleContent,
                                    new Vector3(0, 0, 0),
                                    Quaternion.identity,
                                    content.transform
                                );
                                MidiInfoToggleContentManager contentManager = knobInstance.GetComponent<MidiInfoToggleContentManager>();
                                contentManager.InitMidiInfoToggleContent(midiNoteInfo.MidiChannel, midiNoteInfo.noteNum, KeyCode.None);
                                contentManager._MidiType = MidiType.Note;
                                contentManager.Index = noteChannelList.Count - 1;
                                noteContentList.Add(knobInstance);
                            }
                        }
                        
                        foreach (MidiKnobInfomation midiKnobInfo in dropdownTMPUIInfo.midiKnobInfoList)
                        {
                            if (!IsListed(knobChannelList, knobNumList, midiKnobInfo.MidiChannel, midiKnobInfo.knobNum))
                            {
                                knobChannelList.Add(midiKnobInfo.MidiChannel);
                                knobNumList.Add(midiKnobInfo.knobNum);
                                var knobInstance = Instantiate(
                                    midiInfoToggleContent,
                                    new Vector3(0, 0, 0),
                                    Quaternion.identity,
                                    content.transform
                                );
                                MidiInfoToggleContentManager contentManager = knobInstance.GetComponent<MidiInfoToggleContentManager>();
                                contentManager.InitMidiInfoToggleContent(midiKnobInfo.MidiChannel, midiKnobInfo.knobNum, KeyCode.None);
                                contentManager._MidiType = MidiType.Knob;
                                contentManager.Index = knobChannelList.Count - 1;
                                knobContentList.Add(knobInstance);
                            }
                        }

                        foreach (KeyCode keyCode in dropdownTMPUIInfo.keyCodeList)
                        {
                           if(!keyCodeList.Contains(keyCode))
                           {
                                keyCodeList.Add(keyCode);
                                var knobInstance = Instantiate(
                                    midiInfoToggleContent,
                                    new Vector3(0, 0, 0),
                                    Quaternion.identity,
                                    content.transform
                                );
                                MidiInfoToggleContentManager contentManager = knobInstance.GetComponent<MidiInfoToggleContentManager>();
                                contentManager.InitMidiInfoToggleContent(MidiInputManager.MidiChannel.Ch1, 0, keyCode, true);
                                contentManager._MidiType = MidiType.Note;
                                contentManager.Index = noteChannelList.Count - 1;
                                keyContentList.Add(knobInstance);
                            } 
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Scans note rows, then knob rows, then key rows. In each list, the first row whose Toggle is
    /// on is removed, so one call removes at most one row per list. The break also stops the
    /// foreach right after RemoveAt, before the changed list is enumerated again. The method always
    /// ends with a full rebuild, even when no row was selected.
    /// </summary>
    private void DeleteMidiInfoContentManager()
    {
        Debug.Log(content.name);
        int i = 0;
        foreach (GameObject obj in noteContentList)
        {
            Toggle toggle = obj.gameObject.GetComponent<Toggle>();
            if (toggle.isOn)
            {
                Debug.Log("1");
                // The index is the row's position in its list, which matches the Index it was
                // given at creation. It is reported before the row is removed.
                uIInspector.DeleteMappingFromGUIManager(i,MidiType.Note,false);
                noteContentList.RemoveAt(i);
                Destroy(toggle.gameObject);
                break;
            }
            i++;
        }

        int j = 0;
        foreach (GameObject obj in knobContentList)
        {
            Toggle toggle = obj.gameObject.GetComponent<Toggle>();
            if (toggle.isOn)
            {
                Debug.Log("2");
                uIInspector.DeleteMappingFromGUIManager(j,MidiType.Knob,false);
                knobContentList.RemoveAt(j);
                Destroy(toggle.gameObject);
                break;
            }
            j++;
        }
        int k = 0;
        foreach (GameObject obj in keyContentList)
        {
            Toggle toggle = obj.gameObject.GetComponent<Toggle>();
            if (toggle.isOn)
            {
                Debug.Log("3");
                // Key rows are reported as MidiType.Note with the key flag set to true.
                uIInspector.DeleteMappingFromGUIManager(k,MidiType.Note,true);
                keyContentList.RemoveAt(k);
                Destroy(toggle.gameObject);
                break;
            }
            k++;
        }
        // The rebuild recreates all rows from the info lists. It reflects whatever
        // DeleteMappingFromGUIManager changed and resets the mode toggle to add mode.
        InitInspectorWindow();
    }
    /// <summary>
    /// Checks the parallel lists pair by pair. With channels [Ch1, Ch2] and numbers [10, 10], the
    /// pair (Ch2, 10) matches at index 1, while (Ch2, 5) returns false. numList must be at least as
    /// long as channelList.
    /// </summary>
    private bool IsListed(List<MidiInputManager.MidiChannel> channelList, List<int> numList, MidiInputManager.MidiChannel channel, int num)
    {
        for (int r = 0; r < channelList.Count; r++)
        {
            if (channelList[r] == channel && numList[r] == num) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the highest knob row index whose channel and number pair appears in knobInfoList, or
    /// -1 when none of its pairs has a row.
    /// </summary>
    private int FindLastKnobRow(List<MidiKnobInfomation> knobInfoList)
    {
        for (int r = knobChannelList.Count - 1; r >= 0; r--)
        {
            foreach (MidiKnobInfomation info in knobInfoList)
            {
                if (info.MidiChannel == knobChannelList[r] && info.knobNum == knobNumList[r]) return r;
            }
        }
        return -1;
    }

    /// <summary>
    /// Public entry point that deletes the selected rows and rebuilds the window.
    /// </summary>
    public void DeleteMidiFromButton()
    {
        DeleteMidiInfoContentManager();
    }

    /// <summary>
    /// Both branches assign the toggle value, so isAddMode simply follows modeToggle.
    /// </summary>
    public void SwitchMode(bool b)
    {
        if (b)
        {
            isAddMode = b;
        }
        else
        {
            isAddMode = b;
        }
    }
}
