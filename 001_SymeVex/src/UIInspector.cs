/*
 * Binds groups of scene UI controls (toggles, sliders, buttons and TMP dropdowns) to MIDI notes,
 * MIDI knobs and keyboard keys, both learning new bindings and driving the controls when bound
 * input arrives. Start registers the component with the MidiInputManager and KeybordInputManager
 * singletons, which call back into the public CallbackUIFrom methods. Start also hooks each
 * group's mapping toggles so that switching one on fills UIInspectorGUIManager with this
 * component's lists and calls InitInspectorWindow. While mapping mode is set, every incoming note,
 * knob or key is first appended to each group whose mapping toggle is on, skipping duplicates, and
 * only then are all groups' controls driven from their binding lists. The GUI manager removes
 * bindings by index through DeleteMappingFromGUIManager, and OnDestroy undoes the registrations
 * and listeners made in Start.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using SymeVex;

using TMPro;

public class UIInspector : MonoBehaviour, IMidiHandler
{
    /// <summary>
    /// Each list holds groups. A group pairs its controls with its mappingToggles and with the
    /// keyCodeList, midiNoteInfoList and midiKnobInfoList bindings that drive them. All four lists
    /// are passed whole to UIInspectorGUIManager whenever the window is initialised or refreshed.
    /// </summary>
    [SerializeField]
    public List<ToggleUIInformation> toggleUIInfoList;
    [SerializeField]
    public List<SliderUIInformation> sliderUIInfoList;
    [SerializeField]
    public List<ButtonUIInformation> buttonUIInfoList;
    [SerializeField]
    public List<DropdownTMPUIInformation> dropdownTMPUIInfoList;

    /// <summary>
    /// Found in Start with includeInactive set to true, so the manager is found even when its
    /// object starts inactive.
    /// </summary>
    private UIInspectorGUIManager uIInspectorGUIManager;
    /// <summary>
    /// Taken from the child named MappingToggleController under the MidiMappingManager object.
    /// Every mapping toggle of every group is added to its mappingToggleList in Start and removed
    /// again in OnDestroy.
    /// </summary>
    private MappingToggleController mappingToggleController;

    /// <summary>
    /// Holds the value of the most recent mapping toggle change in any group of this inspector, so
    /// switching any one mapping toggle off clears it even while another is still on. It gates the
    /// learning step in the three input-on callbacks.
    /// </summary>
    private bool isMappingMode = false;
    private bool isPush = false;

    // Start is called before the first frame update
    void Start()
    {
        // The input managers keep these lists of inspectors to call back into. OnDestroy removes
        // the same reference, so registration lasts as long as the component.
        MidiInputManager.Instance.uIInspectorList.Add(this.gameObject.GetComponent<UIInspector>());
        KeybordInputManager.Instance.uIInspectorList.Add(this.gameObject.GetComponent<UIInspector>());
        // GameObject.Find matches active objects by name and returns null when none exists, in
        // which case the child lookup below throws.
        var midiMappingManager = GameObject.Find("MidiMappingManager");
        uIInspectorGUIManager = FindObjectOfType<UIInspectorGUIManager>(true);
        mappingToggleController = midiMappingManager.transform.Find("MappingToggleController").GetComponent<MappingToggleController>();

        // Each of the four loops wires one kind of group. index counts the position of a mapping
        // toggle within its own group, starting again at 0 for every group.
        for (int i = 0; i < toggleUIInfoList.Count; i++) 
        {
            var toggleUIInfo = toggleUIInfoList[i];

            int index = 0;
            foreach (var mappingToggle in toggleUIInfo.mappingToggles)
            {
                // A fresh copy per iteration is needed because index is declared outside the
                // foreach; a lambda capturing it directly would see its final value on every
                // change. Example: with three mapping toggles, all three callbacks would receive 3
                // instead of 0, 1 and 2.
                var _index = index;

                // The controller's list gathers the mapping toggles of all groups and of all
                // inspectors that register with it.
                mappingToggleController.mappingToggleList.Add(mappingToggle);
                // The group's own mappingToggles list is passed along, so the handler knows which
                // group the toggle belongs to without searching. toggleUIInfo is declared inside
                // the loop body, so each lambda keeps its own group.
                mappingToggle.onValueChanged.AddListener((bool value) => OnMappingToggleChange(_index, value, toggleUIInfo.mappingToggles));

                
                index++;
            }
        }

        // Same wiring for slider groups.
        for (int i = 0; i < sliderUIInfoList.Count; i++)
        {
            var sliderUIInfo = sliderUIInfoList[i];

            int index = 0;
            foreach (var mappingToggle in sliderUIInfo.mappingToggles)
            {
                var _index = index;

                mappingToggleController.mappingToggleList.Add(mappingToggle);
                mappingToggle.onValueChanged.AddListener((bool value) => OnMappingToggleChange(_index, value, sliderUIInfo.mappingToggles));


                index++;
            }
        }

        // Same wiring for button groups.
        for (int i = 0; i < buttonUIInfoList.Count; i++)
        {
            var buttonUIInfo = buttonUIInfoList[i];

            int index = 0;
            foreach (var mappingToggle in buttonUIInfo.mappingToggles)
            {
                var _index = index;

                mappingToggleController.mappingToggleList.Add(mappingToggle);
                mappingToggle.onValueChanged.AddListener((bool value) => OnMappingToggleChange(_index, value, buttonUIInfo.mappingToggles));


                index++;
            }
        }

        // Same wiring for dropdown groups.
        for (int i = 0; i < dropdownTMPUIInfoList.Count; i++)
        {
            var dropdownTMPUIInfo = dropdownTMPUIInfoList[i];

            int index = 0;
            foreach (var mappingToggle in dropdownTMPUIInfo.mappingToggles)
            {
                var _index = index;

                mappingToggleController.mappingToggleList.Add(mappingToggle);
                mappingToggle.onValueChanged.AddListener((bool value) => OnMappingToggleChange(_index, value, dropdownTMPUIInfo.mappingToggles));


                index++;
            }
        }

        // Runs once, after the mapping toggles of all four kinds of group have been added to the
        // controller's list.
        mappingToggleController.CleanList();

    }

    /// <summary>
    /// Reacts to a mapping toggle switching. index is the toggle's position in toggleList, which is
    /// the mappingToggles list of its group. Example: switching on the second mapping toggle of a
    /// slider group arrives as index 1 with that group's list, and the window's name is read from
    /// toggleList[1].
    /// </summary>
    private void OnMappingToggleChange(int index, bool value, List<Toggle> toggleList)
    {
        if (value)
        {
            // The toggle must carry a MappingToggle component; GetComponent returns null otherwise
            // and GetGUIName throws.
            uIInspectorGUIManager.UIName = toggleList[index].GetComponent<MappingToggle>().GetGUIName();
            // All fields are set before InitInspectorWindow runs, so the window is built from this
            // inspector's lists and from the group that was switched on.
            uIInspectorGUIManager.ToggleList = toggleList;
            uIInspectorGUIManager.uIInspector = this.gameObject.GetComponent<UIInspector>();
            uIInspectorGUIManager.ToggleUIInfoList = toggleUIInfoList;
            uIInspectorGUIManager.SliderUIInfoList = sliderUIInfoList;
            uIInspectorGUIManager.ButtonUIInfoList = buttonUIInfoList;
            uIInspectorGUIManager.DropdownTMPUIInfoList = dropdownTMPUIInfoList;

            uIInspectorGUIManager.InitInspectorWindow();
            // Mapping mode is set only after the window has been initialised.
            isMappingMode = value;
        }
        else
        {
            // Switching off skips the window entirely and only clears mapping mode.
            isMappingMode = value;
        }
    }

    /// <summary>
    /// Learning runs before driving, so a note bound in this call already drives its new group's
    /// controls in the same call. Example: with a toggle group's mapping toggle on, note 60 is
    /// appended to that group's midiNoteInfoList. The toggle pass then finds that entry and
    /// compares the velocity against the entry's velocity field, which the learning step does not
    /// set.
    /// </summary>
    public void CallbackUIFromMidiNoteOn(MidiInputManager.MidiChannel midiChannel, int noteNum, float velocity)
    {

        isPush = true;

        if (isMappingMode)
        {
            SetNoteMidiForToggle(midiChannel, noteNum, velocity);
            SetNoteMidiForSlider(midiChannel, noteNum, velocity);
            SetNoteMidiForButton(midiChannel, noteNum, velocity);
            SetNoteMidiForDropdown(midiChannel, noteNum, velocity);

            // Refreshes the window once more after all four learning passes, on top of the refresh
            // each pass makes when it adds an entry.
            UpdateInspectorWindow();
        }

        // Runs whether or not mapping mode is on. Every group is checked, so one note can drive
        // controls in several groups.
        SetToggleValueFromMidiNote(midiChannel, noteNum, velocity);
        SetSliderValueFromMidiNote(midiChannel, noteNum, velocity);
        SetButtonValueFromMidiNote(midiChannel, noteNum, velocity);
        SetDropdownValueFromMidiNote(midiChannel, noteNum, velocity);
    }

    /// <summary>
    /// Only sliders and buttons respond to note off: sliders fall back to their minimum and buttons
    /// are released, while toggles and dropdowns act on note on alone.
    /// </summary>
    public void CallbackUIFromMidiNoteOff(MidiInputManager.MidiChannel midiChannel, int noteNum)
    {
        SetSliderValueFromMidiNoteOff(midiChannel, noteNum);
        SetButtonValueFromMidiNoteOff(midiChannel, noteNum);
    }

    void UpdateMIDINoteOutput(MidiInputManager.MidiChannel midiChannel, int noteNum)
    {
        foreach (var toggleUIInfo in toggleUIInfoList)
        {
            foreach (var midiNoteInfomation in toggleUIInfo.midiNoteInfoList)
            {
                if (midiNoteInfomation.MidiChannel == midiChannel)
                {
                    if (midiNoteInfomation.noteNum == noteNum)
                    {
                    }
                }
            }
        }

        foreach (var sliderUIInfo in sliderUIInfoList)
        {
            foreach (var midiNoteInfomation in sliderUIInfo.midiNoteInfoList)
            {
                if (midiNoteInfomation.MidiChannel == midiChannel)
                {
                    if (midiNoteInfomation.noteNum == noteNum)
                    {
                    }
                }
            }
        }

        foreach (var buttonUIInfo in buttonUIInfoList)
        {
            foreach (var midiNoteInfomation in buttonUIInfo.midiNoteInfoList)
            {
                if (midiNoteInfomation.MidiChannel == midiChannel)
                {
                    if (midiNoteInfomation.noteNum == noteNum)
                    {
                    }
                }
            }
        }

        foreach (var dropdownTMPUIInfo in dropdownTMPUIInfoList)
        {
            foreach (var midiNoteInfomation in dropdownTMPUIInfo.midiNoteInfoList)
            {
                if (midiNoteInfomation.MidiChannel == midiChannel)
                {
                    if (midiNoteInfomation.noteNum == noteNum)
                    {
                    }
                }
            }
        }
    }

    /// <summary>
    /// UI���C���X�y�N�^�[��MIDI�m�u�ԂɃZ�b�g�������e���A�N�V����
    /// </summary>
    /// <param name="midiChannel"></param>
    /// <param name="knobNum"></param>
    /// <param name="knobValue"></param>
    public void CallbackUIFromMidiKnob(MidiInputManager.MidiChannel midiChannel, int knobNum, float knobValue)
    {
        // Same order as for notes: while mapping mode is on, the knob is bound to every group
        // whose mapping toggle is on, and then all groups are driven from the knob's value.
        if (isMappingMode)
        {
            SetKnobMidiForToggle(midiChannel, knobNum, knobValue);
            SetKnobMidiForSlider(midiChannel, knobNum, knobValue);
            SetKnobMidiForButton(midiChannel, knobNum, knobValue);
            SetKnobMidiForDropdown(midiChannel, knobNum, knobValue);

            UpdateInspectorWindow();
        }

        // knobValue is used directly as a slider's normalized position and as the trigger value
        // for toggles, buttons and dropdowns.
        SetToggleValueFromKnob(midiChannel, knobNum, knobValue);
        SetSliderValueFromKnob(midiChannel, knobNum, knobValue);
        SetButtonValueFromKnob(midiChannel, knobNum, knobValue);
        SetDropdownValueFromKnob(midiChannel, knobNum, knobValue);
    }

    /// <summary>
    /// Keyboard presses follow the same learn-then-drive order as MIDI input, keyed by KeyCode
    /// alone.
    /// </summary>
    public void CallbackUIFromKeybordOn(KeyCode keyCode)
    {
        if(isMappingMode)
        {
            SetKeybordForToggle(keyCode);
            SetKeybordForSlider(keyCode);
            SetKeybordForButton(keyCode);
            SetKeybordForDropdown(keyCode);

            UpdateInspectorWindow();
        }

        SetToggleValueFromKeybord(keyCode);
        SetSliderValueFromKeybord(keyCode);
        SetButtonValueFromKeybord(keyCode);
        SetDropdownValueFromKeybord(keyCode);
    }

    /// <summary>
    /// Key release mirrors note off: sliders drop to their minimum and buttons are released.
    /// </summary>
    public void CallbackUIFromKeybordOff(KeyCode keyCode)
    {
        SetSliderValueFromKeybordOff(keyCode);
        SetButtonValueFromKeybordOff(keyCode);
    }

    /// <summary>
    /// Reassigns the four lists before UpdateUIInspectorGUI so the window redraws from this
    /// inspector's current bindings. It is called from each learning pass that adds an entry and
    /// again by the callback, so one learned input can redraw the window more than once.
    /// </summary>
    void UpdateInspectorWindow()
    {
        uIInspectorGUIManager.ToggleUIInfoList = toggleUIInfoList;
        uIInspectorGUIManager.SliderUIInfoList = sliderUIInfoList;
        uIInspectorGUIManager.ButtonUIInfoList = buttonUIInfoList;
        uIInspectorGUIManager.DropdownTMPUIInfoList = dropdownTMPUIInfoList;

        uIInspectorGUIManager.UpdateUIInspectorGUI();
    }



    /// <summary>
    /// �L�[�{�[�h�C�x���g���������Ƃ���Toggle����������
    /// </summary>
    /// <param name="keyCode">�L�[�R�[�h</param>
    private void SetToggleValueFromKeybord(KeyCode keyCode)
    {
        // Every toggle in the group is flipped once for each matching entry in keyCodeList. The
        // learning path never adds a key twice, so a learned key flips each toggle once per press.
        // Setting isOn also fires the toggle's own onValueChanged.
        foreach (var toggleUIInfo in toggleUIInfoList)
        {
            foreach (var toggle in toggleUIInfo.toggleList)
            {

                foreach (var keycode in toggleUIInfo.keyCodeList)
                {
                    if (keycode == keyCode)
                    {
                        if (toggle.isOn)
                        {
                            toggle.isOn = false;
                        }
                        else
                        {
                            toggle.isOn = true;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Fires only when knobValue is non-zero and greater than the entry's value minus 0.1. Example:
    /// an entry with value 0.5 flips the toggle for any knobValue above 0.4, so 0.45 flips it and
    /// 0.3 does not. An entry with value 0 lets any non-zero value through. Each message above the
    /// threshold flips the toggle again, so a knob turned through its range can flip it many times.
    /// </summary>
    private void SetToggleValueFromKnob(MidiInputManager.MidiChannel midiChannel, int knobNum, float knobValue)
    {
        foreach (var toggleUIInfo in toggleUIInfoList)
        {
            foreach (var toggle in toggleUIInfo.toggleList)
            {
                foreach (var midiKnobInfomation in toggleUIInfo.midiKnobInfoList)
                {
                    if (midiKnobInfomation.MidiChannel == midiChannel && midiKnobInfomation.knobNum == knobNum)
                    {
                        if (knobValue > midiKnobInfomation.value - 0.1f && knobValue != 0)
                        {
                            if (toggle.isOn)
                            {
                                toggle.isOn = false;
                            }
                            else
                            {
                                toggle.isOn = true;
                            }
                            // Leaves the binding loop for this toggle, so two matching knob
                            // entries do not flip it twice on one message.
                            break;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Fires when velocity exceeds the entry's velocity minus 0.1. There is no break here, unlike
    /// the knob path, so each matching entry flips the toggle once more.
    /// </summary>
    private void SetToggleValueFromMidiNote(MidiInputManager.MidiChannel midiChannel, int noteNum, float velocity)
    {
        foreach (var toggleUIInfo in toggleUIInfoList)
        {
            foreach (var toggle in toggleUIInfo.toggleList)
            {
                foreach (var midiNoteInfomation in toggleUIInfo.midiNoteInfoList)
                {
                    if (midiNoteInfomation.MidiChannel == midiChannel && midiNoteInfomation.noteNum == noteNum)
                    {

                        if (velocity > midiNoteInfomation.velocity - 0.1f)
                        {
                            if (toggle.isOn)
                            {
                                toggle.isOn = false;
                            }
                            else
                            {
                                toggle.isOn = true;
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Appends the key to each toggle group whose mapping toggle is on; a key already in
    /// keyCodeList is only logged. If two mapping toggles of one group are on, the first appends
    /// and the second finds the key already present.
    /// </summary>
    private void SetKeybordForToggle(KeyCode keycode)
    {
        foreach (var toggleUIInfo in toggleUIInfoList)
        {
            foreach (var mapping in toggleUIInfo.mappingToggles)
            {

                if (mapping.isOn)
                {
                    // List.Contains compares KeyCode values directly, so the same key can never be
                    // listed twice through this path.
                    if (toggleUIInfo.keyCodeList.Contains(keycode))
                    {
                        Debug.Log("Contains");
                    }
                    else
                    {
                        toggleUIInfo.keyCodeList.Add(keycode);
                        UpdateInspectorWindow();
                    }
                }
            }
        }
    }

    /// <summary>
    /// The new entry carries only the channel and knob number, and CompareMidiKnobInfomation
    /// decides whether it is already present. Its value field is left as constructed, and the
    /// toggle, button and dropdown knob passes use that field as their trigger threshold.
    /// </summary>
    private void SetKnobMidiForToggle(MidiInputManager.MidiChannel midiChannel, int knobNum, float knobValue)
    {
        foreach (var toggleUIInfo in toggleUIInfoList)
        {
            foreach (var mapping in toggleUIInfo.mappingToggles)
            {

                if (mapping.isOn)
                {
                    MidiKnobInfomation midiKnobInfo = new MidiKnobInfomation();
                    midiKnobInfo.MidiChannel = midiChannel;
                    midiKnobInfo.knobNum = knobNum;

                    // This is the LINQ Contains overload that takes an equality comparer; a fresh
                    // comparer is built for each check.
                    if (toggleUIInfo.midiKnobInfoList.Contains(midiKnobInfo, new CompareMidiKnobInfomation()))
                    {
                        Debug.Log("���݂���");
                    }
                    else
                    {
                        toggleUIInfo.midiKnobInfoList.Add(midiKnobInfo);
                        UpdateInspectorWindow();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Same learning rule for notes, with presence decided by CompareMidiNoteInfomation. The
    /// entry's velocity is not taken from the incoming note.
    /// </summary>
    private void SetNoteMidiForToggle(MidiInputManager.MidiChannel midiChannel, int noteNum, float velocity)
    {
        foreach (var toggleUIInfo in toggleUIInfoList)
        {
            foreach (var mapping in toggleUIInfo.mappingToggles)
            {

                if (mapping.isOn)
                {
                    MidiNoteInfomation midiNoteInfo = new MidiNoteInfomation();
                    midiNoteInfo.MidiChannel = midiChannel;
                    midiNoteInfo.noteNum = noteNum;

                    if (toggleUIInfo.midiNoteInfoList.Contains(midiNoteInfo, new CompareMidiNoteInfomation()))
                    {
                        Debug.Log("���݂���");
                    }
                    else
                    {
                        toggleUIInfo.midiNoteInfoList.Add(midiNoteInfo);
                        UpdateInspectorWindow();
                    }
                }
            }
        }
    }

    /// <summary>
    /// The knob value becomes the slider's normalized position, which the slider maps onto its own
    /// range. Example: knobValue 0.25 on a slider from 0 to 100 gives 25. Values below 0 or above 1
    /// are clamped to the slider's ends.
    /// </summary>
    private void SetSliderValueFromKnob(MidiInputManager.MidiChannel midiChannel, int knobNum, float knobValue)
    {
        foreach (var sliderUIInfo in sliderUIInfoList)
        {
            foreach (var slider in sliderUIInfo.sliderList)
            {
                foreach (var midiKnobInfomation in sliderUIInfo.midiKnobInfoList)
                {
                    if (midiKnobInfomation.MidiChannel == midiChannel && midiKnobInfomation.knobNum == knobNum)
                    {
                        slider.normalizedValue = knobValue;
                    }
                }
            }
        }
    }

    /// <summary>
    /// A bound key press moves the slider to its maximum. The matching release in
    /// SetSliderValueFromKeybordOff moves it back to its minimum.
    /// </summary>
    private void SetSliderValueFromKeybord(KeyCode keycode)
    {
        foreach (var sliderUIInfo in sliderUIInfoList)
        {
            foreach (var slider in sliderUIInfo.sliderList)
            {
                foreach (var keycode2 in sliderUIInfo.keyCodeList)
                {
                    if (keycode == keycode2)
                    {
                        slider.normalizedValue = 1f;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Note velocity is used as the normalized position with no threshold, so any bound note moves
    /// the slider. Example: velocity 0.5 places a slider from 0 to 10 at 5.
    /// </summary>
    private void SetSliderValueFromMidiNote(MidiInputManager.MidiChannel midiChannel, int noteNum, float velocity)
    {
        foreach (var sliderUIInfo in sliderUIInfoList)
        {
            foreach (var slider in sliderUIInfo.sliderList)
            {
                foreach (var midiNoteInfomation in sliderUIInfo.midiNoteInfoList)
                {
                    if (midiNoteInfomation.MidiChannel == midiChannel && midiNoteInfomation.noteNum == noteNum)
                    {
                        slider.normalizedValue = velocity;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Any bound key release resets the slider to its minimum.
    /// </summary>
    private void SetSliderValueFromKeybordOff(KeyCode keyCode)
    {
        foreach (var sliderUIInfo in sliderUIInfoList)
        {
            foreach (var slider in sliderUIInfo.sliderList)
            {
                foreach (var _keyCode in sliderUIInfo.keyCodeList)
                {
                    if (_keyCode == keyCode)
                    {
                        slider.normalizedValue = 0;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Note off resets the slider to its minimum regardless of the velocity the note had.
    /// </summary>
    private void SetSliderValueFromMidiNoteOff(MidiInputManager.MidiChannel midiChannel, int noteNum)
    {
        foreach (var sliderUIInfo in sliderUIInfoList)
        {
            foreach (var slider in sliderUIInfo.sliderList)
            {
                foreach (var midiNoteInfomation in sliderUIInfo.midiNoteInfoList)
                {
                    if (midiNoteInfomation.MidiChannel == midiChannel && midiNoteInfomation.noteNum == noteNum)
                    {
                        slider.normalizedValue = 0;
                    }
                }
            }
        }
    }


    /// <summary>
    /// Unlike the other knob learning passes, this one sets the entry's value to 0 explicitly.
    /// Slider driving does not read that field.
    /// </summary>
    private void SetKnobMidiForSlider(MidiInputManager.MidiChannel midiChannel, int knobNum, float knobValue)
    {
        foreach (var sliderUIInfo in sliderUIInfoList)
        {
            foreach (var mapping in sliderUIInfo.mappingToggles)
            {
                if (mapping.isOn)
                {
                    MidiKnobInfomation midiNoteInfo = new MidiKnobInfomation();
                    midiNoteInfo.MidiChannel = midiChannel;
                    midiNoteInfo.knobNum = knobNum;
                    midiNoteInfo.value = 0;

                    if (sliderUIInfo.midiKnobInfoList.Contains(midiNoteInfo, new CompareMidiKnobInfomation()))
                    {
                        Debug.Log("���݂���");
                    }
                    else
                    {
                        sliderUIInfo.midiKnobInfoList.Add(midiNoteInfo);
                        UpdateInspectorWindow();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Keyboard learning for slider groups, following the same rule as for toggle groups.
    /// </summary>
    private void SetKeybordForSlider(KeyCode keyCode)
    {
        foreach (var sliderUIInfo in sliderUIInfoList)
        {
            foreach (var mapping in sliderUIInfo.mappingToggles)
            {

                if (mapping.isOn)
                {
                    if (sliderUIInfo.keyCodeList.Contains(keyCode))
                    {
                        Debug.Log("���݂���");
                    }
                    else
                    {
                        sliderUIInfo.keyCodeList.Add(keyCode);
                        UpdateInspectorWindow();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Note learning for slider groups. The stored velocity plays no part in slider driving.
    /// </summary>
    private void SetNoteMidiForSlider(MidiInputManager.MidiChannel midiChannel, int noteNum, float velocity)
    {
        foreach (var sliderUIInfo in sliderUIInfoList)
        {
            foreach (var mapping in sliderUIInfo.mappingToggles)
            {

                if (mapping.isOn)
                {
                    MidiNoteInfomation midiNoteInfo = new MidiNoteInfomation();
                    midiNoteInfo.MidiChannel = midiChannel;
                    midiNoteInfo.noteNum = noteNum;

                    if (sliderUIInfo.midiNoteInfoList.Contains(midiNoteInfo, new CompareMidiNoteInfomation()))
                    {
                        Debug.Log("���݂���");
                    }
                    else
                    {
                        sliderUIInfo.midiNoteInfoList.Add(midiNoteInfo);
                        UpdateInspectorWindow();
                    }
                }
            }
        }
    }

    /// <summary>
    /// The loop variable takes the field's name, so inside the loop it means one button group. On
    /// every message from a bound knob, the button is pressed when knobValue is non-zero and above
    /// the entry's value minus 0.1, and released otherwise. Returning the knob to 0 therefore
    /// always releases it.
    /// </summary>
    private void SetButtonValueFromKnob(MidiInputManager.MidiChannel midiChannel, int knobNum, float knobValue)
    {
        foreach (var buttonUIInfoList in buttonUIInfoList)
        {
            foreach (var button in buttonUIInfoList.buttonList)
            {
                foreach (var midiKnobInfomation in buttonUIInfoList.midiKnobInfoList)
                {
                    if (midiKnobInfomation.MidiChannel == midiChannel && midiKnobInfomation.knobNum == knobNum)
                    {
                        if (knobValue > midiKnobInfomation.value - 0.1f && knobValue != 0)
                        {
                            // The button's GameObject must carry a component implementing
                            // IButtonCanMidiMapping; GetComponent returns null otherwise and the
                            // call throws.
                            button.gameObject.GetComponent<IButtonCanMidiMapping>().OnButton();
                        }
                        else
                        {
                            button.gameObject.GetComponent<IButtonCanMidiMapping>().LeaveButton();
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// A bound key press calls OnButton. The release is handled in SetButtonValueFromKeybordOff.
    /// </summary>
    private void SetButtonValueFromKeybord(KeyCode keyCode)
    {
        foreach (var buttonUIInfo in buttonUIInfoList)
        {
            foreach (var button in buttonUIInfo.buttonList)
            {
                foreach (var _keyCode in buttonUIInfo.keyCodeList)
                {
                    if (_keyCode == keyCode)
                    {
                        button.gameObject.GetComponent<IButtonCanMidiMapping>().OnButton();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Presses the button when velocity exceeds the entry's velocity minus 0.1. Quieter notes do
    /// nothing here, and the later note off still releases the button.
    /// </summary>
    private void SetButtonValueFromMidiNote(MidiInputManager.MidiChannel midiChannel, int noteNum, float velocity)
    {
        foreach (var buttonUIInfo in buttonUIInfoList)
        {
            foreach (var button in buttonUIInfo.buttonList)
            {
                foreach (var midiNoteInfomation in buttonUIInfo.midiNoteInfoList)
                {
                    if (midiNoteInfomation.MidiChannel == midiChannel && midiNoteInfomation.noteNum == noteNum)
                    {
                        if (velocity > midiNoteInfomation.velocity- 0.1f)
                        {
                            button.gameObject.GetComponent<IButtonCanMidiMapping>().OnButton();
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Releases the button once for each matching key on key release.
    /// </summary>
    private void SetButtonValueFromKeybordOff(KeyCode keyCode)
    {
        foreach (var buttonUIInfo in buttonUIInfoList)
        {
            foreach (var button in buttonUIInfo.buttonList)
            {
                foreach (var _keyCode in buttonUIInfo.keyCodeList)
                {
                    if (_keyCode == keyCode)
                    {
                        button.gameObject.GetComponent<IButtonCanMidiMapping>().LeaveButton();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Note off releases the button without any velocity check. The loop variable again takes the
    /// field's name and stands for one group.
    /// </summary>
    private void SetButtonValueFromMidiNoteOff(MidiInputManager.MidiChannel midiChannel, int noteNum)
    {
        foreach (var buttonUIInfoList in buttonUIInfoList)
        {
            foreach (var button in buttonUIInfoList.buttonList)
            {
                foreach (var midiNoteInfomation in buttonUIInfoList.midiNoteInfoList)
                {
                    if (midiNoteInfomation.MidiChannel == midiChannel && midiNoteInfomation.noteNum == noteNum)
                    {
                        button.gameObject.GetComponent<IButtonCanMidiMapping>().LeaveButton();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Knob learning for button groups. As with toggle groups, the entry's value is not set here.
    /// </summary>
    private void SetKnobMidiForButton(MidiInputManager.MidiChannel midiChannel, int knobNum, float knobValue)
    {
        foreach (var buttonUIInfo in buttonUIInfoList)
        {
            foreach (var mapping in buttonUIInfo.mappingToggles)
            {
                if (mapping.isOn)
                {
                    MidiKnobInfomation midiNoteInfo = new MidiKnobInfomation();
                    midiNoteInfo.MidiChannel = midiChannel;
                    midiNoteInfo.knobNum = knobNum;

                    if (buttonUIInfo.midiKnobInfoList.Contains(midiNoteInfo, new CompareMidiKnobInfomation()))
                    {
                        Debug.Log("���݂���");
                    }
                    else
                    {
                        buttonUIInfo.midiKnobInfoList.Add(midiNoteInfo);
                        UpdateInspectorWindow();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Keyboard learning for button groups, appending only keys that are not already present.
    /// </summary>
    private void SetKeybordForButton(KeyCode keycode)
    {
        foreach (var buttonUIInfo in buttonUIInfoList)
        {
            foreach (var mapping in buttonUIInfo.mappingToggles)
            {
                if (mapping.isOn)
                {
                    if (buttonUIInfo.keyCodeList.Contains(keycode))
                    {
                        Debug.Log("���݂���");
                    }
                    else
                    {
                        buttonUIInfo.keyCodeList.Add(keycode);
                        UpdateInspectorWindow();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Note learning for button groups, with duplicates found by CompareMidiNoteInfomation.
    /// </summary>
    private void SetNoteMidiForButton(MidiInputManager.MidiChannel midiChannel, int noteNum, float velocity)
    {
        foreach (var buttonUIInfo in buttonUIInfoList)
        {
            foreach (var mapping in buttonUIInfo.mappingToggles)
            {

                if (mapping.isOn)
                {
                    MidiNoteInfomation midiNoteInfo = new MidiNoteInfomation();
                    midiNoteInfo.MidiChannel = midiChannel;
                    midiNoteInfo.noteNum = noteNum;

                    if (buttonUIInfo.midiNoteInfoList.Contains(midiNoteInfo, new CompareMidiNoteInfomation()))
                    {
                        Debug.Log("���݂���");
                    }
                    else
                    {
                        buttonUIInfo.midiNoteInfoList.Add(midiNoteInfo);
                        UpdateInspectorWindow();
                    }
                }
            }
        }
    }


    /// <summary>
    /// Each triggering message steps the dropdown to the next option and wraps from the last option
    /// back to the first. Example: with three options, value 2 becomes 0 and value 0 becomes 1. It
    /// uses the same non-zero and value-minus-0.1 threshold as the toggle knob path, so a knob held
    /// above that threshold steps again on every message.
    /// </summary>
    private void SetDropdownValueFromKnob(MidiInputManager.MidiChannel midiChannel, int knobNum, float knobValue)
    {
        foreach (var dropdownUIInfoList in dropdownTMPUIInfoList)
        {
            foreach (var dropdown in dropdownUIInfoList.dropdownList)
            {
                foreach (var midiKnobInfomation in dropdownUIInfoList.midiKnobInfoList)
                {
                    if (midiKnobInfomation.MidiChannel == midiChannel && midiKnobInfomation.knobNum == knobNum)
                    {
                        if (knobValue > midiKnobInfomation.value - 0.1f && knobValue != 0)
                        {
                            var currentIndex = dropdown.value;
                            // options.Count - 1 is the index of the last option, where the wrap
                            // happens.
                            if (currentIndex == dropdown.options.Count - 1)
                            {
                                dropdown.value = 0;
                            }
                            else
                            {
                                dropdown.value = currentIndex + 1;
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// A bound key press advances the dropdown by one option, wrapping to the first after the last.
    /// Key release does nothing for dropdowns.
    /// </summary>
    private void SetDropdownValueFromKeybord(KeyCode keyCode)
    {
        foreach (var dropdownUIInfoList in dropdownTMPUIInfoList)
        {
            foreach (var dropdown in dropdownUIInfoList.dropdownList)
            {
                foreach (var keycode in dropdownUIInfoList.keyCodeList)
                {
                    if (keycode == keyCode)
                    {
                        var currentIndex = dropdown.value;
                        if (currentIndex == dropdown.options.Count - 1)
                        {
                            dropdown.value = 0;
                        }
                        else
                        {
                            dropdown.value = currentIndex + 1;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// A bound note above the entry's velocity minus 0.1 advances the dropdown by one option, with
    /// the same wrap.
    /// </summary>
    private void SetDropdownValueFromMidiNote(MidiInputManager.MidiChannel midiChannel, int noteNum, float velocity)
    {
        foreach (var dropdownUIInfoList in dropdownTMPUIInfoList)
        {
            foreach (var dropdown in dropdownUIInfoList.dropdownList)
            {
                foreach (var midiNoteInfomation in dropdownUIInfoList.midiNoteInfoList)
                {
                    if (midiNoteInfomation.MidiChannel == midiChannel && midiNoteInfomation.noteNum == noteNum)
                    {

                        if (velocity > midiNoteInfomation.velocity - 0.1f)
                        {
                            var currentIndex = dropdown.value;
                            if (currentIndex == dropdown.options.Count - 1)
                            {
                                dropdown.value = 0;
                            }
                            else
                            {
                                dropdown.value = currentIndex + 1;
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Knob learning for dropdown groups, following the same rule as for toggle groups.
    /// </summary>
    private void SetKnobMidiForDropdown(MidiInputManager.MidiChannel midiChannel, int knobNum, float knobValue)
    {
        foreach (var dropdownUIInfo in dropdownTMPUIInfoList)
        {
            foreach (var mapping in dropdownUIInfo.mappingToggles)
            {
                if (mapping.isOn)
                {
                    MidiKnobInfomation midiNoteInfo = new MidiKnobInfomation();
                    midiNoteInfo.MidiChannel = midiChannel;
                    midiNoteInfo.knobNum = knobNum;

                    if (dropdownUIInfo.midiKnobInfoList.Contains(midiNoteInfo, new CompareMidiKnobInfomation()))
                    {
                        Debug.Log("���݂���");
                    }
                    else
                    {
                        dropdownUIInfo.midiKnobInfoList.Add(midiNoteInfo);
                        UpdateInspectorWindow();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Keyboard learning for dropdown groups.
    /// </summary>
    private void SetKeybordForDropdown(KeyCode keycode)
    {
        foreach (var dropdownUIInfo in dropdownTMPUIInfoList)
        {
            foreach (var mapping in dropdownUIInfo.mappingToggles)
            {
                if (mapping.isOn)
                {
                    if (dropdownUIInfo.keyCodeList.Contains(keycode))
                    {
                        Debug.Log("���݂���");
                    }
                    else
                    {
                        dropdownUIInfo.keyCodeList.Add(keycode);
                        UpdateInspectorWindow();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Note learning for dropdown groups.
    /// </summary>
    private void SetNoteMidiForDropdown(MidiInputManager.MidiChannel midiChannel, int noteNum, float velocity)
    {
        foreach (var dropdownUIInfo in dropdownTMPUIInfoList)
        {
            foreach (var mapping in dropdownUIInfo.mappingToggles)
            {

                if (mapping.isOn)
                {
                    MidiNoteInfomation midiNoteInfo = new MidiNoteInfomation();
                    midiNoteInfo.MidiChannel = midiChannel;
                    midiNoteInfo.noteNum = noteNum;

                    if (dropdownUIInfo.midiNoteInfoList.Contains(midiNoteInfo, new CompareMidiNoteInfomation()))
                    {
                        Debug.Log("���݂���");
                    }
                    else
                    {
                        dropdownUIInfo.midiNoteInfoList.Add(midiNoteInfo);
                        UpdateInspectorWindow();
                    }
                }
            }
        }
    }

    /// <summary>
    /// GUIManager�Ŕԍ������Ń}�b�s���O���폜
    /// </summary>
    /// <param name="index"></param>
    private void DeleteNoteMidiMapping(int index, MidiType _midiType, bool isKeybord)
    {
        // When isKeybord is true, index points into keyCodeList whatever _midiType says. Otherwise
        // it points into midiNoteInfoList for Note or midiKnobInfoList for Knob, and any other
        // MidiType removes nothing. The same index is applied in every group of all four kinds
        // whose mapping toggle is on, and RemoveAt throws ArgumentOutOfRangeException where a list
        // is too short. Example: index 2 on keys A, B, C leaves A and B.
        foreach (var toggleUIInfo in toggleUIInfoList)
        {
            foreach (var mapping in toggleUIInfo.mappingToggles)
            {
                // Only groups whose mapping toggle is on are edited, once each however many of
                // their toggles are on. That is the group the inspector window was opened for.
                if (mapping.isOn)
                {
                    if(isKeybord)
                    {
                        toggleUIInfo.keyCodeList.RemoveAt(index);
                    }else
                    {
                        if (_midiType == MidiType.Note)
                        {
                            toggleUIInfo.midiNoteInfoList.RemoveAt(index);
                            Debug.Log("Note�폜");
                        }
                        else if (_midiType == MidiType.Knob)
                        {
                            toggleUIInfo.midiKnobInfoList.RemoveAt(index);
                            Debug.Log("Knob�폜");
                        }
                    }
                    break;
                }
            }
        }

        // Slider groups follow the same removal rule.
        foreach (var sliderUIInfo in sliderUIInfoList)
        {
            foreach (var mapping in sliderUIInfo.mappingToggles)
            {
                if (mapping.isOn)
                {
                    if (isKeybord)
                    {
                        sliderUIInfo.keyCodeList.RemoveAt(index);
                    }
                    else
                    {
                        if (_midiType == MidiType.Note)
                        {
                            sliderUIInfo.midiNoteInfoList.RemoveAt(index);
                            Debug.Log("Note�폜");
                        }
                        else if (_midiType == MidiType.Knob)
                        {
                            sliderUIInfo.midiKnobInfoList.RemoveAt(index);
                            Debug.Log("Knob�폜");
                        }
                    }
                    break;
                }
            }
        }

        // Button groups follow the same removal rule.
        foreach (var buttonUIInfo in buttonUIInfoList)
        {
            foreach (var mapping in buttonUIInfo.mappingToggles)
            {
                if (mapping.isOn)
                {
                    if (isKeybord)
                    {
                        buttonUIInfo.keyCodeList.RemoveAt(index);
                    }
                    else
                    {
                        if (_midiType == MidiType.Note)
                        {
                            buttonUIInfo.midiNoteInfoList.RemoveAt(index);
                            Debug.Log("Note�폜");
                        }
                        else if (_midiType == MidiType.Knob)
                        {
                            buttonUIInfo.midiKnobInfoList.RemoveAt(index);
                            Debug.Log("Knob�폜");
                        }
                    }
                    break;
                }
            }
        }

        // Dropdown groups follow the same removal rule.
        foreach (var dropdownUIInfo in dropdownTMPUIInfoList)
        {
            foreach (var mapping in dropdownUIInfo.mappingToggles)
            {
                if (mapping.isOn)
                {
                    if (isKeybord)
                    {
                        dropdownUIInfo.keyCodeList.RemoveAt(index);
                    }
                    else
                    {
                        if (_midiType == MidiType.Note)
                        {
                            dropdownUIInfo.midiNoteInfoList.RemoveAt(index);
                            Debug.Log("Note�폜");
                        }
                        else if (_midiType == MidiType.Knob)
                        {
                            dropdownUIInfo.midiKnobInfoList.RemoveAt(index);
                            Debug.Log("Knob�폜");
                        }
                    }
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Public entry for UIInspectorGUIManager to remove a binding by its position in a list. This
    /// method does not call UpdateInspectorWindow.
    /// </summary>
    public void DeleteMappingFromGUIManager(int index, MidiType _midiType, bool isKeybord)
    {
        DeleteNoteMidiMapping(index, _midiType, isKeybord);
    }

    /// <summary>
    /// Undoes Start, beginning with unregistering from both input managers so that no further
    /// callbacks arrive.
    /// </summary>
    private void OnDestroy()
    {
        MidiInputManager.Instance.uIInspectorList.Remove(this.gameObject.GetComponent<UIInspector>());
        KeybordInputManager.Instance.uIInspectorList.Remove(this.gameObject.GetComponent<UIInspector>());

        // These loops walk the same groups as the loops in Start.
        for (int i = 0; i < toggleUIInfoList.Count; i++)
        {
            var toggleUIInfo = toggleUIInfoList[i];

            int index = 0;
            foreach (var mappingToggle in toggleUIInfo.mappingToggles)
            {
                // Removes the mapping toggle from the shared controller list and clears its
                // runtime listeners. RemoveAllListeners also drops runtime listeners added by
                // other code, but not persistent ones set in the Inspector.
                mappingToggleController.mappingToggleList.Remove(mappingToggle);
                mappingToggle.onValueChanged.RemoveAllListeners();

                index++;
            }
        }

        // Same cleanup for slider groups.
        for (int i = 0; i < sliderUIInfoList.Count; i++)
        {
            var sliderUIInfo = sliderUIInfoList[i];

            int index = 0;
            foreach (var mappingToggle in sliderUIInfo.mappingToggles)
            {
                mappingToggleController.mappingToggleList.Remove(mappingToggle);
                mappingToggle.onValueChanged.RemoveAllListeners();


                index++;
            }
        }

        // Same cleanup for button groups.
        for (int i = 0; i < buttonUIInfoList.Count; i++)
        {
            var buttonUIInfo = buttonUIInfoList[i];

            int index = 0;
            foreach (var mappingToggle in buttonUIInfo.mappingToggles)
            {
                mappingToggleController.mappingToggleList.Remove(mappingToggle);
                mappingToggle.onValueChanged.RemoveAllListeners();


                index++;
            }
        }

        // Same cleanup for dropdown groups.
        for (int i = 0; i < dropdownTMPUIInfoList.Count; i++)
        {
            var dropdownTMPUIInfo = dropdownTMPUIInfoList[i];

            int index = 0;
            foreach (var mappingToggle in dropdownTMPUIInfo.mappingToggles)
            {
                mappingToggleController.mappingToggleList.Remove(mappingToggle);
                mappingToggle.onValueChanged.RemoveAllListeners();


                index++;
            }
        }
    }
}
