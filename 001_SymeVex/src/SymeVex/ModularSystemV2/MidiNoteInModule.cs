/*
 * Listens to the global note-on and note-off delegates and reacts only to the one channel and note
 * number stored in the module. A matching note-on emits its velocity and then a trigger pulse. A
 * matching note-off emits velocity 0. SetupEvent attaches handlers to the static RtMidiMultiDevice
 * delegates and OnModuleDestroy removes them, so the exact delegate instances are kept in fields.
 * The Learn button adds a temporary handler that copies the next note-on's channel and number into
 * the settings.
 */
using Newtonsoft.Json;
using System;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Simple MIDI note receiver module
    /// Receives note on/off messages from MIDI input devices
    /// Outputs velocity as float and trigger on noteon
    /// </summary>
    [NodeCategory("I/O", "MIDI Note In", "Pad / key note to velocity, gate and trigger (with Learn)", 0, "midi_note_in")]
    public class MidiNoteInModule : Module
    {
        [SerializeField]
        private MidiNoteInModuleData noteInModuleData;
        
        [OutputPort("Velocity", "Velocity", 0)]
        public FloatOutput velocityOutput = new FloatOutput();
        [OutputPort("Trigger", "Trigger", 1)]
        public TriggerOutput triggerOutput = new TriggerOutput();
        
        /// <summary>
        /// The handlers read these filter values when each event arrives, so edits take effect on
        /// the next message without resubscribing.
        /// </summary>
        public ReactiveProperty<int> currentChannel = new ReactiveProperty<int>(0);
        public ReactiveProperty<int> currentNumber = new ReactiveProperty<int>(36);
        
        [System.Serializable]
        public class MidiNoteInModuleData : PolymorphicModuleData
        {
            public int channel = 0;
            public int number = 36; // Default: MIDI Note 36 (C1)
        }
        
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            noteInModuleData = new MidiNoteInModuleData();
            noteInModuleData.moduleType = ModuleType.Normal;
            noteInModuleData.moduleID = id;
            
            return noteInModuleData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<MidiNoteInModuleData>(baseData, rawJson, out var typed))
            {
                noteInModuleData = typed;
                
                currentChannel.Value = typed.channel;
                // Loaded values go in unclamped; only the UI fields clamp.
                currentNumber.Value = typed.number;

                moduleData = noteInModuleData;
                return true;
            }
            return false;
        }

        // MIDI Note handler
        private System.Action<string, MidiInputManager.MidiChannel, int, float> noteOnHandler;
        /// <summary>
        /// Stored in fields so OnModuleDestroy can remove the same delegates that were added.
        /// </summary>
        private System.Action<string, MidiInputManager.MidiChannel, int> noteOffHandler;
        /// <summary>
        /// Only the latest learn delegate is kept, so destroy removes that one if learning never
        /// finished.
        /// </summary>
        private System.Action<string, MidiInputManager.MidiChannel, int, float> learnHandler;
        /// <summary>
        /// Shared with the Learn click handler to switch between starting and cancelling.
        /// </summary>
        private bool isLearning = false;
        
        protected override void SetupEvent()
        {
            // Listen for Note On messages
            noteOnHandler = (deviceName, channel, number, velocity) =>
            {
                // Filter by selected channel and number
                if ((int)channel != currentChannel.Value || number != currentNumber.Value)
                    return;
                
                // Output velocity
                velocityOutput.OnNext(velocity);
                
                // Output trigger pulse
                triggerOutput.OnNext();
            };
            
            // Listen for Note Off messages
            noteOffHandler = (deviceName, channel, number) =>
            {
                // Filter by selected channel and number
                if ((int)channel != currentChannel.Value || number != currentNumber.Value)
                    return;
                
                // Output velocity 0.0 on note off
                velocityOutput.OnNext(0f);
            };
            
            // Subscribe to MIDI events
            RtMidiMultiDevice.noteOnDelegate += noteOnHandler;
            // The delegates are static, so a module that did not unsubscribe would keep receiving
            // notes after it was destroyed.
            RtMidiMultiDevice.noteOffDelegate += noteOffHandler;
        }
        
        protected override void OnModuleDestroy()
        {
            // Unsubscribe from MIDI events
            RtMidiMultiDevice.noteOnDelegate -= noteOnHandler;
            RtMidiMultiDevice.noteOffDelegate -= noteOffHandler;
            // Removing a delegate that is no longer attached does nothing, so this is fine after
            // learning has finished.
            if (learnHandler != null)
            {
                RtMidiMultiDevice.noteOnDelegate -= learnHandler;
            }
        }

        public override void InitCustomUI()
        {
            // Channel field (IntegerField uses Subscribe—no custom classes)
            var channelField = new IntegerField("Channel");
            channelField.value = currentChannel.Value;
            channelField.RegisterValueChangedCallback(evt =>
            {
                // Clamped to the 16 MIDI channels, so 20 becomes 15. The subscription below writes
                // the clamped value back into the field.
                currentChannel.Value = Mathf.Clamp(evt.newValue, 0, 15);
            });
            currentChannel.Subscribe(v =>
            {
                channelField.SetValueWithoutNotify(v);
            }).AddTo(this);
            GeneratedNode.AddContent(channelField);

            // Number field (IntegerField)
            var numberField = new IntegerField("Note");
            numberField.value = currentNumber.Value;
            numberField.RegisterValueChangedCallback(evt =>
            {
                // Clamped to 0–127, so -3 becomes 0.
                currentNumber.Value = Mathf.Clamp(evt.newValue, 0, 127);
            });
            currentNumber.Subscribe(v =>
            {
                numberField.SetValueWithoutNotify(v);
            }).AddTo(this);
            GeneratedNode.AddContent(numberField);

            // Learn button
            var learnButton = new Button();
            learnButton.text = "Learn";
            learnButton.style.marginTop = 4f;
            learnButton.clicked += () =>
            {
                if (!isLearning)
                {
                    isLearning = true;
                    learnButton.text = "Learning...";
                    learnButton.style.backgroundColor = new Color(0.8f, 0.2f, 0.2f);
                    
                    // Set up learning handler
                    learnHandler = (deviceName, channel, number, value) =>
                    {
                        // Any note-on from any device is taken, and its device name and velocity
                        // are ignored.
                        currentChannel.Value = (int)channel;
                        currentNumber.Value = number;
                        isLearning = false;
                        learnButton.text = "Learn";
                        learnButton.style.backgroundColor = StyleKeyword.Null;
                        // Removes itself after the first note, so each learn captures exactly one
                        // note.
                        RtMidiMultiDevice.noteOnDelegate -= learnHandler;
                    };
                    RtMidiMultiDevice.noteOnDelegate += learnHandler;
                }
                else
                {
                    isLearning = false;
                    learnButton.text = "Learn";
                    learnButton.style.backgroundColor = StyleKeyword.Null;
                    // A second click cancels and leaves channel and number as they were.
                    RtMidiMultiDevice.noteOnDelegate -= learnHandler;
                }
            };
            GeneratedNode.AddContent(learnButton);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            noteInModuleData = (MidiNoteInModuleData)md;
            
            // Copies the live values into the data object that gets saved.
            noteInModuleData.channel = currentChannel.Value;
            noteInModuleData.number = currentNumber.Value;
            
            md = noteInModuleData;
            return md;
        }

    }
}
