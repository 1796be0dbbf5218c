/*
 * Publishes the current list of effect-chain steps and an enable flag through an output port.
 * Callers add or remove steps and toggle the flag, and each change sends a fresh
 * FxChainChangedData snapshot to the port. If no port is attached yet, changes are kept but
 * nothing is published, and attaching a port does not publish on its own.
 */
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    public class FxChainOutput : IPortWrapper
    {
        /// <summary>
        /// Holds each step at most once, in the order it was first added; null entries are skipped.
        /// </summary>
        readonly System.Collections.Generic.List<IFxChainStep> outputStepList = new System.Collections.Generic.List<IFxChainStep>();
        Port port;
        bool fxEnable = true;

        public bool HasInlineField => false;
        public VisualElement CreateInlineField() => null;

        public Port Port
        {
            get => port;
            set
            {
                port = value;
                if (port != null)
                {
                    port.Direction = PortDirection.Output;
                    port.DataType = typeof(FxChainChangedData);
                }
            }
        }

        public System.Collections.Generic.List<IFxChainStep> Steps => outputStepList;

        public void OnAdd(System.Collections.Generic.List<IFxChainStep> steps)
        {
            if (steps != null)
            {
                foreach (var s in steps)
                {
                    if (s != null && !outputStepList.Contains(s)) outputStepList.Add(s);
                }
            }
            PushState();
        }

        public void OnRemove(System.Collections.Generic.List<IFxChainStep> steps)
        {
            if (steps != null)
            {
                // OnAdd never stores a step twice, so a single Remove takes the step out
                // completely.
                foreach (var s in steps) outputStepList.Remove(s);
            }
            PushState();
        }

        public void OnFxEnableChanged(bool enable)
        {
            fxEnable = enable;
            PushState();
        }

        /// <summary>
        /// Builds a copy of the step list for each push, so later edits here never change a
        /// snapshot that listeners already hold.
        /// </summary>
        private void PushState()
        {
            if (Port == null) return;
            Port.Value.Value = new FxChainChangedData
            {
                Type = FxChainChangeType.State,
                Steps = new System.Collections.Generic.List<IFxChainStep>(outputStepList),
                FxEnable = fxEnable
            };
        }
    }

    public class FxChainChangedData
    {
        public FxChainChangeType Type { get; set; }
        public System.Collections.Generic.List<IFxChainStep> Steps { get; set; }
        public bool FxEnable { get; set; }
    }
}
