using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using BepInEx;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.Networking;
using ModdingUtils.Extensions;

using JaldaVia;
using JaldaVia.Runtime;
using JaldaVia.Presentation;

namespace JaldaVia.Extras {
    /*
     * DANCE DANCE
     *
     * A rhythm game laid over the match for a Pacemaker holder. Arrows arrive along three
     * lanes. While CROUCH is held, a press that lands within Window of an arrow's arrival,
     * in that arrow's lane, raises the streak and heals the player. The heal grows with the
     * streak and with the copies held. A press on the wrong lane while arrows are on screen,
     * or an arrow that passes untouched while dancing, breaks the streak.
     *
     * The judgment reads the raw held input states (Controls.LeftHeld / UpHeld / RightHeld),
     * edge-detected here. The acting client judges, and the result is sent to every peer.
     */
    public static class Dance {
        internal const float Period = 0.9f;
        internal const float Fall = 1.8f;
        /// <summary>
        /// A press counts if it lands up to 0.20 s either side of an arrow's arrival, a 0.40 s band
        /// in all.
        /// </summary>
        internal const float Window = 0.20f;
        /// <summary>
        /// The cap also caps the heal fraction at 0.020 + 0.006 * 5 = 0.05 of max health per arrow.
        /// </summary>
        internal const int MaxStreak = 5;
        internal const float HealBase = 0.020f;     // fraction of max health on a streak-1 hit
        /// <summary>
        /// With 100 max health and one copy, a streak-1 hit heals 2.6 and a streak-5 hit heals 5.
        /// </summary>
        internal const float HealPerStreak = 0.006f;
        internal const int Left = 0, Up = 1, Right = 2;
        static readonly float[] LaneX = { -0.85f, 0f, 0.85f };

        /* unit vector along which the arrow for a lane points */
        static Vector2 Pointing(int dir) { return dir == Up ? new Vector2(0f, 1f) : dir == Left ? new Vector2(-1f, 0f) : new Vector2(1f, 0f); }

        internal static void Ensure(Player p) {}

        internal static bool Never(Player p, Core.Weapon card) { return false; }

        /*
         * Besides the movement's own rule, the jump is swallowed for a local Pacemaker holder
         * who holds CROUCH and UP without holding jump.
         */
        internal static bool SwallowJump(Player p) {
            // The movement's own rule is asked first. Any failure in the Pacemaker check leaves
            // the jump alone.
            if (Movement.SwallowJump(p)) return true;
            try {
                return p != null && Util.IsMine(p) && Loadout.Has(p, Core.Weapon.Pacemaker)
                    && Controls.CrouchHeld(p) && Controls.UpHeld(p) && !Controls.JumpHeld(p);
            } catch { return false; }
        }

        /* reset hook: clears every player's arrows, streak and spawn timer. */
        internal static void ResetAll() {
            // Entries stay in States, so each player's random stream carries on. A zero NextSpawn
            // makes the next Step spawn at once.
            foreach (var s in States.Values) {
                Clear(s);
                s.Streak = 0; s.NextSpawn = 0f;
            }
        }

        internal sealed class Arrow {
            internal int Dir;
            internal float Arrives;     // time every press is judged against
            internal SpriteRenderer[] Parts;
        }

        internal sealed class State {
            internal float NextSpawn;
            internal int Streak;
            internal readonly List<Arrow> Arrows = new List<Arrow>();
            internal bool[] Was = new bool[3];          // last frame's raw input states
            internal SpriteRenderer[][] Targets;        // [lane][part]
            internal System.Random Rng;
        }

        static readonly Dictionary<int, State> States = new Dictionary<int, State>();

        /*
         * Which lane a press lands on and whether it found an arrow. Returns the arrow's index
         * in `arrows` on a hit, -1 for a press with nothing in reach, -2 for a press with
         * nothing on screen at all (the caller decides separately whether that counts).
         */
        internal static int Judge(IList<Arrow> arrows, int pressed, float now) {
            int best = -1;
            // Starting at Window means only arrows within reach can win. With <=, a later arrow at
            // the same distance replaces an earlier one.
            float bestErr = Window;
            for (int i = 0; i < arrows.Count; i++) {
                float err = Mathf.Abs(arrows[i].Arrives - now);
                if (err <= bestErr) { bestErr = err; best = i; }
            }
            if (best < 0) return arrows.Count == 0 ? -2 : -1;
            // Only the nearest arrow is tested against the lane. A wrong lane on it gives -1 even
            // if another in-reach arrow matches the press.
            return arrows[best].Dir == pressed ? best : -1;
        }

