/*
 * Checks what the mods draw and play and the pure rules behind them. Battles with given cards
 * check that parts named with a CGC_VFX_ prefix appear and go, and that music and cue sources play
 * through the right mixer groups. They also check that Let It Ride's machine changes the held
 * cards. Private types such as LetItRide.Machine, JaldaVia.Runtime.Sfx and
 * JaldaVia.Extras.SyncCore are reached by name through HarmonyLib, so a renamed member breaks
 * these tests only at run time. Rendered cues sit in a static cache in Sfx, so tests that change
 * the volume clear it before and after. SyncCore runs with no network: the Sync wrapper fills its
 * delegate fields for time, host role, actors and sending, and its barriers are stepped by hand.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Host;
using SoundImplementation;
using UnityEngine;
using Xunit;

namespace JaldaVia.Tests
{
    // What the second plug-in does (Let It Ride) and what 002 draws and plays: the drawn parts, the music,
    // the sound cues; then the rules these rest on (the sound renderers, the machine, SyncCore).
    public class PresentationTests : GameTest
    {
        /// <summary>
        /// Matches on the name prefix, so "p" also catches "portal" parts and an empty prefix
        /// returns every part.
        /// </summary>
        static IEnumerable<SpriteRenderer> Parts(string prefix) =>
            UnityEngine.Object.FindObjectsOfType<SpriteRenderer>().Where(r => r.gameObject.name.StartsWith("CGC_VFX_" + prefix));
        static bool Shown(string prefix) => Parts(prefix).Any(r => r.enabled);
        /// <summary>
        /// Mirror shards are told apart from other "p" parts by "/shard" in the name.
        /// </summary>
        static bool MirrorShown => Parts("p").Any(r => r.enabled && r.gameObject.name.Contains("/shard"));
        /// <summary>
        /// Returns null if no source has the name and throws if several do.
        /// </summary>
        static AudioSource Source(string name) => UnityEngine.Object.FindObjectsOfType<AudioSource>().SingleOrDefault(s => s.gameObject.name == name);
        /// <summary>
        /// Returns the first source whose played list holds a clip of that name.
        /// </summary>
        static AudioSource PlayedBy(string clip) => UnityEngine.Object.FindObjectsOfType<AudioSource>().FirstOrDefault(s => s.Played.Any(c => c.name == clip));
        /// <summary>
        /// Names are sorted so hands can be compared regardless of order.
        /// </summary>
        static string[] Cards(Player p) => p.data.currentCards.Select(c => c.cardName).OrderBy(n => n).ToArray();
        /// <summary>
        /// Presses or releases W, A, S and D together, the pull that Let It Ride listens for.
        /// </summary>
        static void Press(Player p, bool down) { foreach (string k in new[] { "W", "A", "S", "D" }) Loader.Press(p, k, down); }
        /// <summary>
        /// Holds fire for 0.3×shots−0.2 seconds, so 2 shots hold for 0.4 s and 1 shot for 0.1 s.
        /// </summary>
        static void Fire(Player p, int shots) { Hold(p, "fire"); Run(0.3f * shots - 0.2f); Release(p, "fire"); }

        static object Static(string type, string field) => Traverse.Create(AccessTools.TypeByName(type)).Field(field).GetValue();
        static T Get<T>(object o, string field) => Traverse.Create(o).Field(field).GetValue<T>();
        /// <summary>
        /// Calls a static method found by type and method name.
        /// </summary>
        static object Call(string type, string method, params object[] args) => AccessTools.Method(AccessTools.TypeByName(type), method).Invoke(null, args);
        /// <summary>
        /// The array holds every channel's samples interleaved.
        /// </summary>
        static float[] Samples(AudioClip c) { float[] d = new float[c.samples * c.channels]; c.GetData(d, 0); return d; }
        static float Peak(float[] d) => d.Max(Math.Abs);
        /// <summary>
        /// Squares are summed in double to keep precision over long clips.
        /// </summary>
        static float Rms(float[] d) => (float)Math.Sqrt(d.Sum(x => (double)x * x) / d.Length);
        /// <summary>
        /// Emptying the cache makes the next cue read render again at the current volume.
        /// </summary>
        static void ClearRenderedCues() => ((IDictionary)Static("JaldaVia.Runtime.Sfx", "Clips")).Clear();

        // ---------------------------------------------------------------- L1 Let It Ride

        [Fact]
        public void LetItRideSpinSettlesTheStakeShowsTheMachineThreeSecondsAndCoolsDown()
        {
            Battle("Let It Ride");
            Loader.Give(P0, "Laser"); Loader.Give(P0, "Mines");
            string[] before = Cards(P0);
            // Player 1 pulls the same way without the card, and must get no machine state (checked
            // below).
            foreach (string a in new[] { "up", "left", "down", "right" }) Hold(P1, a);   // the same pull without the card
            Press(P0, true); Run(0.1f);
            // Machine states are keyed by player index, and player 0's entry is the spin just
            // begun.
            object spin = ((IDictionary)Static("LetItRide.Machine", "States"))[0];
            float from = Get<float>(spin, "SpinFrom");
            int outcome = Get<int>(spin, "Outcome");
            string stake = Get<string>(spin, "Stake"), prize = Get<string>(spin, "Prize");
            Assert.False(((IDictionary)Static("LetItRide.Machine", "States")).Contains(1));
            // The spin started within the last tenth of a second.
            Assert.InRange(from, Time.time - 0.1f, Time.time);
            Assert.Contains(stake, new[] { "Laser", "Mines" });
            // The pull sound plays through the SFX mixer group.
            Assert.Equal("SFX", PlayedBy("LIR_Pull").outputAudioMixerGroup.name);

            // Advances to 2.9 s after the spin start, when the machine is still drawn and the
            // stake is settled.
            Run(from + 2.9f - Time.time);
            Assert.True(Shown("slotV0/"));
            List<string> expected = before.ToList();
            // Outcome 1 adds a prize from the card pool other than the machine. Outcome -1 removes
            // the staked card. Outcome 0 changes nothing and leaves the prize empty.
            if (outcome == 1) { Assert.NotEqual("Let It Ride", prize); Assert.Contains(CardChoice.instance.cards, c => c.cardName == prize); expected.Add(prize); }
            else if (outcome == -1) expected.Remove(stake);
            else { Assert.Equal(0, outcome); Assert.Equal("", prize); }
            Assert.Equal(expected.OrderBy(n => n), Cards(P0));

            // Once the keys are released, the machine is gone by 3.1 s.
            Press(P0, false); Run(0.2f);
            Assert.False(Shown("slotV0/"));
            Press(P0, true); Run(0.5f); Press(P0, false);                 // a pull inside the cooldown: nothing
            Assert.Equal(from, Get<float>(spin, "SpinFrom"));
            Assert.Equal(expected.OrderBy(n => n), Cards(P0));
            // Waits until just past the spin start plus the 1.8 s spin and the 12 s cooldown for
            // one copy.
            Run(from + 1.8f + 12f + 0.1f - Time.time);                    // spin time + 12 s for one copy
            Press(P0, true); Run(0.1f);
            // The new spin starts after the first spin's cooldown has ended.
            Assert.True(Get<float>(spin, "SpinFrom") > from + 13.8f);
        }

        // ---------------------------------------------------------------- P1 drawings

        [Fact]
        public void SheepAndDiscoBallAreDrawnAndTheDiscoLoopPlaysWhileTheyLastThenGo()
        {
            Battle("Polymorph");
            Loader.Give(P0, "Otto's Irresistible Dance");
            Place(P0, -6, -9); Place(P1, -2, -9); Run(0.2f);
            Assert.False(Shown("p1/sheep/") || Shown("discoV"));
            // Two shots fire upward away from player 1, so only the shot aimed at player 1 lands.
            Aim(P0, 0, 1); Fire(P0, 2); Run(0.3f);
            Aim(P0, 1, 0); Fire(P0, 1); Run(0.3f);                     // the magazine's last bullet hits
            Assert.True(Shown("p1/sheep/"));
            Assert.True(Shown("discoV0/"));
            AudioSource otto = Source("CGC_OttoDisco");
            Assert.True(otto.isPlaying && otto.loop);
            Assert.Equal("Otto Disco", otto.clip.name);

            Run(5.2f);                                                      // sheep 5 s, disco ball 4 s
            Assert.False(Shown("p1/sheep/"));
            Assert.False(Shown("discoV"));
            Assert.False(otto.isPlaying);
        }

        [Fact]
        public void DoorsAndMirrorShardsAreDrawnInBattleAndDestroyedWhenThePointEnds()
        {
            Battle("Dimension Door");
            Loader.Give(P0, "Mirror Image");
            Place(P0, -6, -9); Aim(P0, 1, 0); Run(0.3f);
            Hold(P0, "block"); Run(0.1f); Release(P0, "block"); Run(0.2f);
            Assert.True(Shown("portal0a/") && Shown("portal0b/"));
            Assert.True(MirrorShown);

            // A hit of 1000 kills player 1 and ends the point.
            P1.data.healthHandler.CallTakeDamage(new Vector2(0f, 1000f), P1.transform.position);
            // Steps at most 300 frames until the battle ends, then one more for teardown. Every
            // drawn part must be gone by then.
            for (int i = 0; i < 300 && GameManager.instance.battleOngoing; i++) Run(Loader.Frame);
            Run(Loader.Frame);
            Assert.Empty(Parts(""));
            // Waits up to 600 frames for the next battle, then checks that no portal part came
            // back.
            for (int i = 0; i < 600 && !GameManager.instance.battleOngoing; i++) Run(Loader.Frame);
            Run(0.3f);
            Assert.Empty(Parts("portal"));
        }

        // ---------------------------------------------------------------- P2 music

        [Fact]
        public void DanceDanceLoopsNeonStepsAndMutesTheGameMusicUntilNobodyHoldsIt()
        {
            // A persistent looping source on the Music group plays the role of the game's theme,
            // so muting can be observed.
            GameObject go = new GameObject("Music");
            UnityEngine.Object.DontDestroyOnLoad(go);
            AudioSource music = go.AddComponent<AudioSource>();
            music.outputAudioMixerGroup = SoundVolumeManager.Instance.audioMixer.FindMatchingGroups("Music")[0];
            music.clip = AudioClip.Create("Theme", 44100, 1, 44100, false); music.loop = true; music.Play();

            Battle("Dance Dance"); Run(0.6f);
            AudioSource neon = Source("CGC_NeonSteps");
            Assert.True(neon.isPlaying && neon.loop);
            Assert.Equal("Neon Steps - 133.333 BPM", neon.clip.name);
            Assert.Equal(2, neon.clip.channels);
            // Neon Steps mutes the other music and shares its mixer group.
            Assert.True(music.mute);
            Assert.Same(music.outputAudioMixerGroup, neon.outputAudioMixerGroup);

            // Removes player 0's first card by running the removal enumerator to its end in place.
            for (IEnumerator e = ModdingUtils.Utils.Cards.instance.RemoveCardFromPlayer(P0, 0); e.MoveNext();) { }
            Run(0.2f);
            Assert.False(neon.isPlaying);
            Assert.False(music.mute);
            Assert.True(music.isPlaying);
        }

        // ---------------------------------------------------------------- P3 sound cues

        [Fact]
        public void CueIsRenderedAtTheConfiguredVolumeAndPlayedThroughTheSfxGroup()
        {
            // Builds the plugin config path from its id. The test rewrites the file and restores
            // the original text in finally.
            string file = Path.Combine("BepInEx", "config", JaldaVia.Plugin.ModId + ".cfg");
            string cfg = File.ReadAllText(file);
            try
            {
                // Lowers the cue volume to 0.25. The new world reads it back, and the cleared
                // cache makes the whoosh render again.
                File.WriteAllText(file, cfg.Replace("Volume = 0.5", "Volume = 0.25"));
                NewWorld(); ClearRenderedCues();
                Battle("Dimension Door");
                Place(P0, -6, -9); Aim(P0, 1, 0); Run(0.3f);
                Hold(P0, "block"); Run(0.1f); Release(P0, "block"); Run(0.1f);
                AudioSource src = PlayedBy("CGC_TunnelWhoosh");
                Assert.Equal("SFX", src.outputAudioMixerGroup.name);
                float[] d = Samples(src.Played.First(c => c.name == "CGC_TunnelWhoosh"));
                // At 0.25 the clip is levelled to an RMS of 0.08×0.25 = 0.02 or to a peak of
                // 0.6×0.25 = 0.15, and neither may be exceeded.
                Assert.True(Math.Abs(Rms(d) - 0.08f * 0.25f) < 1e-4f || Math.Abs(Peak(d) - 0.6f * 0.25f) < 1e-4f);
                Assert.True(Rms(d) <= 0.02f + 1e-4f && Peak(d) <= 0.15f + 1e-4f);
            }
            finally { File.WriteAllText(file, cfg); ClearRenderedCues(); }
        }

        // Every cue (the properties of Sfx and WildSound) at the default volume 0.5: mono 44.1 kHz, levelled
        // to an RMS of 0.08 unless the peak would pass 0.6 (then the peak is 0.6), times the volume;
        // one-shots start and end on silence, loops are left whole.
        [Fact]
        public void EveryCueIsLevelledToTheTargetOrCeilingAndOnlyOneShotsAreFaded()
        {
            ClearRenderedCues();
            // Loop names are held without the CGC_ prefix, which is stripped below.
            var loops = (HashSet<string>)Static("JaldaVia.Runtime.Sfx", "Loops");
            // Every static non-public AudioClip property of the two classes is treated as a cue.
            var cues = new[] { "JaldaVia.Runtime.Sfx", "JaldaVia.Extras.WildSound" }.SelectMany(t =>
                AccessTools.TypeByName(t).GetProperties(BindingFlags.Static | BindingFlags.NonPublic).Where(p => p.PropertyType == typeof(AudioClip))).ToArray();
            Assert.True(cues.Length > 100);
            foreach (PropertyInfo cue in cues)
            {
                AudioClip c = (AudioClip)cue.GetValue(null);
                // A second read returns the same object, so each clip is rendered once and cached.
                Assert.Same(c, cue.GetValue(null));
                Assert.StartsWith("CGC_", c.name);
                Assert.Equal((1, 44100), (c.channels, c.frequency));
                Assert.InRange(c.length, 0.05f, 3f);
                float[] d = Samples(c); float rms = Rms(d), peak = Peak(d);
                // At the default 0.5 the targets halve to an RMS of 0.04 and a peak of 0.3.
                Assert.True(rms <= 0.04f + 1e-4f && peak <= 0.3f + 1e-4f, c.name);
                Assert.True(Math.Abs(rms - 0.04f) < 1e-4f || Math.Abs(peak - 0.3f) < 1e-4f, c.name);
                bool loop = loops.Contains(c.name.Substring(4));
                // Loops must end on a nonzero sample. One-shots must start and end on exact zero.
                Assert.True(loop ? d[d.Length - 1] != 0f : d[0] == 0f && d[d.Length - 1] == 0f, c.name);
            }
            Assert.Equal(44100, ((AudioClip)cues.Single(p => p.Name == "Hum").GetValue(null)).samples);   // 1.15 s less its 0.15 s crossfade
        }

        [Fact]
        public void FinishCutsTheSilentTailAndFadesAndLevelTakesTheSmallerGainTimesTheVolume()
        {
            // Finish returns a new array, while Level changes its argument in place.
            Func<float[], float[]> finish = d => (float[])Call("JaldaVia.Runtime.Sfx", "Finish", new object[] { d });
            Action<float[]> level = d => Call("JaldaVia.Runtime.Sfx", "Level", new object[] { d });
            float[] Tone(int n, float a) => Enumerable.Range(0, n).Select(i => a * (float)Math.Sin(i * 0.3)).ToArray();

            // Builds 10000 samples of tone followed by 20000 of silence.
            float[] tail = Tone(10000, 0.5f).Concat(new float[20000]).ToArray();
            float[] f = finish(tail);
            // The floor is 0.2 % of the peak, and trailing samples below it count as tail.
            float floor = Peak(tail) * 0.002f;
            int audible = Array.FindLastIndex(tail, v => Math.Abs(v) >= floor) + 1;
            Assert.Equal(audible + 1322, f.Length);                           // the tail goes, a 30 ms fade stays
            // The audible part is kept unchanged apart from its first sample.
            Assert.Equal(tail.Skip(1).Take(audible - 1), f.Skip(1).Take(audible - 1));
            Assert.Equal((0f, 0f), (f[0], f[f.Length - 1]));
            float[] whole = finish(Tone(2000, 0.5f));                           // no tail: the fade reaches into the sound
            Assert.Equal(2000, whole.Length);
            // Halfway through the fade, 661 samples from the end, the 0.5 tone is already under
            // 0.26.
            Assert.True(Math.Abs(whole[1999 - 661]) < 0.26f && whole[1999] == 0f);
            // All-silent input keeps its length.
            Assert.Equal(100, finish(new float[100]).Length);

            float[] soft = Tone(44100, 0.1f), spike = new float[44100], silent = new float[10];
            spike[100] = 0.5f; spike[200] = -0.2f;
            // Each buffer gets one gain, the smaller of RMS target over RMS and peak ceiling over
            // peak, times the volume. For spike the peak gain 0.6/0.5 = 1.2 wins, so -0.2 becomes
            // -0.2×1.2×0.5. An all-zero buffer stays zero.
            level(soft); level(spike); level(silent);
            Assert.Equal(0.08f * 0.5f, Rms(soft), 4);                         // RMS-limited
            Assert.Equal(0.6f * 0.5f, spike[100], 4);                          // peak-limited
            Assert.Equal(-0.2f * 1.2f * 0.5f, spike[200], 4);
            Assert.All(silent, v => Assert.Equal(0f, v));
            // Volume is a static field, so it is put back to 0.5 for later tests.
            Traverse volume = Traverse.Create(AccessTools.TypeByName("JaldaVia.Runtime.Sfx")).Field("Volume");
            volume.SetValue(3f);
            float[] loud = Tone(44100, 0.1f); level(loud);
            volume.SetValue(0.5f);
            Assert.Equal(0.08f, Rms(loud), 4);                                 // a volume over 1 counts as 1

            // Buf sizes a buffer in seconds at 44100 Hz, so 0.5 s gives 22050 samples and 0 s
            // still gives one.
            Assert.Equal(22050, ((float[])Call("JaldaVia.Runtime.Dsp", "Buf", 0.5f)).Length);
            Assert.Single((float[])Call("JaldaVia.Runtime.Dsp", "Buf", 0f));
            // A 1 s crossfade on 1000 samples is cut to a third (333), leaving 667.
            Assert.Equal(667, ((float[])Call("JaldaVia.Runtime.Dsp", "Loop", new float[1000], 1f)).Length);   // crossfade capped at a third
        }

        // ---------------------------------------------------------------- rules: Let It Ride

        [Fact]
        public void MachineOddsReelsStakesPrizesAndCooldownFollowTheCard()
        {
            const string M = "LetItRide.Machine";
            // Rolls -4 to 3 map in a repeating cycle of four: 1, 0, 0, -1.
            int[] outcomes = Enumerable.Range(-4, 8).Select(r => (int)Call(M, "OutcomeOf", r)).ToArray();
            Assert.Equal(new[] { 1, 0, 0, -1, 1, 0, 0, -1 }, outcomes);      // 25 % win, 50 % nothing, 25 % loss
            // Stopped gives reel r's symbol for an outcome: three 0s for a win, three 1s for a
            // loss, and three different symbols for nothing.
            int[] Reels(int o) => Enumerable.Range(0, 3).Select(r => (int)Call(M, "Stopped", o, r)).ToArray();
            Assert.Equal(new[] { 0, 0, 0 }, Reels(1));
            Assert.Equal(new[] { 1, 1, 1 }, Reels(-1));
            Assert.Equal(3, Reels(0).Distinct().Count());
            // CooldownFor gives 6 s for the argument 2 and 12 s for 0.
            Assert.Equal(6f, (float)Call(M, "CooldownFor", 2));
            Assert.Equal(12f, (float)Call(M, "CooldownFor", 0));

            CardInfo[] pool = CardChoice.instance.cards;
            CardInfo ride = pool.First(c => c.cardName == "Let It Ride"), multi = pool.First(c => c.allowMultiple && c != ride);
            // This is a card made here that forbids duplicates.
            CardInfo single = new GameObject("Solo").AddComponent<CardInfo>(); single.cardName = "Solo"; single.allowMultiple = false;
            var held = new List<CardInfo> { ride, single, ride, multi };
            // Copies counts the machine cards in the hand, two here.
            Assert.Equal(2, (int)Call(M, "Copies", held));
            // Stakes are the held-list indices of cards other than the machine, 1 and 3 here.
            Assert.Equal(new List<int> { 1, 3 }, (List<int>)Call(M, "Stakes", held));   // never the machine itself
            // The pool gets multi a second time and single added. Prizes drops the machine and any
            // held card that forbids copies, and lists multi once.
            var prizes = ((List<CardInfo>)Call(M, "Prizes", pool.Concat(new[] { multi, single }).ToList(), held)).Select(c => c.cardName).ToList();
            Assert.DoesNotContain(ride.cardName, prizes);
            Assert.DoesNotContain(single.cardName, prizes);                  // held and not allowed twice
            Assert.Single(prizes, multi.cardName);
            Assert.Equal(pool.Length - 1, prizes.Count);
        }

        // ---------------------------------------------------------------- rules: SyncCore

        sealed class Sync
        {
            /// <summary>
            /// Each wrapper builds a fresh SyncCore, and its delegate fields are filled before any
            /// call.
            /// </summary>
            public readonly object Core = Activator.CreateInstance(AccessTools.TypeByName("JaldaVia.Extras.SyncCore"));
            public readonly List<(string msg, object[] args)> Sent = new List<(string, object[])>();
            public readonly List<string> Failures = new List<string>();
            public double Now;
            public Sync(bool host, params int[] actors)
            {
                // Time comes from Now, which Steps advances. The local actor is always 1.
                Set("Now", (Func<double>)(() => Now)); Set("IsHost", (Func<bool>)(() => host));
                Set("LocalActor", (Func<int>)(() => 1)); Set("Actors", (Func<int[]>)(() => actors));
                Set("Send", (Action<string, object[]>)((m, a) => Sent.Add((m, a)))); Set("Failed", (Action<string>)Failures.Add);
            }
            void Set(string f, object v) => Traverse.Create(Core).Field(f).SetValue(v);
            public object Do(string method, params object[] args) => AccessTools.Method(Core.GetType(), method).Invoke(Core, args);
            public string Session => (string)Do("get_Session");
            /// <summary>
            /// Runs an enumerator to its end, adding dt seconds to Now per step, and returns the
            /// count. It breaks after 1001 steps so a barrier that never ends cannot hang the test.
            /// </summary>
            public int Steps(IEnumerator e, double dt = 1) { int n = 0; while (e.MoveNext()) { n++; Now += dt; if (n > 1000) break; } return n; }
        }

        [Fact]
        public void SyncBarrierReleasesOnlyWhenEveryActorArrivedAndTimesOut()
        {
            // This wrapper is the host, with actors 1 and 2.
            var s = new Sync(true, 1, 2);
            // An empty token sets no session. The first non-empty token sticks, and later ones are
            // ignored.
            s.Do("OnSession", ""); Assert.Equal("", s.Session);
            s.Do("OnSession", "tok"); s.Do("OnSession", "other"); Assert.Equal("tok", s.Session);

            // The first step sends this actor's arrival as session, stage 1 and actor 1.
            IEnumerator b = (IEnumerator)s.Do("Barrier");
            Assert.True(b.MoveNext());
            Assert.Equal("RPC_Arrive", s.Sent[0].msg);
            Assert.Equal(new object[] { "tok", 1, 1 }, s.Sent[0].args);
            // An arrival carrying a stale token is ignored.
            s.Do("OnArrive", "tok", 1, 1); s.Do("OnArrive", "stale", 1, 2);
            Assert.True(b.MoveNext()); Assert.Single(s.Sent);                  // actor 2 has not arrived
            s.Do("OnArrive", "tok", 1, 2);
            Assert.True(b.MoveNext()); Assert.True(b.MoveNext());
            Assert.Single(s.Sent, m => m.msg == "RPC_Release");                  // sent once, then waits for it to come back
            s.Do("OnRelease", "tok", 1);
            Assert.False(b.MoveNext());

            // A release for stage 2 arrives before that barrier begins, so the barrier ends on its
            // first step.
            s.Do("OnRelease", "tok", 2);                                         // a release ahead of the arrival passes at once
            IEnumerator early = (IEnumerator)s.Do("Barrier");
            Assert.False(early.MoveNext());

            // Each step adds one second. With actor 2 silent the host aborts, giving one failure
            // and one abort broadcast.
            s.Steps((IEnumerator)s.Do("Barrier"));                               // actor 2 never comes: aborted for everyone after 60 s
            Assert.Equal(new[] { "A player stopped responding, so the co-op run was ended." }, s.Failures);
            Assert.Single(s.Sent, m => m.msg == "RPC_Abort");
            // Further aborts, local or received, add no second failure.
            s.Do("Abort", "again"); s.Do("OnAbort", "tok", "again");
            Assert.Single(s.Failures);

            // A non-host without a session gives up after about 25 one-second steps and sends
            // nothing.
            var lone = new Sync(false, 1);                                       // no session within 25 s: fails locally only
            Assert.InRange(lone.Steps((IEnumerator)lone.Do("Barrier")), 25, 27);
            Assert.Single(lone.Failures);
            Assert.Empty(lone.Sent);
        }

        [Fact]
        public void SyncAnswersKeepTheFirstBroadcastOfTheirSessionAndAreTakenOnce()
        {
            var s = new Sync(false, 1);
            // An outcome that arrives before any session is dropped.
            s.Do("OnOutcome", "tok", 3, 2);                                     // before any session: dropped
            s.Do("OnSession", "tok");
            // For stage 3, the old session's outcome is ignored and the first one for "tok", 2, is
            // kept over the later 1. Choices follow the same rule.
            s.Do("OnOutcome", "old", 3, 1); s.Do("OnOutcome", "tok", 3, 2); s.Do("OnOutcome", "tok", 3, 1);
            s.Do("OnChoice", "tok", 1, true); s.Do("OnChoice", "tok", 1, false);
            // Invoke writes out-parameters back into these arrays, so index 1 holds the answer
            // afterwards.
            object[] take = { 3, 0 }, choice = { 1, false };
            Assert.True((bool)s.Do("TakeOutcome", take)); Assert.Equal(2, take[1]);
            // Taking an answer removes it.
            Assert.False((bool)s.Do("TakeOutcome", take));
            Assert.True((bool)s.Do("TakeChoice", choice)); Assert.Equal(true, choice[1]);
            Assert.False((bool)s.Do("TakeChoice", choice));

            // Reset clears the session so a new one can be set, and the stage and ask counters
            // restart at 1.
            s.Do("Reset"); s.Do("OnSession", "next");
            Assert.Equal("next", s.Session);
            Assert.Equal((1, 1), ((int)s.Do("NextStage"), (int)s.Do("NextAsk")));
        }
    }
}
