/*
 * Merges up to sixteen DMX sources into one 512-channel universe by taking, for each channel, the
 * highest value among the sources whose mask marks it. SetupEvent gathers the input ports and
 * subscribes each one to store incoming frames and raise a dirty flag. LateUpdate then performs at
 * most one merge per Unity frame and emits the result on the output port. A visible-input count,
 * held in a reactive property and mirrored into serializable module data, hides the ports above
 * it; the editor UI, loading and saving all read or write that count.
 */
using System.Collections.Generic;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using UI = SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("I/O", "Universe", "Universe", 0, "dmx_universe")]
    public partial class DMXUniverseModule : Module
    {
        /// <summary>
        /// Only the number of visible inputs is persisted; received frames are not saved.
        /// </summary>
        [System.Serializable]
        public class DMXUniverseModuleData : PolymorphicModuleData
        {
            public int visibleInputCount = DEFAULT_VISIBLE;
        }

        private const int MAX_INPUTS = 16;
        private const int DEFAULT_VISIBLE = 4;

        [SerializeField]
        private DMXUniverseModuleData moduleDataInternal;
        private List<UI.DMXInput> dmxInputs;
        private bool isDirty;

        /// <summary>
        /// A fresh module starts with the field initializer's default visible count of four.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            moduleDataInternal = new DMXUniverseModuleData();
            moduleDataInternal.moduleType = ModuleType.Normal;
            moduleDataInternal.moduleID = id;
            return moduleDataInternal;
        }

        /// <summary>
        /// On a successful cast, the loaded count is pushed into the reactive property, whose
        /// subscription updates port visibility once SetupEvent has run. The base module data is
        /// pointed at the same instance, so both names refer to one object.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out DMXUniverseModuleData castedData))
            {
                moduleDataInternal = castedData;
                visibleInputCount.Value = moduleDataInternal.visibleInputCount;
                moduleData = moduleDataInternal;
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            dmxInputs = new List<UI.DMXInput>
            {
                dmxInput0, dmxInput1, dmxInput2, dmxInput3,
                dmxInput4, dmxInput5, dmxInput6, dmxInput7,
                dmxInput8, dmxInput9, dmxInput10, dmxInput11,
                dmxInput12, dmxInput13, dmxInput14, dmxInput15
            };

            for (int i = 0; i < MAX_INPUTS; i++)
            {
                inputFrames[i] = new DMXFrame();
            }

            for (int i = 0; i < MAX_INPUTS; i++)
            {
                // Copies the loop variable so each callback writes its own slot; capturing i
                // directly would leave every callback with sixteen after the loop and index past
                // the array.
                int index = i;
                dmxInputs[i].OnDMXChanged
                    .Subscribe(frame =>
                    {
                        // Null frames are ignored, so the slot keeps its previous frame. An
                        // accepted frame only marks the module dirty, so several arrivals within
                        // one Unity frame share a single merge.
                        if (frame != null)
                        {
                            inputFrames[index] = frame;
                            isDirty = true;
                        }
                    })
                    .AddTo(this);
            }

            visibleInputCount
                .Subscribe(_ => UpdatePortVisibility())
                .AddTo(this);

            UpdatePortVisibility();
        }

        private void LateUpdate()
        {
            if (isDirty)
            {
                MergeAndOutput();
                isDirty = false;
            }
        }

        /// <summary>
        /// Highest-takes-precedence merge. For channel 28, if input 0 marks it with 200 and input 1
        /// with 120, the output is 200; if input 0's mask is off there, the output is 120. A
        /// channel that no input marks becomes 0. All sixteen slots are read, hidden ports
        /// included.
        /// </summary>
        private void MergeAndOutput()
        {
            byte[] merged = new byte[512];

            for (int ch = 0; ch < 512; ch++)
            {
                byte maxVal = 0;
                for (int src = 0; src < MAX_INPUTS; src++)
                {
                    DMXFrame frame = inputFrames[src];
                    if (frame == null) continue;
                    if (!frame.mask[ch]) continue;

                    byte val = frame.data[ch];
                    if (val > maxVal)
                        maxVal = val;
                }
                merged[ch] = maxVal;
            }

            Debug.Log($"[Universe] Frame0 mask[28]={inputFrames[0].mask[28]}, mask[37]={inputFrames[0].mask[37]}");
            Debug.Log($"[Universe] Frame1 mask[28]={inputFrames[1].mask[28]}, mask[37]={inputFrames[1].mask[37]}");
            Debug.Log($"[Universe] Frame0 data: [{inputFrames[0].data[28]},{inputFrames[0].data[29]}] [{inputFrames[0].data[37]},{inputFrames[0].data[38]}]");
            Debug.Log($"[Universe] Frame1 data: [{inputFrames[1].data[28]},{inputFrames[1].data[29]}] [{inputFrames[1].data[37]},{inputFrames[1].data[38]}]");
            Debug.Log($"[Universe] Output: [{merged[28]},{merged[29]}] [{merged[37]},{merged[38]}]");

            dmxOutput.OnNext(merged, 0, 512);
        }

        /// <summary>
        /// Ports with an index below the count are shown and the rest hidden, so a count of 4 shows
        /// DMX 1 to DMX 4. Inputs whose Port is still null are skipped.
        /// </summary>
        private void UpdatePortVisibility()
        {
            for (int i = 0; i < MAX_INPUTS; i++)
            {
                Port port = dmxInputs[i].Port;
                if (port != null)
                {
                    bool visible = i < visibleInputCount.Value;
                    port.SetVisible(visible);
                }
            }
        }

        public override void InitCustomUI()
        {
            VisualElement root = new VisualElement();

            VisualElement configRow = new VisualElement();
            configRow.style.flexDirection = FlexDirection.Row;
            configRow.style.marginBottom = 5f;

            Label countLabel = new Label("Inputs:");
            countLabel.style.width = 50f;

            IntegerField countField = new IntegerField();
            countField.value = visibleInputCount.Value;
            countField.style.width = 40f;
            countField.RegisterValueChangedCallback(evt =>
            {
                // Entries are clamped to 1 to 16, so typing 20 stores 16 and typing 0 stores 1.
                // The field is then rewritten without notification, so the corrected value does
                // not fire this callback again.
                int newCount = Mathf.Clamp(evt.newValue, 1, MAX_INPUTS);
                visibleInputCount.Value = newCount;
                moduleDataInternal.visibleInputCount = newCount;
                if (evt.newValue != newCount)
                    countField.SetValueWithoutNotify(newCount);
            });

            // Both buttons keep the count within 1 to 16 and copy it into the module data so a
            // save matches. They update the field silently to avoid re-entering its change
            // callback.
            Button addButton = new Button(() =>
            {
                if (visibleInputCount.Value < MAX_INPUTS)
                {
                    visibleInputCount.Value++;
                    moduleDataInternal.visibleInputCount = visibleInputCount.Value;
                    countField.SetValueWithoutNotify(visibleInputCount.Value);
                }
            });
            addButton.text = "+";
            addButton.style.width = 25f;

            Button removeButton = new Button(() =>
            {
                if (visibleInputCount.Value > 1)
                {
                    visibleInputCount.Value--;
                    moduleDataInternal.visibleInputCount = visibleInputCount.Value;
                    countField.SetValueWithoutNotify(visibleInputCount.Value);
                }
            });
            removeButton.text = "-";
            removeButton.style.width = 25f;

            configRow.Add(countLabel);
            configRow.Add(removeButton);
            configRow.Add(countField);
            configRow.Add(addButton);
            root.Add(configRow);

            Label descLabel = new Label($"HTP Merge (max {MAX_INPUTS} inputs)");
            descLabel.style.fontSize = 10f;
            descLabel.style.color = new Color(0.6f, 0.6f, 0.6f);
            root.Add(descLabel);

            GeneratedNode.AddContent(root);
        }

        /// <summary>
        /// The incoming data object is ignored; the module's own instance is returned after the
        /// current count is copied into it.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            moduleDataInternal.visibleInputCount = visibleInputCount.Value;
            md = moduleDataInternal;
            return md;
        }

        public override VisualElement CreateControlUI()
        {
            VisualElement root = new VisualElement();
            Label label = new Label("DMX Universe");
            root.Add(label);
            return root;
        }
    }
}