        /* The heal a streak pays for on one arrow, scaled by the copies held. */
        internal static float Heal(float maxHealth, int streak, float copies) {
            // The floor of 1 keeps small heals visible: 20 max health at streak 1 gives 0.52,
            // raised to 1.
            return Mathf.Max(1f, maxHealth * (HealBase + HealPerStreak * streak) * copies);
        }

        internal static void Tick() {
            if (!Visuals.InBattle()) return;
            if (PlayerManager.instance == null || PlayerManager.instance.players == null) return;
            List<Player> ps = PlayerManager.instance.players;
            for (int i = 0; i < ps.Count; i++) {
                Player p = ps[i];
                if (p == null || p.data == null) continue;
                // Each player is caught separately, so one failing player does not stop the rest
                // of the loop.
                try {
                    if (!(Loadout.Has(p, Core.Weapon.Pacemaker) && Util.IsMine(p) && Util.Alive(p) && !Modes.Enemies.IsEnemy(p))) {
                        // Arrows and streak go, but the State stays, keeping its random stream and
                        // last input states.
                        if (States.TryGetValue(p.playerID, out State s)) { Clear(s); s.Streak = 0; }
                        continue;
                    }
                    if (!States.TryGetValue(p.playerID, out State st)) {
                        st = new State();
                        // a stable per-player stream: the spawn beat a player walks into is the
                        // same for them every time they pick it up.
                        st.Rng = new System.Random(977 + 31 * p.playerID);
                        States[p.playerID] = st;
                    }
                    Step(p, st);
                } catch (Exception ex) { Guard.Warn("Dance Dance", ex); }
            }
        }

        static void Step(Player p, State s) {
            float now = Time.time;

            /* spawn */
            if (now >= s.NextSpawn) {
                // A new State has NextSpawn 0, so its first Step spawns an arrow straight away.
                s.NextSpawn = Visuals.NextSpawn(now);
                Arrow a = new Arrow();
                a.Dir = s.Rng.Next(3);
                a.Arrives = Visuals.Arrival(now);
                a.Parts = MakeArrow("CGC_DanceArrow", 9);
                s.Arrows.Add(a);
            }

            bool dancing = Controls.CrouchHeld(p);
            bool[] held = { Controls.LeftHeld(p), Controls.UpHeld(p), Controls.RightHeld(p) };

            for (int d = 0; d < 3; d++) {
                bool pressed = held[d] && !s.Was[d];
                // Was is updated before the crouch check, so a direction already held when crouch
                // begins is not a press.
                s.Was[d] = held[d];
                if (!pressed || !dancing) continue;

                int hit = Judge(s.Arrows, d, now);
                if (hit >= 0) {
                    Destroy(s.Arrows[hit]);
                    s.Arrows.RemoveAt(hit);
                    s.Streak = Math.Min(MaxStreak, s.Streak + 1);
                    float heal = Heal(p.data.maxHealth, s.Streak, Stacks.Scale(p, Core.Weapon.Pacemaker));
                    // The heal is worked out on the acting client and sent as a value, and peers
                    // apply it as given.
                    NetworkingManager.RPC(typeof(Dance), nameof(RPC_Step), p.playerID, s.Streak, heal, d);
                } else if (hit == -1 && s.Streak > 0) {
                    /* a press with something on screen that was not this one: the streak breaks */
                    s.Streak = 0;
                    // This is sent only when a positive streak breaks, so repeated misses at
                    // streak 0 send nothing.
                    NetworkingManager.RPC(typeof(Dance), nameof(RPC_Step), p.playerID, 0, 0f, d);
                }
                /* hit == -2: a press into an empty screen is not a miss */
            }

            /* arrows that passed untouched */
            for (int i = s.Arrows.Count - 1; i >= 0; i--) {
                // The loop runs backwards so RemoveAt does not skip entries. Past Arrives +
                // Window, Judge can no longer reach an arrow, so it is removed either way, and
                // only a dancing player loses the streak.
                if (now > s.Arrows[i].Arrives + Window) {
                    Destroy(s.Arrows[i]);
                    s.Arrows.RemoveAt(i);
                    if (dancing) s.Streak = 0;
                }
            }

            Draw(p, s, dancing, now);
        }

