// Stand-in for the game's sound system (Sonigon's SoundEvent/SoundManager and the game's SoundImplementation),
// so the plug-ins run without the game. Nothing is heard: what is played is recorded.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace Sonigon
{
    /// <summary>A named game sound.</summary>
    public class SoundEvent
    {
        public string name;
        public SoundEvent() { name = "SoundEvent"; }
        public SoundEvent(string name) { this.name = name; }
        public override string ToString() => name;
    }

    /// <summary>Plays sound events; records each play (stand-in: Played).</summary>
    public class SoundManager
    {
        static SoundManager _instance;
        public static SoundManager Instance => _instance ?? (_instance = new SoundManager());
        /// <summary>Stand-in: every event played, with where it was played.</summary>
        public readonly List<(SoundEvent ev, Vector3 at)> Played = new List<(SoundEvent, Vector3)>();

        public void Play(SoundEvent soundEvent, Transform owner)
        {
            if (soundEvent == null) return;
            Played.Add((soundEvent, owner != null ? owner.position : Vector3.zero));
        }

        public void PlayAtPosition(SoundEvent soundEvent, Transform owner, Vector3 position)
        {
            if (soundEvent != null) Played.Add((soundEvent, position));
        }

        /// <summary>Stand-in: a fresh manager for a fresh world.</summary>
        public static void Reset() { _instance = new SoundManager(); }
    }
}

namespace SoundImplementation
{
    using Sonigon;

    /// <summary>Holds the game's audio mixer, with its SFX group.</summary>
    public class SoundVolumeManager
    {
        static SoundVolumeManager _instance;
        public static SoundVolumeManager Instance => _instance ?? (_instance = new SoundVolumeManager());
        public AudioMixer audioMixer = new AudioMixer("Master", "SFX", "Music");
        public static void Reset() { _instance = new SoundVolumeManager(); }
    }

    /// <summary>A gun's shot and impact sounds.</summary>
    public class SoundGun
    {
        public SoundEvent soundShot = new SoundEvent("GunShot");
        public SoundEvent soundImpact = new SoundEvent("GunImpact");
        public Transform owner;

        public void PlayShot(int numberOfBullets = 1) => SoundManager.Instance.Play(soundShot, owner);

        public void PlayImpact(HitInfo hit, object rayHitBulletSound)
        {
            if (hit != null) SoundManager.Instance.PlayAtPosition(soundImpact, hit.transform, hit.point);
        }
    }

    /// <summary>Plays its sounds when its object starts and ends.</summary>
    public class SoundUnityEventPlayer : MonoBehaviour
    {
        public SoundEvent soundStart;
        public SoundEvent soundEnd;
        void Start() { if (soundStart != null) SoundManager.Instance.Play(soundStart, transform); }
        void OnDestroy() { if (soundEnd != null) SoundManager.Instance.Play(soundEnd, transform); }
    }
}
