// Stand-in for the Unity engine (UnityEngine.Profiling): memory figures come from the .NET garbage collector.
using System;

namespace UnityEngine.Profiling
{
    public static partial class Profiler
    {
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
    }
}
