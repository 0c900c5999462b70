// Stand-in for the Unity engine (UnityEngine): audio sources and clips that keep their state; no audio device, only
// what the game calls.
namespace UnityEngine
{
    public enum AudioType { MPEG = 13, OGGVORBIS = 14, WAV = 20 }
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }

    public sealed class AudioClip : Object
    {
        public float length { get; internal set; }
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        public bool LoadAudioData() => true;
    }

    /// <summary>Plays nothing; a clip counts as playing for its length (from <see cref="time"/>) or while looping.</summary>
    public sealed class AudioSource : Behaviour
    {
        float _startedAt;
        bool _playing;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float panStereo { get; set; }
        public float spatialBlend { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float time { get; set; }

        public bool isPlaying => _playing && clip != null
            && (loop || time + (Time.unscaledTime - _startedAt) * pitch < clip.length);

        public void Play()
        {
            _playing = true;
            _startedAt = Time.unscaledTime;
        }

        public void Stop()
        {
            _playing = false;
            time = 0f;
        }
    }
}
