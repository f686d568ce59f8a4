// Stand-in for UnityEngine's audio (AudioClip, AudioSource, AudioMixer) as plain data, so the plug-ins run without the engine. Nothing is heard;
// AudioSource.Played records every clip a source played (stand-in-only).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Audio;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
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
        public float volume = 1f, pitch = 1f, spatialBlend;
        public bool loop, mute, playOnAwake = true;
        public AudioMixerGroup outputAudioMixerGroup;
        // Stand-in-only: every clip this source played (Play and PlayOneShot), in order.
        [NonSerialized] public List<AudioClip> Played = new List<AudioClip>();
        [NonSerialized] bool playing;
        [NonSerialized] float startedAt;
        [NonSerialized] readonly List<(AudioClip clip, float end)> shots = new List<(AudioClip, float)>();
        static float Now => Time.unscaledTime;
        float Rate => Math.Max(Math.Abs(pitch), 0.0001f);
        bool MainPlaying
        {
            get
            {
                if (!playing || clip == null) return false;
                if (!loop && (Now - startedAt) * Rate >= clip.length) { playing = false; return false; }
                return true;
            }
        }
        public bool isPlaying { get { shots.RemoveAll(s => Now >= s.end); return MainPlaying || shots.Count > 0; } }
        public float time
        {
            get
            {
                if (!MainPlaying) return 0f;
                float t = (Now - startedAt) * Rate;
                return loop && clip.length > 0f ? t % clip.length : Math.Min(t, clip.length);
            }
            set { startedAt = Now - Math.Max(0f, value) / Rate; }
        }
        bool CanPlay()
        {
            if (isActiveAndEnabled) return true;
            Debug.LogWarning("Can not play a disabled audio source");
            return false;
        }
        public void Play()
        {
            if (!CanPlay()) return;
            playing = clip != null; startedAt = Now;
            if (clip != null) Played.Add(clip);
        }
        public void PlayOneShot(AudioClip c) => PlayOneShot(c, 1f);
        /// <summary>
        /// The volumeScale argument is ignored in this stub; in Unity it scales the volume of that
        /// one shot.
        /// </summary>
        public void PlayOneShot(AudioClip c, float volumeScale)
        {
            if (c == null || !CanPlay()) return;
            Played.Add(c); shots.Add((c, Now + c.length / Rate));
        }
        public void Stop() { playing = false; shots.Clear(); }
        internal override void EngineEnable() { if (playOnAwake && clip != null && !playing) Play(); }
        internal override void EngineDisable() => Stop();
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
        // Stand-in-only constructor: a mixer with a "Master" group and the named groups under it.
        public AudioMixer(string name, params string[] groupNames)
        {
            this.name = name;
            foreach (var n in new[] { "Master" }.Concat(groupNames ?? new string[0])) groups.Add(new AudioMixerGroup(n) { audioMixer = this });
        }
        public AudioMixerGroup[] FindMatchingGroups(string subPath) =>
            groups.Where(g => string.IsNullOrEmpty(subPath) || g.name.IndexOf(subPath, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
    }
}
