// Stand-in for the Unity engine (UnityEngine.Profiling, Unity.Profiling): no profiler, the switches keep their state
// and the recorders never hold a value; only what the game calls.
namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static bool enabled { get; set; }
        public static bool enableBinaryLog { get; set; }
        public static string logFile { get; set; } = "";
    }
}

namespace Unity.Profiling
{
    public enum ProfilerRecorderOptions { Default = 24 }

    public readonly struct ProfilerCategory
    {
        public static ProfilerCategory Render => default;
    }

    public struct ProfilerRecorder : System.IDisposable
    {
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1,
            ProfilerRecorderOptions options = ProfilerRecorderOptions.Default) => default;

        public bool Valid => false;
        public long LastValue => 0;
        public void Dispose() { }
    }
}
