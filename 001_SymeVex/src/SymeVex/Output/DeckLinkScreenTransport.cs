/*
 * Sends a screen's RenderTexture to a DeckLink device through the native DeckLinkOutputPlugin
 * session. Open creates the session from a DeckLink ScreenDestination. Move either reconfigures
 * the same device in place or closes the session and opens another, and Close releases it. Present
 * hands the texture to the plugin and runs a one-command CommandBuffer that triggers the plugin's
 * render event. The session pointer being non-zero is the single test of being open. Dispose
 * closes the session and releases the buffer.
 */
using System;
using static SymeVex.Serialize.SystemSettings;
using SymeVex.UIToolkit.NativeWindow;
using UnityEngine;
using UnityEngine.Rendering;

namespace SymeVex.Output
{
    /// <summary>
    /// スクリーンの転送をDeckLink出力で行う転送器。
    /// DeckLinkセッションなので、ウィンドウの有無に関係なく動く。
    /// </summary>
    public sealed class DeckLinkScreenTransport : IScreenTransport, IDisposable
    {
        private readonly string label;
        private CommandBuffer cmd;

        public ScreenDestination Destination { get; private set; } = ScreenDestination.None;

        private IntPtr session = IntPtr.Zero;
        public bool IsOpen => session != IntPtr.Zero;

        public DeckLinkScreenTransport(string label)
        {
            this.label = label;
        }

        /// <summary>
        /// Settings are sanitized on the way in: a negative connection becomes 0, keyLevel is held
        /// to 0–255, and queueLength of 0 or less becomes 3 before clamping to 1–6, so 10 becomes
        /// 6.
        /// </summary>
        private static DeckLinkOutputPlugin.OutputConfig BuildConfig(DeckLinkDeviceSettings s) => new DeckLinkOutputPlugin.OutputConfig
        {
            modeId = s.modeId,
            pixelFormat = s.pixelFormat,
            connection = (uint)Mathf.Max(0, s.connection),
            keyer = s.keyer,
            keyLevel = Mathf.Clamp(s.keyLevel, 0, 255),
            alphaIsPremultiplied = 0,
            colorMatrix = s.colorMatrix,
            videoRange = s.videoRange,
            queueLength = Mathf.Clamp(s.queueLength <= 0 ? 3 : s.queueLength, 1, 6),
            lowLatency = s.lowLatency,
            outputDelayFrames = 0,
            smpteLevelA = s.smpteLevelA,
            output1080pAsPsF = s.output1080pAsPsF,
            linkConfig = s.linkConfig,
            sdi444 = s.sdi444,
            rec2020 = s.rec2020,
            audioChannels = 0,
        };

        /// <summary>開く（開いていたら付け替える）。出力できなかったらfalse。</summary>
        public bool Open(ScreenDestination destination)
        {
            // Rejects Display and None destinations as well as a DeckLink one that carries no
            // settings.
            if (!destination.IsDeckLink || destination.deckLink == null) return false;
            // Open and Move call each other only across the IsOpen check, so each hands over to
            // the other at most once.
            if (IsOpen) return Move(destination);

            var config = BuildConfig(destination.deckLink);
            var s = DeckLinkOutputPlugin.DL_Open(destination.deckLinkId, ref config);
            if (s == IntPtr.Zero)
            {
                // モードの非対応・デバイスの取りっぱなしなどでここに来る。理由はコンソールに残す。
                Debug.LogWarning($"[DeckLink] {label} を開けませんでした: {DeckLinkOutputPlugin.GetLastError()}");
                return false;
            }
            session = s;
            Destination = destination;
            // Created on the first successful open only and reused after later closes until
            // Dispose releases it.
            cmd ??= new CommandBuffer { name = $"DeckLinkOutput-{label}" };
            return true;
        }

        public bool Move(ScreenDestination destination)
        {
            if (!destination.IsDeckLink || destination.deckLink == null) return false;
            if (!IsOpen) return Open(destination);

            // 同じデバイスの別モードへの変更はSDKを開き直さない。
            if (Destination.SameTarget(destination))
            {
                // When the device is the same, identical settings need no call at all; other
                // settings go to DL_Reconfigure, where a non-zero result means success and keeps
                // the session.
                if (Destination.deckLink != null && Destination.deckLink.SameAs(destination.deckLink)) return true;
                var changed = BuildConfig(destination.deckLink);
                if (DeckLinkOutputPlugin.DL_Reconfigure(session, ref changed) != 0)
                {
                    Destination = destination;
                    return true;
                }
                Debug.LogWarning($"[DeckLink] {label} の設定変更が通りませんでした（元の設定で継続）: {DeckLinkOutputPlugin.GetLastError()}");
                return false;
            }

            // デバイスそのものを別の機器へ付けた。CloseでSDKを手放してからOpenする。
            // 先にOpenすると、排他で取ったセッションと手放したセッションが一瞬重なる。
            var previous = Destination;
            // previous is taken before Close, which resets Destination to None.
            Close();
            if (Open(destination)) return true;
            // If the new device fails to open, the old device is reopened so output does not
            // silently stop; false is still returned.
            Open(previous);
            return false;
        }

        public void Close()
        {
            if (!IsOpen) return;
            DeckLinkOutputPlugin.DL_Close(session);
            session = IntPtr.Zero;
            Destination = ScreenDestination.None;
        }

        /// <summary>
        /// 転送器のCommandBufferに積んだ転送命令を、Cameraを介さず実行する。
        /// 出力できる状態ではフレーム先頭にCommandBuffer.Clear相当を入れたうえで、
        /// IssuePluginEventAndDataに渡したコールバックを呼ぶCommandだけを積む。
        /// </summary>
        public void Present(RenderTexture source)
        {
            // Does nothing while closed, so cmd is always created by the time it is used below.
            if (!IsOpen || source == null) return;

            var nativeTexture = source.GetNativeTexturePtr();
            if (nativeTexture == IntPtr.Zero) return;

            // The texture pointer is handed over first, and the render event passed session as its
            // data runs on the render thread.
            DeckLinkOutputPlugin.DL_SetSource(session, nativeTexture, 0);
            cmd.Clear();
            // Event id 1 with the session pointer as data; ExecuteCommandBuffer runs it at once,
            // without a camera.
            cmd.IssuePluginEventAndData(DeckLinkOutputPlugin.DL_GetRenderEventFunc(), 1, session);
            Graphics.ExecuteCommandBuffer(cmd);
        }

        public void Reapply()
        {
        }

        /// <summary>
        /// エスケープキーでの解除要求が溜まっていないか。ウィンドウモード専用の仕組みなので、
        /// DeckLink転送では常にfalse。
        /// </summary>
        public bool ConsumeExitShortcut() => false;

        /// <summary>送出統計。</summary>
        public bool TryGetStats(out DeckLinkOutputPlugin.Stats stats)
        {
            stats = default;
            // stats stays default whenever the session is closed or the plugin returns 0.
            return IsOpen && DeckLinkOutputPlugin.DL_GetStats(session, out stats) != 0;
        }

        /// <summary>
        /// Safe to call twice: Close returns early when closed and cmd is null-checked.
        /// </summary>
        public void Dispose()
        {
            Close();
            cmd?.Release();
            cmd = null;
        }
    }
}
