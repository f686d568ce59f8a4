/*
 * Builds and plays the mod's sound effects. Custom cues come from render delegates: Get calls a
 * delegate once per key, trims and fades non-looping results with Finish, passes every result
 * through Level and caches the AudioClip, so each property below renders lazily on its first read.
 * Playback uses lazily created, scene-persistent AudioSources, one shared and four rotating
 * pitched ones, all built by MakeSource and routed to the SFX mixer group that SfxGroup looks up
 * once. The other helpers try the game's own sounds through Sonigon's SoundManager or the gun's
 * SoundGun; PlayCard and GameHit fall back to a custom cue when that fails, and GameHit also
 * throttles hit sounds per victim.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Sonigon;
using SoundImplementation;
using UnityEngine;
using UnityEngine.Audio;
using JaldaVia.Extras;

namespace JaldaVia.Runtime
{
    // Custom sounds, rendered from generated samples and cached by name, plus
    // helpers that play the game's own sound events. Custom cues route through
    // the "SFX" mixer group.
    internal static class Sfx
    {
        /// <summary>
        /// Cache of rendered clips keyed by the string passed to Get, not by property name; two
        /// properties passing the same key would share one clip.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();

        // Every custom cue is levelled to this same body and bounded by this peak.
        internal const float TargetRms = 0.08f;
        internal const float Ceiling = 0.6f;
        /// <summary>
        /// Read by Level only while a clip is being rendered, so changing it affects only cues that
        /// are not cached yet; clips already in Clips keep the gain they were built with.
        /// </summary>
        internal static float Volume = 0.5f;

        /// <summary>
        /// Each property calls Get on every read, which renders only on a cache miss. The key
        /// string also decides fading: Hum uses "LaserHum", which is in Loops, so it is left
        /// unfaded, while a key missing from Loops gets Finish applied even if the sound is meant
        /// to repeat.
        /// </summary>
        internal static AudioClip Hum { get { return Get("LaserHum", SoundDesign.LaserHum); } }
        internal static AudioClip PlungeStart { get { return Get("PlungeStart", PerkSound.PlungeStart); } }
        internal static AudioClip PlungeLoop { get { return Get("PlungeLoop", PerkSound.PlungeLoop); } }
        internal static AudioClip PlungeHit { get { return Get("PlungeHit", PerkSound.PlungeHit); } }
        internal static AudioClip PlungeLand { get { return Get("PlungeLand", PerkSound.PlungeLand); } }
        internal static AudioClip PlungeClang { get { return Get("PlungeClang", PerkSound.PlungeClang); } }
        internal static AudioClip KatanaDraw { get { return Get("KatanaDraw", PerkSound.KatanaDraw); } }
        internal static AudioClip KatanaSlash { get { return Get("KatanaSlash", PerkSound.KatanaSlash); } }
        internal static AudioClip KatanaParry { get { return Get("KatanaParry", PerkSound.KatanaParry); } }
        internal static AudioClip KatanaSheathe { get { return Get("KatanaSheathe", PerkSound.KatanaSheathe); } }
        internal static AudioClip PowderHiss { get { return Get("PowderHiss", PerkSound.PowderHiss); } }
        internal static AudioClip WaveHorn { get { return Get("WaveHorn", ModeSound.WaveHorn); } }
        internal static AudioClip WaveClear { get { return Get("WaveClear", ModeSound.WaveClear); } }
        internal static AudioClip Portal { get { return Get("Portal", ModeSound.Portal); } }
        internal static AudioClip BossRoar { get { return Get("BossRoar", ModeSound.BossRoar); } }
        internal static AudioClip BossDown { get { return Get("BossDown", ModeSound.BossDown); } }
        internal static AudioClip Enrage { get { return Get("Enrage", ModeSound.Enrage); } }
        internal static AudioClip GameOverSting { get { return Get("GameOverSting", ModeSound.GameOver); } }
        internal static AudioClip VictorySting { get { return Get("VictorySting", ModeSound.Victory); } }
        internal static AudioClip ModeWhoosh { get { return Get("ModeWhoosh", ModeSound.Whoosh); } }
        internal static AudioClip ModeExpand { get { return Get("ModeExpand", ModeSound.Expand); } }
        internal static AudioClip PaintSplat { get { return Get("PaintSplat", PerkSound.PaintSplat); } }
        internal static AudioClip PaintWash { get { return Get("PaintWash", PerkSound.PaintWash); } }
        internal static AudioClip PaintPop { get { return Get("PaintPop", PerkSound.PaintPop); } }
        internal static AudioClip PowderPop { get { return Get("PowderPop", PerkSound.PowderPop); } }
        internal static AudioClip LastWordShot { get { return Get("LastWordShot", PerkSound.LastWordShot); } }
        internal static AudioClip LastWordTick { get { return Get("LastWordTick", PerkSound.LastWordTick); } }
        internal static AudioClip TunnelWhoosh { get { return Get("TunnelWhoosh", PerkSound.TunnelWhoosh); } }
        internal static AudioClip ChainLoop { get { return Get("ChainLoop", PerkSound.ChainLoop); } }
        internal static AudioClip BallHit { get { return Get("BallHit", PerkSound.BallHit); } }
        internal static AudioClip BallSwish { get { return Get("BallSwish", PerkSound.BallSwish); } }
        internal static AudioClip HandshakeSound { get { return Get("HandshakeSound", PerkSound.HandshakeSound); } }
        internal static AudioClip GlideLoop { get { return Get("GlideLoop", PerkSound.GlideLoop); } }
        internal static AudioClip SkateLoop { get { return Get("SkateLoop", PerkSound.SkateLoop); } }
        internal static AudioClip CeilingStick { get { return Get("CeilingStick", PerkSound.CeilingStick); } }
        internal static AudioClip PassengerLaunch { get { return Get("PassengerLaunch", PerkSound.PassengerLaunch); } }
        internal static AudioClip StiltsCreak { get { return Get("StiltsCreak", PerkSound.StiltsCreak); } }
        internal static AudioClip CatapultCreak { get { return Get("CatapultCreak", PerkSound.CatapultCreak); } }
        internal static AudioClip CatapultTwang { get { return Get("CatapultTwang", PerkSound.CatapultTwang); } }
        internal static AudioClip KickClack { get { return Get("KickClack", PerkSound.KickClack); } }
        internal static AudioClip RideMount { get { return Get("RideMount", PerkSound.RideMount); } }
        internal static AudioClip RideLoop { get { return Get("RideLoop", PerkSound.RideLoop); } }
        internal static AudioClip Bump { get { return Get("Bump", PerkSound.Bump); } }
        internal static AudioClip HammerWind { get { return Get("HammerWind", PerkSound.HammerWind); } }
        internal static AudioClip HammerSwing { get { return Get("HammerSwing", PerkSound.HammerSwing); } }
        internal static AudioClip HammerHit { get { return Get("HammerHit", PerkSound.HammerHit); } }
        internal static AudioClip HammerQuake { get { return Get("HammerQuake", PerkSound.HammerQuake); } }
        internal static AudioClip SlickEnter { get { return Get("SlickEnter", PerkSound.SlickEnter); } }
        internal static AudioClip Heartbeat { get { return Get("Heartbeat", PerkSound.Heartbeat); } }
        internal static AudioClip BeatHit { get { return Get("BeatHit", PerkSound.BeatHit); } }
        internal static AudioClip BeatMiss { get { return Get("BeatMiss", PerkSound.BeatMiss); } }
        internal static AudioClip Possess { get { return Get("Possess", PerkSound.Possess); } }
        internal static AudioClip GhostHum { get { return Get("GhostHum", PerkSound.GhostHum); } }
        internal static AudioClip GhostRelease { get { return Get("GhostRelease", PerkSound.GhostRelease); } }
        internal static AudioClip GhostSlam { get { return Get("GhostSlam", PerkSound.GhostSlam); } }
        internal static AudioClip CrownThud { get { return Get("CrownThud", PerkSound.CrownThud); } }
        internal static AudioClip CrownShift { get { return Get("CrownShift", PerkSound.CrownShift); } }
        internal static AudioClip ShellBreak { get { return Get("ShellBreak", PerkSound.ShellBreak); } }
        internal static AudioClip SwitchArm { get { return Get("SwitchArm", PerkSound.SwitchArm); } }
        internal static AudioClip SwitchPulse { get { return Get("SwitchPulse", PerkSound.SwitchPulse); } }
        internal static AudioClip QuillStick { get { return Get("QuillStick", PerkSound.QuillStick); } }
        internal static AudioClip QuillVolley { get { return Get("QuillVolley", PerkSound.QuillVolley); } }
        internal static AudioClip SlabRise { get { return Get("SlabRise", PerkSound.SlabRise); } }
        internal static AudioClip BridgeMark { get { return Get("BridgeMark", PerkSound.BridgeMark); } }
        internal static AudioClip BridgeBuild { get { return Get("BridgeBuild", PerkSound.BridgeBuild); } }
        internal static AudioClip ExitMark { get { return Get("ExitMark", PerkSound.ExitMark); } }
        internal static AudioClip ExitWarp { get { return Get("ExitWarp", PerkSound.ExitWarp); } }
        internal static AudioClip CounterStore { get { return Get("CounterStore", PerkSound.CounterStore); } }
        internal static AudioClip CounterRelease { get { return Get("CounterRelease", PerkSound.CounterRelease); } }
        internal static AudioClip Pickpocket { get { return Get("Pickpocket", PerkSound.Pickpocket); } }
        internal static AudioClip DudPop { get { return Get("DudPop", PerkSound.DudPop); } }
        internal static AudioClip DudPlant { get { return Get("DudPlant", PerkSound.DudPlant); } }
        internal static AudioClip UnzipRip { get { return Get("UnzipRip", PerkSound.UnzipRip); } }
        internal static AudioClip UnzipReform { get { return Get("UnzipReform", PerkSound.UnzipReform); } }
        internal static AudioClip SlideLoop { get { return Get("SlideLoop", PerkSound.SlideLoop); } }
        internal static AudioClip MagEject { get { return Get("MagEject", PerkSound.MagEject); } }
        internal static AudioClip MagCatch { get { return Get("MagCatch", PerkSound.MagCatch); } }
        internal static AudioClip FuseLoop { get { return Get("FuseLoop", PerkSound.FuseLoop); } }
        internal static AudioClip PotatoStick { get { return Get("PotatoStick", PerkSound.PotatoStick); } }
        internal static AudioClip PotatoPass { get { return Get("PotatoPass", PerkSound.PotatoPass); } }
        internal static AudioClip HoleHum { get { return Get("HoleHum", PerkSound.HoleHum); } }
        internal static AudioClip HoleSwallow { get { return Get("HoleSwallow", PerkSound.HoleSwallow); } }
        internal static AudioClip HoleCollapse { get { return Get("HoleCollapse", PerkSound.HoleCollapse); } }
        /// <summary>
        /// Several keys differ from their property names (Start is "LaserStart", Ready is
        /// "LaserReady"); Loops and the cache see only the key.
        /// </summary>
        internal static AudioClip Start { get { return Get("LaserStart", SoundDesign.LaserStart); } }
        internal static AudioClip Stop { get { return Get("LaserStop", SoundDesign.LaserStop); } }
        internal static AudioClip Ready { get { return Get("LaserReady", SoundDesign.Reloaded); } }
        internal static AudioClip SawLoop { get { return Get("SawLoop", SoundDesign.SawLoop); } }
        internal static AudioClip Shatter { get { return Get("SawShatter", SoundDesign.MetalShatter); } }
        internal static AudioClip Beep { get { return Get("MineBeep", SoundDesign.MineBeep); } }
        internal static AudioClip Boom { get { return Get("Boom", SoundDesign.Boom); } }
        internal static AudioClip Hit { get { return Get("Hit", SoundDesign.Hit); } }
        internal static AudioClip HarpoonLaunch { get { return Get("HarpoonLaunch", SoundDesign.HarpoonLaunch); } }
        internal static AudioClip HarpoonThunk { get { return Get("HarpoonThunk", SoundDesign.HarpoonThunk); } }
        internal static AudioClip Reel { get { return Get("HarpoonReel", SoundDesign.Reel); } }
        internal static AudioClip WellPull { get { return Get("WellPull", SoundDesign.WellPull); } }
        internal static AudioClip WellPop { get { return Get("WellPop", SoundDesign.WellPop); } }
        internal static AudioClip ShockBoom { get { return Get("ShockBoom", SoundDesign.ShockBoom); } }
        internal static AudioClip SplitPop { get { return Get("SplitPop", SoundDesign.SplitCrack); } }
        internal static AudioClip MinePlant { get { return Get("MinePlant", SoundDesign.MinePlant); } }
        internal static AudioClip ChargeClack { get { return Get("ChargeClack", SoundDesign.ChargeClamp); } }
        internal static AudioClip ChargeArm { get { return Get("ChargeArm", SoundDesign.ChargeArm); } }
        internal static AudioClip RemoteTick { get { return Get("RemoteTick", SoundDesign.RelayTick); } }
        internal static AudioClip RadioClick { get { return Get("RadioClick", SoundDesign.RadioSquelch); } }
        internal static AudioClip RailCharge { get { return Get("RailCharge", SoundDesign.RailCharge); } }
        internal static AudioClip RailFire { get { return Get("RailFire", SoundDesign.RailFire); } }
        internal static AudioClip BoxLaunch { get { return Get("BoxLaunch", SoundDesign.CrateLaunch); } }
        internal static AudioClip BoxLand { get { return Get("BoxLand", SoundDesign.CrateLand); } }
        internal static AudioClip BoxCrumble { get { return Get("BoxCrumble", SoundDesign.CrateBreak); } }
        internal static AudioClip ZapSound { get { return Get("Zap", SoundDesign.Zap); } }
        internal static AudioClip NodeHum { get { return Get("NodeHum", SoundDesign.NodeCrackle); } }
        internal static AudioClip MiniPop { get { return Get("MiniPop", SoundDesign.MiniArrive); } }
        internal static AudioClip MiniShot { get { return Get("MiniShot", SoundDesign.MiniShot); } }
        internal static AudioClip ChargeLoop { get { return Get("ChargeLoop", SoundDesign.ChargeLoop); } }
        internal static AudioClip ChargeFull { get { return Get("ChargeFull", SoundDesign.ChargeFull); } }
        /// <summary>
        /// ChargeTick renders SoundDesign.AmmoFeed, and its key "ChargeTick" is not in Loops, so
        /// unlike ChargeLoop and ChargeFull it is faded out.
        /// </summary>
        internal static AudioClip ChargeTick { get { return Get("ChargeTick", SoundDesign.AmmoFeed); } }

        // The SFX mixer group, looked up once through SoundVolumeManager's mixer
        // (FindMatchingGroups("SFX")). Without it the sources use the default output.
        private static AudioMixerGroup _sfx;
        /// <summary>
        /// Set before the lookup is attempted, so a lookup that fails or finds nothing is never
        /// retried and _sfx stays null for the session.
        /// </summary>
        private static bool _sfxResolved;

        /// <summary>
        /// Single source for Play; created on first use and kept across scene loads. Its pitch is
        /// never changed, so it stays at its default.
        /// </summary>
        private static AudioSource _shared;
        /// <summary>
        /// Four pitched sources used in rotation; a slot is reused every fourth PlayPitched call.
        /// </summary>
        private static readonly AudioSource[] _pitchedPool = new AudioSource[4];
        /// <summary>
        /// Index of the slot the next PlayPitched call will use; wraps modulo the pool length, 0 to
        /// 3.
        /// </summary>
        private static int _pitchedNext;
        /// <summary>
        /// Time.time of the last accepted hit sound per victim playerID; rejected hits do not
        /// update it.
        /// </summary>
        private static readonly Dictionary<int, float> LastHit = new Dictionary<int, float>();

        // Cues whose source loops and is stopped explicitly afterwards: cutting them
        // at their own end would chop the loop mid-phrase. Everything else is
        // finished with a fade so no sample ever clicks on a cut.
        private static readonly HashSet<string> Loops = new HashSet<string>
        {
            "LaserHum", "SawLoop", "HarpoonReel", "NodeHum", "ChargeLoop", "ChargeFull",
            "SlideLoop", "FuseLoop", "HoleHum", "GhostHum", "RideLoop", "ChainLoop",
            "GlideLoop", "SkateLoop", "PlungeLoop",
        };

        /// <summary>
        /// Creates a child object carrying a 2D AudioSource that does not play on awake, at volume
        /// 0.5, routed to the SFX group when one was found. The first call triggers the one-time
        /// mixer lookup in SfxGroup.
        /// </summary>
        internal static AudioSource MakeSource(Transform parent, string name)
        {
            GameObject go = new GameObject(name);
            // worldPositionStays is false, so the child keeps a zero local offset and sits on its
            // parent.
            go.transform.SetParent(parent, false);
            AudioSource s = go.AddComponent<AudioSource>();
            s.playOnAwake = false;
            // 2D. A card sound must not thin out with distance across a map.
            s.spatialBlend = 0f;
            s.volume = 0.5f;
            AudioMixerGroup g = SfxGroup();
            // With no group the output field is left untouched and the source plays through the
            // default output.
            if (g != null) s.outputAudioMixerGroup = g;
            return s;
        }

        // A one-shot on one of a few rotating sources, each with its own pitch.
        internal static void PlayPitched(AudioClip clip, float volume, float pitch)
        {
            // Any exception is logged through Plugin.Warn and swallowed, so a failed cue never
            // interrupts the caller.
            try
            {
                volume = Quiet.Volume(clip, volume);
                int slot = _pitchedNext;
                // The slot is advanced before the source is used, so even a call that throws below
                // still moves the rotation on.
                _pitchedNext = (_pitchedNext + 1) % _pitchedPool.Length;
                if (_pitchedPool[slot] == null)
                {
                    GameObject go = new GameObject("CGC_AudioPitched" + slot);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    _pitchedPool[slot] = MakeSource(go.transform, "pitched");
                }
                // A source's pitch applies to everything it is playing, so a clip still sounding
                // on this slot changes pitch too; rotating over four sources keeps up to four
                // recent cues at their own pitches.
                _pitchedPool[slot].pitch = pitch;
                _pitchedPool[slot].PlayOneShot(clip, volume);
            }
            catch (Exception ex)
            { Plugin.Warn("Audio: " + ex.Message); }
        }

        internal static void Play(AudioClip clip, float volume)
        {
            // Same error handling as PlayPitched: the exception message is logged and playback is
            // skipped.
            try
            {
                volume = JaldaVia.Extras.Quiet.Volume(clip, volume);
                if (_shared == null)
                {
                    GameObject go = new GameObject("CGC_Audio");
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    _shared = MakeSource(go.transform, "shared");
                }
                // PlayOneShot layers onto whatever the shared source is already playing instead of
                // cutting it off.
                _shared.PlayOneShot(clip, volume);
            }
            catch (Exception ex)
            { Plugin.Warn("Audio: " + ex.Message); }
        }

        // A game sound event through Sonigon's SoundManager, played from a
        // short-lived object at the given point.
        internal static bool PlayGame(SoundEvent ev, Vector2 at)
        {
            // A null event reports false so callers such as PlayCard can play their fallback
            // instead.
            if (ev == null) return false;
            try
            {
                // A separate object at the given point gives the game sound a position to play
                // from; it carries an AutoDestroy set to 5 seconds.
                GameObject go = new GameObject("CGC_GameSound");
                go.transform.position = at;
                go.AddComponent<AutoDestroy>().Seconds = 5f;
                SoundManager.Instance.Play(ev, go.transform);
                // True means only that SoundManager.Play returned without throwing, not that
                // anything was heard.
                return true;
            }
            catch { return false; }
        }

        // The given vanilla cards' game sound, else the fallback cue.
        internal static void PlayCard(string[] vanillaCards, AudioClip fallback,
            float volume, Vector2 at)
        {
            // The fallback plays only when PlayGame returns false: FromCards gave no event, or
            // playing it threw.
            if (!PlayGame(GameSounds.FromCards(vanillaCards), at))
                Play(fallback, volume);
        }

        // The player's own gun fire, through the game's SoundGun.
        internal static bool GunShot(Player p)
        {
            // Any exception, including one from GunShotInner itself, turns into a false result.
            try { return GunShotInner(p); }
            catch { return false; }
        }

        /// <summary>
        /// NoInlining keeps GunShotInner a separate call, so an exception raised while it is
        /// JIT-compiled or run lands in GunShot's catch.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool GunShotInner(Player p)
        {
            Gun g = Util.GunOf(p);
            // Reports false when the player has no gun or the gun has no SoundGun, so the caller
            // can choose another sound.
            if (g == null || g.soundGun == null) return false;
            // The argument is passed to the game's SoundGun unchanged.
            g.soundGun.PlayShot(1);
            return true;
        }

        // The game's character spawn sound at a point.
        internal static bool SpawnSound(Vector2 at)
        {
            try
            {
                // Only the first entry of soundCharacterSpawn is ever played; a missing manager or
                // an empty array returns false.
                PlayerManager m = PlayerManager.instance;
                if (m == null || m.soundCharacterSpawn == null
                    || m.soundCharacterSpawn.Length == 0) return false;
                return PlayGame(m.soundCharacterSpawn[0], at);
            }
            catch { return false; }
        }

        // The game's explosion sound with the custom boom on top.
        internal static void Explosion(Vector2 at)
        {
            // The game's result is ignored: the custom boom below plays whether or not the game
            // sound did, so both can sound together.
            PlayGame(GameSounds.Explosion(), at);
            Sfx.Play(Sfx.Boom, 0.85f);
        }

        // At most one hit sound per victim every 0.15 s.
        internal static void GameHit(Player attacker, Player victim, Vector2 point)
        {
            // Throttling is keyed by the victim, so a null victim gets no sound at all, not even
            // the fallback.
            if (victim == null) return;
            float last;
            // Example: hits on one victim at 1.00, 1.10 and 1.20 s. At 1.10 the gap is 0.10 <
            // 0.15, so it is dropped and the stored time stays 1.00; at 1.20 the gap is 0.20, so
            // it plays and 1.20 is stored.
            if (LastHit.TryGetValue(victim.playerID, out last)
                && Time.time - last < 0.15f) return;
            // Recorded before the sound is tried, so a hit that ends on the fallback cue also
            // counts toward the 0.15 s window.
            LastHit[victim.playerID] = Time.time;
            // The attacker's own gun plays the impact, so the hit sounds like that gun.
            try
            {
                Gun gun = Util.GunOf(attacker);
                if (gun != null && gun.soundGun != null)
                {
                    HitInfo info = new HitInfo();
                    info.point = point;
                    // The normal points from the victim's centre to the hit point; when the two
                    // lie within 0.01 units (squared distance 0.0001) the direction is undefined,
                    // so up is used instead.
                    info.normal = (point - (Vector2)victim.transform.position).sqrMagnitude > 0.0001f
                        ? (point - (Vector2)victim.transform.position).normalized : Vector2.up;
                    info.transform = victim.transform;
                    info.collider = victim.GetComponentInChildren<Collider2D>();
                    gun.soundGun.PlayImpact(info, null);
                    // Returning here skips the fallback; an exception anywhere in the try falls
                    // through to it instead.
                    return;
                }
            }
            catch { }
            // No usable gun sound: one short fallback cue.
            Sfx.Play(Sfx.Hit, 0.7f);
        }

        private static AudioMixerGroup SfxGroup()
        {
            // Cached after the first call, whether or not a group was found.
            if (_sfxResolved) return _sfx;
            _sfxResolved = true;
            try
            {
                SoundVolumeManager m = SoundVolumeManager.Instance;
                if (m != null && m.audioMixer != null)
                {
                    AudioMixerGroup[] groups = m.audioMixer.FindMatchingGroups("SFX");
                    // When several groups match "SFX", the first one returned is used.
                    if (groups != null && groups.Length > 0) _sfx = groups[0];
                }
            }
            catch (Exception ex)
            { Plugin.Warn("SFX mixer not found, custom sounds use default output: " + ex.Message); }
            return _sfx;
        }

        // Renders a cue once and caches it. One-shots get the fade-out finish, loops
        // are left whole; every cue is then levelled.
        internal static AudioClip Get(string name, Func<float[]> render)
        {
            AudioClip cached;
            // Unity's overloaded null check also treats a destroyed clip as missing, so a clip
            // destroyed elsewhere is rendered again under the same key.
            if (Clips.TryGetValue(name, out cached) && cached != null) return cached;
            float[] data = render();
            // Loop keys skip Finish so their length and seam stay exactly as rendered; Level still
            // scales them.
            if (!Loops.Contains(name)) data = Finish(data);
            Level(data);
            // A mono, non-streamed clip whose sample count is the array length, so trimming in
            // Finish sets the clip's duration; Dsp.Rate is the sample rate.
            cached = AudioClip.Create("CGC_" + name, data.Length, 1, Dsp.Rate, false);
            cached.SetData(data, 0);
            Clips[name] = cached;
            return cached;
        }

        // Trailing near-silence (below 0.2% of the peak) is cut, a 30 ms fade-out
        // takes the end to zero, and the first sample is zeroed.
        internal static float[] Finish(float[] d)
        {
            // The peak sets the silence floor relative to the clip itself, so a quiet cue is
            // trimmed as finely as a loud one.
            float peak = 0f;
            foreach (float v in d) peak = Math.Max(peak, Math.Abs(v));
            int end = d.Length;
            float floor = peak * 0.002f;
            while (end > 1 && Math.Abs(d[end - 1]) < floor) end--;
            // A fixed count of samples, not derived from Dsp.Rate, so its length in time depends
            // on the rate clips are built at.
            int fade = 1322;   // 30 ms
            // The fade runs over the quiet tail after the cut point. Example: 10000 samples, last
            // 3000 below the floor, so end = 7000 and the output has min(10000, 8322) = 8322
            // samples; when fewer than 1322 samples follow end, the whole input is kept and the
            // fade reaches into louder sound.
            float[] o = new float[Math.Min(d.Length, end + fade)];
            Array.Copy(d, o, o.Length);
            for (int i = 0; i < fade && i < o.Length; i++)
                o[o.Length - 1 - i] *= i / (float)fade;
            // Zeroing the first sample makes the clip start from silence; an empty array is
            // returned as is.
            if (o.Length > 0) o[0] *= 0f;
            return o;
        }

        // Scales a clip to the RMS target, limited so its peak stays at Ceiling,
        // times the master Volume; samples are clamped to [-1, 1]. Silent clips
        // are left as they are.
        internal static void Level(float[] data)
        {
            // Sum of squares is accumulated in double so long clips lose no precision before the
            // square root.
            double sum = 0;
            float peak = 0f;
            for (int i = 0; i < data.Length; i++)
            {
                sum += data[i] * data[i];
                float a = Mathf.Abs(data[i]);
                if (a > peak) peak = a;
            }
            // Max(1, Length) avoids dividing by zero on an empty array, which then has rms 0 and
            // returns unchanged.
            float rms = (float)Math.Sqrt(sum / Math.Max(1, data.Length));
            if (rms < 1e-6f || peak < 1e-6f) return;
            // Whichever bound is stricter wins. Example: rms 0.2, peak 0.9 gives 0.08/0.2 = 0.4
            // and 0.6/0.9 ≈ 0.67, so 0.4; times Volume 0.5 gives 0.2, leaving rms 0.04 and peak
            // 0.18. Volume is clamped to 0..1, so it can only lower the level.
            float g = Mathf.Min(TargetRms / rms, Ceiling / peak) * Mathf.Clamp01(Volume);
            // Scaling happens in place; the clamp matters only if the gain would push a sample
            // past full scale.
            for (int i = 0; i < data.Length; i++) data[i] = Mathf.Clamp(data[i] * g, -1f, 1f);
        }
    }
}
