/*
 * Opens a DMX simulation window through UIManager once it has initialized, and defines DMXFrame, a
 * 512-channel data buffer with a matching mask of which channels are active.
 */
using System;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// UIManagerから生成した独立したウィンドウでDMXデータをシミュレーションする。
    /// </summary>
    public class DMXSimulationWindow : UnityEngine.MonoBehaviour
    {
        [SerializeField] private VisualTreeAsset dmxWindowAsset;

        public ViewContent Content = new ViewContent();

        private async void Start()
        {
            await UIManager.instance.WaitForInitialize;
            var window = UIManager.instance.ShowWindow(dmxWindowAsset, "DMX Simulation", new Vector2(100, 100), new Vector2(400, 300));
            // Content.window is assigned only after the await, so calling CenterWindow earlier
            // passes whatever it held before.
            window.Item1.isDefaultWindow = true;

            Content.window = window.Item1;
        }

        public void CenterWindow()
        {
            UIManager.instance.CenterWindow(Content.window);
        }
    }

    /// <summary>
    /// DMX 1フレーム分の512chデータと、有効なchを示すマスク
    /// </summary>
    [Serializable]
    public class DMXFrame
    {
        /// <summary>
        /// Both arrays are always 512 long; each constructor allocates them again.
        /// </summary>
        public byte[] data = new byte[512];
        public bool[] mask = new bool[512];

        public DMXFrame()
        {
            data = new byte[512];
            mask = new bool[512];
        }

        public DMXFrame(byte[] sourceData, int startChannel, int channelCount)
        {
            data = new byte[512];
            mask = new bool[512];
            if (sourceData != null)
            {
                // Source bytes beyond 512 are dropped, and shorter sources leave the remaining
                // channels at 0.
                Array.Copy(sourceData, data, Math.Min(sourceData.Length, 512));
            }
            // Marks channels startChannel to startChannel + channelCount - 1, capped at 511: start
            // 510 with count 8 marks only 510 and 511.
            for (int i = startChannel; i < startChannel + channelCount && i < 512; i++)
            {
                mask[i] = true;
            }
        }

        public DMXFrame(byte[] sourceData, bool[] sourceMask)
        {
            data = new byte[512];
            mask = new bool[512];
            if (sourceData != null)
            {
                Array.Copy(sourceData, data, Math.Min(sourceData.Length, 512));
            }
            if (sourceMask != null)
            {
                Array.Copy(sourceMask, mask, Math.Min(sourceMask.Length, 512));
            }
        }
    }
}
