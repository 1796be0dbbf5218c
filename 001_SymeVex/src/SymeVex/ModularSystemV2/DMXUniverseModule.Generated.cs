/*
 * Declares the sixteen fixed DMX input ports and the single DMX output port of the universe
 * module. It also holds one slot per input for the latest frame that port delivered, which the
 * merge step reads. A reactive count of visible inputs starts at the default and decides which of
 * the sixteen ports are shown.
 */
using SymeVex.UIToolkit;
using UnityEngine;
using UI = SymeVex.UIToolkit;
using UniRx;

namespace SymeVex.ModularSystemV2
{
    public partial class DMXUniverseModule : Module
    {
        #region Port

        #region DMX Inputs (16 ports - static)

        /// <summary>
        /// Every input is built with false passed to its constructor. All sixteen are declared
        /// alike, so they can be gathered by index in order from dmxInput0 to dmxInput15.
        /// </summary>
        [InputPort("DMX 1", "DMX 1")]
        public UI.DMXInput dmxInput0 = new UI.DMXInput(false);

        [InputPort("DMX 2", "DMX 2")]
        public UI.DMXInput dmxInput1 = new UI.DMXInput(false);

        [InputPort("DMX 3", "DMX 3")]
        public UI.DMXInput dmxInput2 = new UI.DMXInput(false);

        [InputPort("DMX 4", "DMX 4")]
        public UI.DMXInput dmxInput3 = new UI.DMXInput(false);

        [InputPort("DMX 5", "DMX 5")]
        public UI.DMXInput dmxInput4 = new UI.DMXInput(false);

        [InputPort("DMX 6", "DMX 6")]
        public UI.DMXInput dmxInput5 = new UI.DMXInput(false);

        [InputPort("DMX 7", "DMX 7")]
        public UI.DMXInput dmxInput6 = new UI.DMXInput(false);

        [InputPort("DMX 8", "DMX 8")]
        public UI.DMXInput dmxInput7 = new UI.DMXInput(false);

        [InputPort("DMX 9", "DMX 9")]
        public UI.DMXInput dmxInput8 = new UI.DMXInput(false);

        [InputPort("DMX 10", "DMX 10")]
        public UI.DMXInput dmxInput9 = new UI.DMXInput(false);

        [InputPort("DMX 11", "DMX 11")]
        public UI.DMXInput dmxInput10 = new UI.DMXInput(false);

        [InputPort("DMX 12", "DMX 12")]
        public UI.DMXInput dmxInput11 = new UI.DMXInput(false);

        [InputPort("DMX 13", "DMX 13")]
        public UI.DMXInput dmxInput12 = new UI.DMXInput(false);

        [InputPort("DMX 14", "DMX 14")]
        public UI.DMXInput dmxInput13 = new UI.DMXInput(false);

        [InputPort("DMX 15", "DMX 15")]
        public UI.DMXInput dmxInput14 = new UI.DMXInput(false);

        [InputPort("DMX 16", "DMX 16")]
        public UI.DMXInput dmxInput15 = new UI.DMXInput(false);

        /// <summary>
        /// Slot i keeps the last non-null frame received on input i. The length must match the
        /// sixteen inputs, because the merge loop reads every slot.
        /// </summary>
        private DMXFrame[] inputFrames = new DMXFrame[16];

        #endregion

        #region Output Values

        [OutputPort("DMX Out", "DMX Out")]
        public UI.DMXOutput dmxOutput = new UI.DMXOutput();

        #endregion

        #endregion

        #region Reactive Properties

        private ReactiveProperty<int> visibleInputCount = new ReactiveProperty<int>(DEFAULT_VISIBLE);

        #endregion
    }
}
