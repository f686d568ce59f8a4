// Stand-in for UnityEngine's audio (AudioClip, AudioSource, AudioMixer) as plain data, so the plug-ins run without the engine. Nothing is heard;
// AudioSource.Played records every clip a source played (stand-in-only).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

    public sealed class AudioClip : Object
    {
        float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public bool loadInBackground => false;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        public bool LoadAudioData() => true;
        public bool UnloadAudioData() => true;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels <= 0 || frequency <= 0 || lengthSamples <= 0) throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }
        // offsetSamples counts sample frames (one value per channel each), as in Unity.
        public bool SetData(float[] values, int offsetSamples)
        {
            if (values == null) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < values.Length && data.Length > 0; i++) data[(start + i) % data.Length] = values[i];
            return true;
        }
        public bool GetData(float[] values, int offsetSamples)
        {
            if (values == null || data.Length == 0) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < values.Length; i++) values[i] = data[(start + i) % data.Length];
            return true;
        }
        internal override void AfterClone() { data = (float[])data.Clone(); }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, panStereo, reverbZoneMix = 1f, dopplerLevel = 1f, spread, minDistance = 1f, maxDistance = 500f;
        public bool loop, mute, playOnAwake = true, bypassEffects, bypassListenerEffects, bypassReverbZones, ignoreListenerPause, ignoreListenerVolume;
        public int priority = 128;
        public AudioRolloffMode rolloffMode;
        public AudioMixerGroup outputAudioMixerGroup;
        // Stand-in-only: every clip this source played (Play and PlayOneShot), in order.
        [NonSerialized] public List<AudioClip> Played = new List<AudioClip>();
        [NonSerialized] bool playing, paused;
        [NonSerialized] float startedAt, pausedAt;
        [NonSerialized] readonly List<(AudioClip clip, float end)> shots = new List<(AudioClip, float)>();
        static float Now => Time.unscaledTime;
        float Rate => Math.Max(Math.Abs(pitch), 0.0001f);
        bool MainPlaying
        {
            get
            {
                if (!playing || clip == null) return false;
                if (!loop && !paused && (Now - startedAt) * Rate >= clip.length) { playing = false; return false; }
                return true;
            }
        }
        public bool isPlaying { get { shots.RemoveAll(s => Now >= s.end); return !paused && (MainPlaying || shots.Count > 0); } }
        public float time
        {
            get
            {
                if (!MainPlaying) return 0f;
                float t = ((paused ? pausedAt : Now) - startedAt) * Rate;
                return loop && clip.length > 0f ? t % clip.length : Math.Min(t, clip.length);
            }
            set { startedAt = (paused ? pausedAt : Now) - Math.Max(0f, value) / Rate; }
        }
        public int timeSamples { get => clip == null ? 0 : (int)(time * clip.frequency); set { if (clip != null) time = (float)value / clip.frequency; } }
        bool CanPlay()
        {
            if (isActiveAndEnabled) return true;
            Debug.LogWarning("Can not play a disabled audio source");
            return false;
        }
        public void Play()
        {
            if (!CanPlay()) return;
            paused = false; playing = clip != null; startedAt = Now;
            if (clip != null) Played.Add(clip);
        }
        public void Play(ulong delay) => Play();
        public void PlayDelayed(float delay) { Play(); startedAt += delay; }
        public void PlayScheduled(double time) => Play();
        public void PlayOneShot(AudioClip c) => PlayOneShot(c, 1f);
        public void PlayOneShot(AudioClip c, float volumeScale)
        {
            if (c == null || !CanPlay()) return;
            Played.Add(c); shots.Add((c, Now + c.length / Rate));
        }
        public void Stop() { playing = false; paused = false; shots.Clear(); }
        public void Pause() { if (playing && !paused) { paused = true; pausedAt = Now; } }
        public void UnPause() { if (paused) { paused = false; startedAt += Now - pausedAt; } }
        public static void PlayClipAtPoint(AudioClip c, Vector3 position, float volume = 1f)
        {
            var g = new GameObject("One shot audio"); g.transform.position = position;
            var s = g.AddComponent<AudioSource>(); s.clip = c; s.volume = volume; s.spatialBlend = 1f; s.Play();
            Destroy(g, c != null ? c.length : 0f);
        }
        internal override void EngineEnable() { if (playOnAwake && clip != null && !playing) Play(); }
        internal override void EngineDisable() => Stop();
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; internal set; }
        public AudioMixerGroup(string name) { this.name = name; }
    }

    public class AudioMixer : Object
    {
        readonly List<AudioMixerGroup> groups = new List<AudioMixerGroup>();
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        public AudioMixerGroup outputAudioMixerGroup;
        // Stand-in-only constructor: a mixer with a "Master" group and the named groups under it.
        public AudioMixer(string name, params string[] groupNames)
        {
            this.name = name;
            foreach (var n in new[] { "Master" }.Concat(groupNames ?? new string[0])) groups.Add(new AudioMixerGroup(n) { audioMixer = this });
        }
        public AudioMixerGroup[] FindMatchingGroups(string subPath) =>
            groups.Where(g => string.IsNullOrEmpty(subPath) || g.name.IndexOf(subPath, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
        public bool SetFloat(string name, float value) { floats[name] = value; return true; }
        public bool GetFloat(string name, out float value) => floats.TryGetValue(name, out value);
        public bool ClearFloat(string name) => floats.Remove(name);
    }
}
