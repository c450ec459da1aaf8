// Stand-in for the engine's audio (UnityEngine, UnityEngine.Audio): sources and clips keep
// what is set on them; playing advances with the frame clock and makes no sound.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioClipLoadType { DecompressOnLoad, CompressedInMemory, Streaming }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }
    public enum AudioVelocityUpdateMode { Auto, Fixed, Dynamic }

    public sealed class AudioClip : Object
    {
        private float[] m_Data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioClipLoadType loadType { get; set; }
        public AudioDataLoadState loadState { get; internal set; } = AudioDataLoadState.Loaded;
        public bool preloadAudioData { get; set; } = true;
        public bool loadInBackground { get; set; }
        public bool ambisonic => false;
        public bool LoadAudioData() { loadState = AudioDataLoadState.Loaded; return true; }
        /// <summary>
        /// Returns true but leaves loadState at Loaded, unlike Unity, which unloads the sample data
        /// and reports Unloaded.
        /// </summary>
        public bool UnloadAudioData() => true;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = Math.Max(1, channels), frequency = frequency, m_Data = new float[Math.Max(0, lengthSamples * Math.Max(1, channels))] };
        }
        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            int n = Math.Min(data.Length, m_Data.Length - start);
            if (n > 0) Array.Copy(data, 0, m_Data, start, n);
            return true;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            int n = Math.Max(0, Math.Min(data.Length, m_Data.Length - start));
            if (n > 0) Array.Copy(m_Data, start, data, 0, n);
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public bool bypassListenerEffects { get; set; }
        private AnimationCurve[] m_Curves = new AnimationCurve[4];
        private float m_StartedAt = -1f;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float spread { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float panStereo { get; set; }
        public int priority { get; set; } = 128;
        public float reverbZoneMix { get; set; } = 1f;
        public bool spatialize { get; set; }
        public bool spatializePostEffects { get; set; }
        public bool bypassEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public AudioVelocityUpdateMode velocityUpdateMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying => m_StartedAt >= 0f && (loop || clip == null || (Time.time - m_StartedAt) * Math.Abs(pitch) < clip.length);
        public float time { get => isPlaying && clip != null ? (Time.time - m_StartedAt) % Math.Max(clip.length, 1e-4f) : 0f; set => m_StartedAt = Time.time - value; }
        public int timeSamples { get => clip != null ? (int)(time * clip.frequency) : 0; set { if (clip != null) time = (float)value / clip.frequency; } }
        /// <summary>The last clip given to PlayOneShot, for anyone who wants to know what would be heard.</summary>
        public AudioClip lastOneShot { get; private set; }
        public int oneShotCount { get; private set; }
        public void Play() { m_StartedAt = Time.time; }
        /// <summary>
        /// The delay, which Unity counts in samples, is ignored, and playback starts at once.
        /// </summary>
        public void Play(ulong delay) => Play();
        public void PlayDelayed(float delay) { m_StartedAt = Time.time + delay; }
        /// <summary>
        /// The DSP time is ignored and playback starts at once, unlike Unity, which starts the clip
        /// when AudioSettings.dspTime reaches it.
        /// </summary>
        public void PlayScheduled(double time) => Play();
        public void SetScheduledEndTime(double time) { }
        public void Stop() { m_StartedAt = -1f; }
        /// <summary>
        /// Pause forgets the start time, so UnPause restarts the clock and time reads 0 right
        /// after, unlike Unity, which resumes from the paused position.
        /// </summary>
        public void Pause() { m_StartedAt = -1f; }
        public void UnPause() { if (m_StartedAt < 0f) m_StartedAt = Time.time; }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale) { lastOneShot = clip; oneShotCount++; }
        /// <summary>
        /// Both overloads do nothing here, whereas Unity creates a temporary object with an
        /// AudioSource at the position and destroys it when the clip ends.
        /// </summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) { }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) { }
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => m_Curves[(int)type] = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => m_Curves[(int)type] ?? new AnimationCurve();
        /// <summary>
        /// Both methods only fill the buffer with zeros, unlike Unity, which returns the current
        /// output and its spectrum.
        /// </summary>
        public void GetOutputData(float[] samples, int channel) => Array.Clear(samples, 0, samples.Length);
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window) => Array.Clear(samples, 0, samples.Length);
        public bool SetSpatializerFloat(int index, float value) => true;
    }

    public enum FFTWindow { Rectangular, Triangle, Hamming, Hanning, Blackman, BlackmanHarris }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }

    public class AudioLowPassFilter : Behaviour { public float cutoffFrequency { get; set; } = 5000f; public float lowpassResonanceQ { get; set; } = 1f; }
    public class AudioHighPassFilter : Behaviour { public float cutoffFrequency { get; set; } = 5000f; }
    public class AudioReverbFilter : Behaviour { public float reverbLevel { get; set; } public float dryLevel { get; set; } public float decayTime { get; set; } = 1f; public AudioReverbPreset reverbPreset { get; set; } }
    public class AudioEchoFilter : Behaviour { public float delay { get; set; } = 500f; public float decayRatio { get; set; } = 0.5f; public float wetMix { get; set; } = 1f; public float dryMix { get; set; } = 1f; }
    public class AudioDistortionFilter : Behaviour { public float distortionLevel { get; set; } = 0.5f; }
    public class AudioChorusFilter : Behaviour { public float dryMix { get; set; } = 0.5f; public float wetMix1 { get; set; } = 0.5f; public float depth { get; set; } = 0.03f; public float rate { get; set; } = 0.8f; }
    public class AudioReverbZone : Behaviour { public float minDistance { get; set; } public float maxDistance { get; set; } public AudioReverbPreset reverbPreset { get; set; } }
    public enum AudioReverbPreset { Off, Generic, PaddedCell, Room, Bathroom, Livingroom, Stoneroom, Auditorium, Concerthall, Cave, Arena, Hangar, CarpetedHallway, Hallway, StoneCorridor, Alley, Forest, City, Mountains, Quarry, Plain, ParkingLot, SewerPipe, Underwater, Drugged, Dizzy, Psychotic, User }

    public static class AudioSettings
    {
        public static int outputSampleRate => 48000;
        /// <summary>
        /// dspTime follows the stepped frame clock here, whereas Unity reads it from the audio
        /// system's own clock.
        /// </summary>
        public static double dspTime => Time.time;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        private readonly System.Collections.Generic.Dictionary<string, float> m_Values = new System.Collections.Generic.Dictionary<string, float>();
        public bool SetFloat(string name, float value) { m_Values[name] = value; return true; }
        public bool GetFloat(string name, out float value) => m_Values.TryGetValue(name, out value);
        public System.Collections.Generic.List<AudioMixerGroup> groups = new System.Collections.Generic.List<AudioMixerGroup>();
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => groups.FindAll(g => g.name.StartsWith(subPath ?? "")).ToArray();
    }

    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; set; }
    }

    public class AudioMixerSnapshot : Object { public void TransitionTo(float timeToReach) { } }
}