        /* ---- drawing ---- */

        /* a shaft and two wings, one sprite each */
        static SpriteRenderer[] MakeArrow(string name, int order) {
            return new[] { Fx.MakeSprite(name, Fx.Pixel, Color.white, order),
                           Fx.MakeSprite(name, Fx.Pixel, Color.white, order),
                           Fx.MakeSprite(name, Fx.Pixel, Color.white, order) };
        }

        static void Place(SpriteRenderer[] parts, Vector2 centre, int dir, float size, Color colour) {
            if (parts == null || parts[0] == null || parts[1] == null || parts[2] == null) return;
            Vector2 along = Pointing(dir);
            // Wing is along perpendicular: for Up (0,1) it is (-1,0).
            Vector2 wing = new Vector2(-along.y, along.x);
            // At size 1 the shaft is 0.64 long and each wing runs 0.26 back and 0.26 sideways, all
            // 0.11 thick.
            Vector2 tip = centre + along * (0.32f * size);
            Fx.PlaceLine(parts[0], centre - along * (0.32f * size), tip, 0.11f * size);
            Fx.PlaceLine(parts[1], tip, tip - along * (0.26f * size) + wing * (0.26f * size), 0.11f * size);
            Fx.PlaceLine(parts[2], tip, tip - along * (0.26f * size) - wing * (0.26f * size), 0.11f * size);
            for (int i = 0; i < 3; i++) { parts[i].enabled = true; parts[i].color = colour; }
        }

        static void Draw(Player p, State s, bool dancing, float now) {
        }

        static void Destroy(Arrow a) {
            if (a.Parts == null) return;
            // Setting Parts to null makes a second Destroy on the same arrow do nothing.
            for (int i = 0; i < a.Parts.Length; i++) if (a.Parts[i] != null) UnityEngine.Object.Destroy(a.Parts[i].gameObject);
            a.Parts = null;
        }

        static void Clear(State s) {
            for (int i = 0; i < s.Arrows.Count; i++) Destroy(s.Arrows[i]);
            s.Arrows.Clear();
            if (s.Targets != null) {
                for (int d = 0; d < 3; d++)
                    for (int i = 0; i < 3; i++)
                        if (s.Targets[d][i] != null) UnityEngine.Object.Destroy(s.Targets[d][i].gameObject);
                s.Targets = null;
            }
        }

        /* ---- networking: judgment already happened on the acting client ---- */

        /*
         * A positive streak heals the target and plays the hit effects; a streak of 0 is a
         * miss. Either way the result always reaches Visuals.Feedback.
         */
        [UnboundRPC]
        public static void RPC_Step(int pid, int streak, float heal, int dir) {
            Player target = Util.PlayerById(pid);
            // An unknown player id still reaches Feedback, only without heal or effects.
            if (target == null) { Visuals.Feedback(pid, streak, heal, dir); return; }
            if (streak > 0) {
                if (heal > 0f && Util.Alive(target) && target.data.healthHandler != null)
                    target.data.healthHandler.Heal(heal);
                Vector2 at = target.transform.position;
                Fx.Burst(at, 1.30f + 0.15f * streak, new Color(0.40f, 1f, 0.60f, 0.9f));
                Perks.Sparks(at, Vector2.up, new Color(0.50f, 1f, 0.60f, 1f),
                    40f, 3f, 6f, 2 + streak, 0.50f, 0.06f, -6f);
                // Pitch rises 0.08 per streak step, from 1.0 at streak 1 to 1.32 at streak 5.
                Sfx.PlayPitched(Sfx.BeatHit, 0.40f, 1f + 0.08f * (streak - 1));
                Visuals.Feedback(pid, streak, heal, dir);
            } else {
                /* only the miss sound is local to the player it concerns */
                if (Util.IsMine(target)) Sfx.Play(Sfx.BeatMiss, 0.25f);
                Visuals.Feedback(pid, streak, heal, dir);
            }
        }
    }
}
