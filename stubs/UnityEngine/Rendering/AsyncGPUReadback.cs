// Stand-in for the Unity engine (AsyncGPUReadback): the pixels are taken when the request is made, as the GPU
// would copy them at that point of the frame, and the request completes on the next frame of the player loop.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.StandIn;

namespace UnityEngine.Rendering
{
    public struct AsyncGPUReadbackRequest
    {
        internal sealed class State
        {
            public byte[] Data;
            public bool Done, Error;
            public Action<AsyncGPUReadbackRequest> Callback;
            public int Frame;
        }

        internal readonly State m_State;
        internal AsyncGPUReadbackRequest(State state) { m_State = state; }

        public bool done => m_State == null || m_State.Done;
        public bool hasError => m_State == null || m_State.Error;

        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (m_State == null || !m_State.Done || m_State.Error)
                throw new InvalidOperationException("Cannot access the data as it is not available");
            return new NativeArray<T>(MemoryMarshal.Cast<byte, T>(m_State.Data).ToArray());
        }
    }

    public static class AsyncGPUReadback
    {
        private static readonly List<AsyncGPUReadbackRequest.State> s_Pending = new List<AsyncGPUReadbackRequest.State>();
        private static int s_Frame;
        private static bool s_Hooked;

        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat,
                                                      Action<AsyncGPUReadbackRequest> callback = null)
        {
            var state = new AsyncGPUReadbackRequest.State { Callback = callback, Frame = s_Frame };
            if (src == null || mipIndex != 0) state.Error = true;
            else state.Data = src.EncodeRaw(PixelFormat.Of(dstFormat), 0);
            if (!s_Hooked)
            {
                s_Hooked = true;
                Player.Hook(PlayerStage.EarlyUpdate, Complete);
            }
            s_Pending.Add(state);
            return new AsyncGPUReadbackRequest(state);
        }

        // Requests made before this frame are done now; their callbacks run in the order they were made.
        private static void Complete()
        {
            s_Frame++;
            var ready = s_Pending.FindAll(s => s.Frame < s_Frame);
            s_Pending.RemoveAll(s => s.Frame < s_Frame);
            foreach (var state in ready)
            {
                state.Done = true;
                try { state.Callback?.Invoke(new AsyncGPUReadbackRequest(state)); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
