// Stand-in for the Unity engine (no Unity on this machine): profiler figures from the .NET runtime.
using System;

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        // Pixel memory for textures, file size for other loaded assets, else 0.
        public static long GetRuntimeMemorySizeLong(Object o)
        {
            if (o is Texture t) return (long)t.width * t.height * 4;
            if (o is TextAsset ta) return ta.bytes.Length;
            if (o is Font f && f._fileBytes != null) return f._fileBytes.Length;
            return 0;
        }

        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetTotalReservedMemoryLong() => GC.GetGCMemoryInfo().TotalCommittedBytes;
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
        public static long GetMonoHeapSizeLong() => GC.GetGCMemoryInfo().HeapSizeBytes;
        public static long GetAllocatedMemoryForGraphicsDriver() => 0;
    }
}

namespace Unity.Profiling.Memory
{
    [Flags]
    public enum CaptureFlags : uint
    {
        ManagedObjects = 1,
        NativeObjects = 2,
        NativeAllocations = 4,
        NativeAllocationSites = 8,
        NativeStackTraces = 16,
    }

    public static class MemoryProfiler
    {
        // No snapshot can be taken here; the callback hears that it failed.
        public static void TakeSnapshot(string path, Action<string, bool> finishCallback, CaptureFlags captureFlags)
        {
            finishCallback?.Invoke(path, false);
        }
    }
}
