/*
 * Owns the single LibVLC core and every MediaPlayer created through it, building the core on first
 * use and tearing everything down when the application quits. Players are tracked as live until
 * DestroyMediaPlayerDeferred stops them and moves them to a pending list, from which they are
 * disposed a frame later or at shutdown. _nativeOpLock serialises core creation, player creation
 * and disposal.
 */
using System;
using System.Collections.Generic;
using LibVLCSharp;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace SymeVex
{
    public static class VLCManager
    {
        private static LibVLC _instance;
        private static readonly List<MediaPlayer> _livePlayers = new List<MediaPlayer>();
        private static readonly List<MediaPlayer> _pendingDispose = new List<MediaPlayer>();
        private static readonly object _nativeOpLock = new object();
        /// <summary>
        /// Set once quitting begins; from then on Instance and CreateMediaPlayer return null.
        /// </summary>
        private static bool _shutdown;
        private static bool _hooked;

        public static bool IsShuttingDown => _shutdown;

        public static LibVLC Instance
        {
            get
            {
                if (_shutdown) return null;
                if (_instance == null)
                {
                    LibVLCSharp.Core.Initialize(Application.dataPath);
                    lock (_nativeOpLock)
                    {
                        // --input-repeat=65535 makes each input replay up to 65535 more times; the
                        // other two options suppress the title and on-screen overlays.
                        _instance = new LibVLC(enableDebugLogs: false,
                            "--input-repeat=65535",
                            "--no-video-title-show",
                            "--no-osd");
                    }
                }
                return _instance;
            }
        }

        public static MediaPlayer CreateMediaPlayer()
        {
            var core = Instance;
            if (core == null) return null;
            MediaPlayer player;
            lock (_nativeOpLock) player = new MediaPlayer(core);
            // Registering the player is what lets DestroyMediaPlayerDeferred and Shutdown find and
            // release it.
            lock (_livePlayers) _livePlayers.Add(player);
            return player;
        }

        /// <summary>
        /// 所有権を移譲して遅延Disposeする。
        /// </summary>
        public static void DestroyMediaPlayerDeferred(MediaPlayer player)
        {
            if (player == null) return;
            bool owned;
            lock (_livePlayers) owned = _livePlayers.Remove(player);
            // Only a player that is still registered proceeds, so a second call, a call after
            // Shutdown, or a player not created here does nothing.
            if (!owned) return;

            // 先に停止（新規のコールバック発火を止める。解放はまだ行わない）
            try { player.Stop(); }
            catch (Exception e) { Debug.LogWarning($"[VLCManager] MediaPlayer.Stop failed: {e}"); }

            // The player is added to pending before any disposal path runs, so both DisposeTracked
            // and Shutdown can claim it.
            lock (_pendingDispose) _pendingDispose.Add(player);

            // シャットダウン後なら直ちに解放
            if (_shutdown)
            {
                DisposeTracked(player);
                return;
            }

            // 1フレームの猶予を置いてから解放する
            DisposeAfterFrame(player).Forget();
        }

        private static async UniTaskVoid DisposeAfterFrame(MediaPlayer player)
        {
            await UniTask.NextFrame();
            // メインスレッドでのブロックを避ける
            await UniTask.SwitchToThreadPool();
            DisposeTracked(player);
        }

        private static void DisposeTracked(MediaPlayer player)
        {
            bool removed;
            // Whichever of this method and Shutdown removes the player from pending first is the
            // one that disposes it, so it is disposed at most once.
            lock (_pendingDispose) removed = _pendingDispose.Remove(player);
            if (!removed) return; // Shutdown経由で既に処理済み

            try
            {
                lock (_nativeOpLock)
                {
                    // Once Shutdown has released the core, the player is left undisposed rather
                    // than disposed after the core.
                    if (_shutdown && _instance == null)
                    {
                        Debug.LogWarning(
                            "[VLCManager] コア破棄後に残った遅延Disposeをスキップ（意図的リーク）");
                        return;
                    }
                    player.Dispose();
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[VLCManager] Deferred MediaPlayer.Dispose failed: {e}");
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Hook()
        {
            // Cleared on every load so that a new run can build the core again; _hooked keeps
            // Shutdown from being added to Application.quitting twice when static fields persist
            // between runs.
            _shutdown = false;
            if (_hooked) return;
            _hooked = true;
            Application.quitting += Shutdown;
        }

        private static void Shutdown()
        {
            if (_shutdown) return;
            _shutdown = true;

            MediaPlayer[] live;
            lock (_livePlayers)
            {
                // Snapshots and clears the list under the lock, so later
                // DestroyMediaPlayerDeferred calls find nothing to take over.
                live = _livePlayers.ToArray();
                _livePlayers.Clear();
            }
            foreach (var p in live)
            {
                try { p.Stop(); } catch (Exception e) { Debug.LogWarning($"[VLCManager] Shutdown Stop failed: {e}"); }
            }

            // 停止したプレイヤーの処理が落ち着くのを待ってから解放する
            if (live.Length > 0) System.Threading.Thread.Sleep(250);

            MediaPlayer[] pendingAll;
            lock (_pendingDispose)
            {
                pendingAll = _pendingDispose.ToArray();
                _pendingDispose.Clear();
            }
            // Disposal runs under _nativeOpLock in a fixed order: pending players, then live
            // players, then the core; _instance is nulled even if its disposal throws.
            lock (_nativeOpLock)
            {
                foreach (var p in pendingAll)
                {
                    try { p.Dispose(); } catch (Exception e) { Debug.LogWarning($"[VLCManager] Shutdown pending Dispose failed: {e}"); }
                }
                foreach (var p in live)
                {
                    try { p.Dispose(); } catch (Exception e) { Debug.LogWarning($"[VLCManager] Shutdown Dispose failed: {e}"); }
                }
                try
                {
                    _instance?.Dispose();
                }
                catch (Exception e) { Debug.LogWarning($"[VLCManager] LibVLC.Dispose failed: {e}"); }
                finally { _instance = null; }
            }
        }
    }
}
