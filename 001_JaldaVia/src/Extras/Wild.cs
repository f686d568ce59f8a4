/*
 * Runs the Wild Magic card. For each held copy, up to four, the authority rolls two six-sided
 * dice, and the sum (2 to 12) picks one of eleven effects; RPC_Roll stores that roll per player in
 * States on every client. Each frame Tick turns a player's rolls into a bitmask, divides out the
 * stats of effects that have gone and multiplies in those that have arrived, queues an on-screen
 * announcement, and calls Run, which hands each applied effect to its Run method. Those methods
 * draw sprites on every client, while only the owner's client acts on bullets, enemies and
 * velocity, sending RPCs so rocks, ducks, orbits, doors and carries match everywhere. Outside
 * hooks (OnBullet, OnBlock, OnBulletHit, OnHurt, Force, InGrace, DamageScale, JumpScale) read or
 * feed the same per-player State.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using JaldaVia.Core;
using JaldaVia.Runtime;
using HarmonyLib;
using Photon.Pun;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;

namespace JaldaVia.Extras
{
    public static class Wild
    {
        /// <summary>
        /// Effect ids equal the dice totals that select them, and each id is also its bit position
        /// in State.Applied, so bits 2 to 12 of an int are used.
        /// </summary>
        internal const int Boss = 2;
        internal const int Accordion = 3;
        internal const int Moon = 4;
        internal const int Trolley = 5;
        internal const int Ducks = 6;
        internal const int Clown = 7;
        internal const int Balloon = 8;
        internal const int Fridge = 9;
        internal const int Audience = 10;
        internal const int Forklift = 11;
        internal const int Printer = 12;
        /// <summary>
        /// Category values, returned by Category to group the effects as good, mixed or bad.
        /// </summary>
        internal const int Good = 1;
        internal const int Mixed = 0;
        internal const int Bad = -1;
        /// <summary>
        /// Only this many copies roll; State.Rolls is sized by it and Copies caps the count at it.
        /// </summary>
        internal const int MaxCopies = 4;
        /// <summary>
        /// Boss multiplies size by 1.8 and health by 5, scales incoming force by 0.3, and stomps on
        /// landing from a fall faster than 12 units/s for half the bullet damage over a radius of
        /// 4.
        /// </summary>
        internal const float BossSize = 1.8f;
        internal const float BossHealth = 5f;
        internal const float BossForce = 0.3f;
        internal const float BossStompFall = 12f;
        internal const float BossStompDamage = 0.5f;
        internal const float BossStompRadius = 4f;
        /// <summary>
        /// Accordion stretches the body up to 4 units times the bullet-speed stat for 0.4 s, and
        /// its band counts bullets within 0.45 times size.
        /// </summary>
        internal const float AccordionReach = 4f;
        internal const float AccordionTime = 0.4f;
        internal const float AccordionWidth = 0.45f;
        /// <summary>
        /// Three rocks circle at radius 1.9 and return 6 s after breaking; caught bullets orbit at
        /// 2.4 and are let go after 2.5 s, or once eight are held.
        /// </summary>
        internal const int MoonRocks = 3;
        internal const float MoonRockRadius = 1.9f;
        internal const float MoonRockSpin = 2.5f;
        internal const float MoonRockBack = 6f;
        internal const float MoonOrbitRadius = 2.4f;
        internal const float MoonOrbitSpin = 6f;
        internal const float MoonHold = 2.5f;
        internal const int MoonMaxOrbit = 8;
        /// <summary>
        /// Trolley top speed, acceleration, coasting drag and braking, all in units per second;
        /// ramming starts at 12 units/s.
        /// </summary>
        internal const float TrolleySpeed = 30f;
        internal const float TrolleyAccel = 40f;
        internal const float TrolleyCoast = 4f;
        internal const float TrolleyBrake = 10f;
        internal const float TrolleyRamSpeed = 12f;
        internal const float TrolleyRamDamage = 0.6f;
        internal const float TrolleyJump = 0.6f;
        /// <summary>
        /// Groceries thrown on reload: base count and damage as a fraction of bullet damage.
        /// </summary>
        internal const float GroceryDamage = 0.2f;
        internal const int GroceryCount = 6;
        /// <summary>
        /// Four ducks follow the trail, each 0.25 s of movement behind the one before.
        /// </summary>
        internal const int DuckCount = 4;
        internal const float DuckDamage = 0.25f;
        internal const float DuckShotSpeed = 60f;
        internal const float DuckGap = 0.25f;
        /// <summary>
        /// Clown multiplies jump by 1.6, bounces back 60% of a fall faster than 14 units/s, and
        /// limits air acceleration to 12 units/s².
        /// </summary>
        internal const float ClownJump = 1.6f;
        internal const float ClownBounce = 0.6f;
        internal const float ClownBounceFall = 14f;
        internal const float ClownAirAccel = 12f;
        internal const float PieDamage = 0.3f;
        internal const float PieKnock = 9000f;
        /// <summary>
        /// Balloon multiplies size by 1.5, lifts upward speed toward 2.5 at 18 units/s², takes 1.8
        /// times force, and is pushed down by upward shots.
        /// </summary>
        internal const float BalloonSize = 1.5f;
        internal const float BalloonRise = 2.5f;
        internal const float BalloonLift = 18f;
        internal const float BalloonForce = 1.8f;
        internal const float BalloonRecoil = 14f;
        /// <summary>
        /// Fridge multiplies health by 1.5 and speed by 0.6, and opens its door for 2 s on block.
        /// </summary>
        internal const float FridgeHealth = 1.5f;
        internal const float FridgeSpeed = 0.6f;
        internal const float FridgeDoor = 2f;
        /// <summary>
        /// Minimum seconds between two laughs from the studio audience.
        /// </summary>
        internal const float LaughGap = 1.5f;
        /// <summary>
        /// Forklift multiplies jump by 0.7, carries a rider for 1.1 s before the throw, throws at
        /// 48 units/s, then waits 2.5 s before the next pickup.
        /// </summary>
        internal const float ForkJump = 0.7f;
        internal const float ForkCarry = 1.1f;
        internal const float ForkThrow = 48f;
        internal const float ForkCooldown = 2.5f;
        internal const float ForkDamage = 0.3f;
        /// <summary>
        /// Printer multiplies speed by 0.55 and outgoing damage by 0.4, and jams for 0.9 s on every
        /// third volley.
        /// </summary>
        internal const float PrinterSpeed = 0.55f;
        internal const float PrinterDamage = 0.4f;
        internal const float PrinterJam = 0.9f;
        internal const int PrinterJamEvery = 3;

        /// <summary>
        /// Created on first use by RollFor, which only the authority reaches, so the other clients
        /// never create it.
        /// </summary>
        private static System.Random _dice;
        /// <summary>
        /// Reflection handle for CharacterStatModifiers.ConfigureMassAndSize, looked up by name and
        /// kept once found.
        /// </summary>
        private static MethodInfo _configure;
        /// <summary>
        /// Per-frame cache of every ProjectileHit in the scene; _bulletsFrame records the frame it
        /// was filled on.
        /// </summary>
        private static ProjectileHit[] _bullets;
        private static int _bulletsFrame = -1;

        /// <summary>
        /// Per-player state keyed by playerID, created by Of on first need; rolls received over the
        /// network land here even before the player's first Tick.
        /// </summary>
        internal static readonly Dictionary<int, State> States = new Dictionary<int, State>();

        /// <summary>
        /// One bullet held by the Moon orbit: Saved is the damage multiplier to restore on release,
        /// Speed the speed to launch it with, Angle its place on the circle in radians and Since
        /// its age in seconds.
        /// </summary>
        internal sealed class Orbiter
        {
            public GameObject Bullet;
            public MoveTransform Move;
            public ProjectileHit Hit;
            public float Angle;
            public float Saved;
            public float Speed;
            public float Since;
        }

        /// <summary>
        /// Everything Wild Magic keeps for one player, shared by Tick, Run, the effect methods, the
        /// RPCs and the hooks.
        /// </summary>
        internal sealed class State
        {
            /// <summary>
            /// Applied has bit n set while effect n is applied; Current is the effect being run
            /// now, and Spr and Off prefix sprite keys with it.
            /// </summary>
            public int Applied;
            public int Current;
            /// <summary>
            /// Announce asks Tick to show the applied effects' names; AppliedAt is when the last
            /// effect was applied and delays that text.
            /// </summary>
            public bool Announce;
            public float AppliedAt;
            /// <summary>
            /// Position and velocity from the previous Run; HasLast is false until Run seeds them,
            /// and ResetPoint clears it.
            /// </summary>
            public Vector2 LastPos;
            public Vector2 LastVel;
            public bool HasLast;
            public bool WasGrounded;
            public bool WasReloading;
            /// <summary>
            /// Seconds accumulated while the Moon effect runs; it sets the rocks' rotation.
            /// </summary>
            public float Spin;
            /// <summary>
            /// Accordion head position and the time the stretch ends, both set by RPC_Stretch.
            /// </summary>
            public Vector2 StretchTo;
            /// <summary>
            /// Trolley's own horizontal speed, kept apart from the body's velocity so it can coast
            /// and brake.
            /// </summary>
            public float Roll_Vx;
            /// <summary>
            /// Time at which RunDucks may record its next trail point.
            /// </summary>
            public float TrailAt;
            /// <summary>
            /// CarryUntil is when the rider may be thrown, ForkReady ends the cooldown after a
            /// drop, and ForkAsked holds back repeat pickup requests.
            /// </summary>
            public float CarryUntil;
            public float ForkReady;
            public float ForkAsked;
            /// <summary>
            /// Printer volleys since the last reload; every third one jams.
            /// </summary>
            public int Shots;
            // Each of a person's Wild Magic cards makes its own roll.
            public readonly int[] Rolls = new int[MaxCopies];
            /// <summary>
            /// Starts at -99 so the first two-second check in Tick passes at once.
            /// </summary>
            public float AskedAt = -99f;
            /// <summary>
            /// Sprites keyed "effect_name", such as "5_basket", so each effect's sprites can be
            /// hidden or destroyed by prefix.
            /// </summary>
            public readonly Dictionary<string, SpriteRenderer> Sprites = new Dictionary<string, SpriteRenderer>();
            /// <summary>
            /// -99 sets each of these times far in the past, so their gap and expiry checks pass
            /// from the start.
            /// </summary>
            public float LastShot = -99f;
            public float LastStomp = -99f;
            public float LastNote = -99f;
            public float LastLaugh = -99f;
            public float StretchUntil = -99f;
            /// <summary>
            /// Rock[i] says whether rock i is up; RockBack[i] is when a broken rock returns.
            /// </summary>
            public readonly bool[] Rock = new bool[MoonRocks];
            public readonly float[] RockBack = new float[MoonRocks];
            /// <summary>
            /// Bullets now held by the Moon orbit.
            /// </summary>
            public readonly List<Orbiter> Orbit = new List<Orbiter>();
            /// <summary>
            /// Last time, per enemy playerID, this trolley rammed them; it keeps a ram to once per
            /// 0.7 s.
            /// </summary>
            public readonly Dictionary<int, float> Rammed = new Dictionary<int, float>();
            /// <summary>
            /// Duck[i] says whether duck i is still there; Trail holds recent positions, oldest
            /// first, at most 40.
            /// </summary>
            public readonly bool[] Duck = new bool[DuckCount];
            public readonly List<Vector2> Trail = new List<Vector2>();
            /// <summary>
            /// Instance IDs of this player's pie bullets; OnBulletHit removes one when it lands.
            /// </summary>
            public readonly HashSet<int> Pies = new HashSet<int>();
            /// <summary>
            /// Fridge door stays shown until DoorUntil, on the side given by DoorDir (+1 or -1).
            /// </summary>
            public float DoorUntil = -99f;
            public float DoorDir = 1f;
            /// <summary>
            /// playerID of the rider on the forks, or -1 when none.
            /// </summary>
            public int Carrying = -1;
            /// <summary>
            /// Facing as +1 (right) or -1 (left); most drawings mirror by it.
            /// </summary>
            public float Face = 1f;
            /// <summary>
            /// Printer jam lasts until this time; InGrace reports it.
            /// </summary>
            public float JamUntil = -99f;
        }

        /// <summary>
        /// Display name for an effect id; values outside 2 to 12 give an empty string.
        /// </summary>
        internal static string NameOf(int total)
        {
            switch (total)
            {
                case Boss: return "BE THE BOSS";
                case Accordion: return "HUMAN ACCORDION";
                case Moon: return "THE MOON HAS FAVOURITES";
                case Trolley: return "SHOPPING TROLLEY";
                case Ducks: return "SUSPICIOUSLY MANY DUCKS";
                case Clown: return "EMERGENCY CLOWN";
                case Balloon: return "LEGALLY A BALLOON";
                case Fridge: return "SENTIENT FRIDGE";
                case Audience: return "LIVE STUDIO AUDIENCE";
                case Forklift: return "UNLICENSED FORKLIFT";
                case Printer: return "FINAL FORM: OFFICE PRINTER";
                default: return "";
            }
        }

        /// <summary>
        /// Sorts an effect into Good, Mixed or Bad; any id not listed, including values outside 2
        /// to 12, counts as Mixed.
        /// </summary>
        internal static int Category(int total)
        {
            switch (total)
            {
                case Boss:
                case Moon:
                case Ducks:
                    return Good;
                case Balloon:
                case Audience:
                case Printer:
                    return Bad;
                default:
                    return Mixed;
            }
        }

        /// <summary>
        /// Fetches the player's State, creating and storing a fresh one the first time.
        /// </summary>
        internal static State Of(int player)
        {
            State s;
            if (!States.TryGetValue(player, out s)) { s = new State(); States[player] = s; }
            return s;
        }
        /// <summary>
        /// Tests effect's bit in the applied mask; the Player overload returns false for null
        /// players and for players without state.
        /// </summary>
        internal static bool Has(State s, int effect) { return (s.Applied & (1 << effect)) != 0; }
        internal static bool Has(Player p, int effect)
        {
            State s;
            return p != null && States.TryGetValue(p.playerID, out s) && (s.Applied & (1 << effect)) != 0;
        }

        /// <summary>
        /// Builds the mask of effects the first min(copies, 4) rolls ask for. Rolls of 0 (not yet
        /// rolled) add nothing, and a repeated total sets the same bit once, so rolls 7, 7, 3 give
        /// (1&lt;&lt;7)|(1&lt;&lt;3) = 136 and only two effects.
        /// </summary>
        internal static int Wanted(State s, int copies)
        {
            int mask = 0;
            for (int c = 0; c < MaxCopies && c < copies; c++)
            {
                if (s.Rolls[c] >= Boss && s.Rolls[c] <= Printer) { mask |= 1 << s.Rolls[c]; }
            }
            return mask;
        }

        /// <summary>
        /// Held Wild Magic copies, capped at four to match Rolls.
        /// </summary>
        private static int Copies(Player p)
        {
            return System.Math.Min(MaxCopies, Loadout.Count(p, Stacks.WildMagic));
        }

        /// <summary>
        /// Only the authority rolls; Next(1, 7) gives 1 to 6, and the two dice go out in RPC_Roll,
        /// so every client stores the same result.
        /// </summary>
        internal static void RollFor(Player p, int copy)
        {
            if (!Util.IsAuthority()) { return; }
            if (_dice == null) { _dice = Presentation.Visuals.NewRandom(); }
            int a = _dice.Next(1, 7);
            int b = _dice.Next(1, 7);
            NetworkingManager.RPC(typeof(Wild), "RPC_Roll", new object[] { p.playerID, copy, a, b });
        }

        /// <summary>
        /// At round end every held copy rolls again, replacing the old results.
        /// </summary>
        internal static IEnumerator OnRoundEnd(IGameModeHandler gm)
        {
            try
            {
                RollAll(false);
            }
            catch (Exception e) { Guard.Warn("Wild Magic", e); }
            yield break;
        }

        /// <summary>
        /// At point start only copies with no roll yet get one, then each state's point-scoped
        /// parts are reset; an exception in RollAll skips the resets for that call.
        /// </summary>
        internal static IEnumerator OnPointStart(IGameModeHandler gm)
        {
            try
            {
                RollAll(true);
                foreach (var s in States.Values) { ResetPoint(s); }
                yield break;
            }
            catch (Exception e) { Guard.Warn("Wild Magic", e); }
        }

        /// <summary>
        /// Runs on the authority only, for players holding Wild Magic; onlyMissing limits it to
        /// copies whose roll is still 0.
        /// </summary>
        private static void RollAll(bool onlyMissing)
        {
            if (!Util.IsAuthority() || PlayerManager.instance == null || PlayerManager.instance.players == null) { return; }
            List<Player> players = PlayerManager.instance.players;
            for (int i = 0; i < players.Count; i++)
            {
                Player p = players[i];
                if (p == null || p.data == null || !Loadout.Has(p, Stacks.WildMagic)) { continue; }
                State s = Of(p.playerID); int copies = Copies(p);
                for (int c = 0; c < copies; c++) { if (!onlyMissing || s.Rolls[c] == 0) { RollFor(p, c); } }
            }
        }

        /// <summary>
        /// Runs on each client. A copy index outside 0 to 3 is dropped, the sum is clamped into 2
        /// to 12 (two dice can't leave that range), and Announce is set so the names show again.
        /// </summary>
        [UnboundLib.Networking.UnboundRPC]
        public static void RPC_Roll(int pid, int copy, int a, int b)
        {
            if (copy < 0 || copy >= MaxCopies) { return; }
            State s = Of(pid);
            int total = System.Math.Max(Boss, System.Math.Min(Printer, a + b));
            s.Rolls[copy] = total;
            s.Announce = true;
            Plugin.Log("Wild Magic: player " + pid + " copy " + (copy + 1) + " rolled " + a + " + " + b + " = " + total + ", " + NameOf(total));
        }

        /// <summary>
        /// Restores all three rocks and four ducks, empties the orbit list, pies, trail and ram
        /// times, drops any rider and clears printer, door and stretch timers. It does not restore
        /// the damage of bullets in the orbit list, which ReleaseOrbit would. HasLast = false makes
        /// Run reseed its previous-frame values.
        /// </summary>
        private static void ResetPoint(State s)
        {
            for (int i = 0; i < MoonRocks; i++) { s.Rock[i] = true; }
            for (int d = 0; d < DuckCount; d++) { s.Duck[d] = true; }
            s.Orbit.Clear();
            s.Pies.Clear();
            s.Trail.Clear();
            s.Rammed.Clear();
            s.Carrying = -1;
            s.Shots = 0;
            s.JamUntil = -99f;
            s.DoorUntil = -99f;
            s.StretchUntil = -99f;
            s.Roll_Vx = 0f;
            s.HasLast = false;
            if (s.Applied != 0) { s.Announce = true; }
        }

        /// <summary>
        /// Calls ConfigureMassAndSize on the stats by reflection after sizeMultiplier changes;
        /// while the lookup finds nothing, each call tries again and does nothing.
        /// </summary>
        internal static void Resize(CharacterStatModifiers stats)
        {
            if (_configure == null)
            {
                _configure = AccessTools.Method(typeof(CharacterStatModifiers), "ConfigureMassAndSize");
            }
            if (_configure != null)
            {
                _configure.Invoke(stats, null);
            }
        }

        /// <summary>
        /// Multipliers an effect puts on size, movement speed and health; effects not listed leave
        /// all three at 1.
        /// </summary>
        internal static void StatsFor(int effect, out float size, out float speed, out float health)
        {
            size = 1f;
            speed = 1f;
            health = 1f;
            switch (effect)
            {
                case Boss: size = BossSize; health = BossHealth; break;
                case Balloon: size = BalloonSize; break;
                case Fridge: speed = FridgeSpeed; health = FridgeHealth; break;
                case Printer: speed = PrinterSpeed; break;
            }
        }

        /// <summary>
        /// Multiplies the player's stats; passing the reciprocals undoes it. Health and maxHealth
        /// scale together, so Boss takes 60/100 to 300/500, and removing it divides back to 60/100.
        /// </summary>
        private static void Scale(Player p, float size, float speed, float health)
        {
            if (p == null || p.data == null) { return; }
            if (health != 1f) { p.data.maxHealth *= health; p.data.health *= health; }
            CharacterStatModifiers stats = p.data.stats;
            if (stats != null)
            {
                if (speed != 1f) { stats.movementSpeed *= speed; }
                // After changing sizeMultiplier, Resize makes the game apply the new size.
                if (size != 1f) { stats.sizeMultiplier *= size; Resize(stats); }
            }
        }

        /// <summary>
        /// Sets the effect's bit, restarts the announce delay and multiplies in the effect's stat
        /// changes.
        /// </summary>
        private static void Apply(Player p, State s, int effect)
        {
            float size, speed, health; StatsFor(effect, out size, out speed, out health); s.Applied |= 1 << effect;
            s.AppliedAt = Time.time; s.Announce = true; Scale(p, size, speed, health);
        }

        /// <summary>
        /// Clears the bit and divides the stats back out. It then destroys the effect's sprites by
        /// prefix, such as "9_" for Fridge, which leaves "12_" alone. Moon lets its bullets go with
        /// their damage restored but not fired, and Forklift drops its rider.
        /// </summary>
        private static void Remove(Player p, State s, int effect)
        {
            float size, speed, health; StatsFor(effect, out size, out speed, out health); s.Applied &= ~(1 << effect);
            Scale(p, 1f / size, 1f / speed, 1f / health); ClearSprites(s, effect + "_");
            if (effect == Moon) { ReleaseOrbit(s, new Vector2(0f, 0f), false); }
            if (effect == Forklift) { s.Carrying = -1; }
        }

        /// <summary>
        /// Undoes every applied effect before the player's cards come off and its stats are reset;
        /// Tick applies the effects again if the card is still held.
        /// </summary>
        internal static void Unapply(Player p)
        {
            State s;
            if (p == null || !States.TryGetValue(p.playerID, out s)) { return; }
            // Steps through effects 2 to 12 and calls Remove for each one whose bit is set.
            for (int e = Boss; e <= Printer; e++) { if (Has(s, e)) { Remove(p, s, e); } }
        }

        /// <summary>
        /// Jump multiplier from the applied mask. The factors multiply, so Trolley with Clown gives
        /// 0.6 × 1.6 = 0.96.
        /// </summary>
        internal static float JumpScale(int applied)
        {
            float mult = 1f;
            if ((applied & (1 << Trolley)) != 0) { mult *= TrolleyJump; }
            if ((applied & (1 << Clown)) != 0) { mult *= ClownJump; }
            if ((applied & (1 << Forklift)) != 0) { mult *= ForkJump; }
            return mult;
        }

        internal static float JumpScale(Player p)
        {
            State s;
            return p != null && States.TryGetValue(p.playerID, out s) ? JumpScale(s.Applied) : 1f;
        }

        /// <summary>
        /// Multiplier on knockback taken; Boss with Balloon gives 0.3 × 1.8 = 0.54.
        /// </summary>
        internal static float ForceScale(int applied)
        {
            float mult = 1f;
            if ((applied & (1 << Boss)) != 0) { mult *= BossForce; }
            if ((applied & (1 << Balloon)) != 0) { mult *= BalloonForce; }
            return mult;
        }

        /// <summary>
        /// Scales a knockback aimed at victim, finding the Player on the handler or a parent. It
        /// returns the force unchanged when there is no state or multiplier, and also on any
        /// exception.
        /// </summary>
        internal static Vector2 Force(HealthHandler victim, Vector2 force)
        {
            try
            {
                if (victim == null || States.Count == 0) { return force; }
                Player p = victim.GetComponent<Player>() ?? victim.GetComponentInParent<Player>();
                State s;
                float mult = p != null && States.TryGetValue(p.playerID, out s) ? ForceScale(s.Applied) : 1f; return mult == 1f ? force : force * mult;
            }
            catch { return force; }
        }

        /// <summary>
        /// Outgoing damage multiplier: 0.4 while the attacker has Printer, else 1.
        /// </summary>
        internal static float DamageScale(Player attacker) { return Has(attacker, Printer) ? PrinterDamage : 1f; }

        /// <summary>
        /// True if either of the two outside grace checks says so, or while this player's printer
        /// jam lasts.
        /// </summary>
        internal static bool InGrace(Player p)
        {
            if (Modes.Enemies.InGrace(p)) { return true; }
            if (Spells.BlocksFire(p)) { return true; }
            State s;
            return p != null && States.TryGetValue(p.playerID, out s) && Has(s, Printer) && Time.time < s.JamUntil;
        }

        /// <summary>
        /// Passes the hurt to Spells first, then plays the audience laugh at most once every 1.5 s
        /// for a player with Audience.
        /// </summary>
        internal static void OnHurt(Player victim)
        {
            Spells.OnHurt(victim);

            State s;
            if (victim == null || !States.TryGetValue(victim.playerID, out s) || !Has(s, Audience)) { return; }
            if (Time.time - s.LastLaugh < LaughGap) { return; }
            s.LastLaugh = Time.time; Sfx.Play(WildSound.Laugh, 0.4f);
        }

        /// <summary>
        /// Scans the scene for bullets at most once per frame, and reuses that array for every
        /// effect and player that asks during the same frame.
        /// </summary>
        internal static ProjectileHit[] Bullets()
        {
            if (_bulletsFrame != Time.frameCount)
            {
                _bulletsFrame = Time.frameCount; _bullets = UnityEngine.Object.FindObjectsOfType<ProjectileHit>();
            }
            return _bullets;
        }

        /// <summary>
        /// Runs each frame on every client. WildBlobs advance first; then, for each player, rolls
        /// are requested, the applied effects are brought in line with the rolls, names are
        /// announced and effects run. An exception for one player is logged and the loop moves on
        /// to the next.
        /// </summary>
        internal static void Tick()
        {
            WildBlobs.Tick();
            if (PlayerManager.instance == null || PlayerManager.instance.players == null) { return; }
            List<Player> players = PlayerManager.instance.players;
            string announce = null;
            for (int i = 0; i < players.Count; i++)
            {
                Player p = players[i];
                if (p == null || p.data == null) { continue; }
                try
                {
                    State s;
                    bool has = Loadout.Has(p, Stacks.WildMagic);
                    // A player without state and without the card is skipped; one with state but
                    // no card still goes through, so their effects get removed.
                    if (!States.TryGetValue(p.playerID, out s))
                    {
                        if (!has) { continue; }
                        s = Of(p.playerID);
                    }
                    // Copies of 0 make Wanted return 0, which removes every applied effect once
                    // the card is gone.
                    int copies = has ? Copies(p) : 0;
                    // The authority asks again for missing rolls at most every two seconds;
                    // AskedAt only moves when a request is actually sent.
                    if (has && Util.IsAuthority() && Time.time - s.AskedAt > 2f)
                    {
                        for (int c = 0; c < copies; c++)
                        {
                            if (s.Rolls[c] == 0) { s.AskedAt = Time.time; RollFor(p, c); }
                        }
                    }
                    int wanted = Wanted(s, copies);
                    // Effects that are no longer wanted are removed first; then wanted ones that
                    // aren't applied yet are added.
                    if (wanted != s.Applied)
                    {
                        for (int e = Boss; e <= Printer; e++)
                        {
                            if (Has(s, e) && (wanted & (1 << e)) == 0) { Remove(p, s, e); }
                        }
                        bool first = true;
                        for (int e = Boss; e <= Printer; e++)
                        {
                            if (!Has(s, e) && (wanted & (1 << e)) != 0)
                            {
                                // The first new effect triggers one ResetPoint, so rocks, ducks
                                // and timers start fresh before anything new runs.
                                if (first) { ResetPoint(s); first = false; }
                                Apply(p, s, e);
                            }
                        }
                    }
                    // Without the card the rolls go back to 0, so a card picked up later rolls
                    // fresh instead of bringing back old effects.
                    if (!has)
                    {
                        for (int c = 0; c < MaxCopies; c++) { s.Rolls[c] = 0; }
                        continue;
                    }
                    if (s.Applied == 0) { continue; }
                    bool battle = GameManager.instance != null && GameManager.instance.battleOngoing;
                    // The names wait until a battle is on or 1.5 s after the last Apply. All
                    // players' names join into one string such as "7: EMERGENCY CLOWN   9:
                    // SENTIENT FRIDGE".
                    if (s.Announce && (battle || Time.time - s.AppliedAt > 1.5f))
                    {
                        s.Announce = false;
                        for (int e = Boss; e <= Printer; e++)
                        {
                            if (Has(s, e)) { announce = (announce == null ? "" : announce + "   ") + e + ": " + NameOf(e); }
                        }
                    }
                    Run(p, s);
                }
                catch (Exception e) { Guard.Warn("Wild Magic", e); }
            }
            if (announce != null)
            {
                try
                {
                    // One screen text per frame for everyone; any exception from the UI is
                    // swallowed.
                    UIHandler.instance.DisplayScreenText(new Color(1f, 0.5f, 0.9f, 1f), announce, 1f);
                }
                catch { }
            }
        }

        /// <summary>
        /// Player scale from |localScale.x|, clamped to 0.6 to 4, so drawings and reaches stay
        /// within bounds.
        /// </summary>
        internal static float SizeOf(Player p)
        {
            return Mathf.Clamp(Mathf.Abs(p.transform.localScale.x), 0.6f, 4f);
        }

        /// <summary>
        /// Runs every applied effect for one player. dt is capped at 0.05 s, so a long frame can't
        /// throw movement far.
        /// </summary>
        private static void Run(Player p, State s)
        {
            bool alive = Util.Alive(p);
            bool mine = Util.IsMine(p);
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            Vector2 pos = p.transform.position;
            // First run after a reset: seeds the previous-frame values, with WasGrounded true so
            // this frame can't count as a landing.
            if (!s.HasLast)
            {
                s.HasLast = true;
                s.LastPos = pos;
                s.LastVel = mine ? Motion.Velocity(p) : new Vector2(0f, 0f);
                s.WasGrounded = true;
            }
            // While dead, all sprites are hidden and only LastPos follows, so the velocity
            // estimate doesn't jump on respawn.
            if (!alive)
            {
                HideSprites(s);
                s.LastPos = pos;
                return;
            }
            float size = SizeOf(p);
            Gun gun = Util.GunOf(p);
            // Remote players' velocity is estimated from the position change: 0.5 units in a 0.02
            // s frame is 25 units/s.
            Vector2 velocity = mine ? Motion.Velocity(p) : (pos - s.LastPos) * (1f / Mathf.Max(0.0001f, Time.deltaTime));
            bool grounded = Movement.Ground(p, Movement.GroundReach(p) + 0.15f);
            bool reloading = gun != null && gun.isReloading;
            // The owner faces where they aim once |aim.x| passes 0.15; other clients fall back to
            // the direction of travel above 1 unit/s.
            if (mine && gun != null)
            {
                Vector2 aim = Util.AimDirection(gun);
                if (Mathf.Abs(aim.x) > 0.15f) { s.Face = aim.x > 0f ? 1f : -1f; }
            }
            else if (Mathf.Abs(velocity.x) > 1f)
            {
                s.Face = velocity.x > 0f ? 1f : -1f;
            }
            for (int effect = Boss; effect <= Printer; effect++)
            {
                if (!Has(s, effect)) { continue; }
                // Set before each effect runs, so its sprite keys carry the effect's prefix.
                s.Current = effect;
                switch (effect)
                {
                    case Boss: RunBoss(p, s, mine, pos, size, grounded, gun); break;
                    case Accordion: RunAccordion(p, s, mine, pos, size, velocity); break;
                    case Moon: RunMoon(p, s, mine, pos, size, dt, gun); break;
                    case Trolley: RunTrolley(p, s, mine, pos, size, dt, grounded, velocity, gun, reloading); break;
                    case Ducks: RunDucks(p, s, mine, pos, size); break;
                    case Clown: RunClown(p, s, mine, pos, dt, grounded, velocity); break;
                    case Balloon: RunBalloon(p, s, mine, pos, size, dt, velocity); break;
                    case Fridge: RunFridge(p, s, mine, pos, size); break;
                    case Audience: RunAudience(p, s, mine, pos, size, reloading); break;
                    case Forklift: RunForklift(p, s, mine, pos, size, gun); break;
                    case Printer: RunPrinter(p, s, mine, pos, size, reloading); break;
                }
            }
            // Stored only after all effects have run, so every effect compares this frame against
            // the previous one.
            s.LastPos = pos;
            s.LastVel = mine ? Motion.Velocity(p) : velocity;
            s.WasGrounded = grounded;
            s.WasReloading = reloading;
        }

        /// <summary>
        /// Returns the renderer for this effect and key, and creates it again if it was never made
        /// or has been destroyed. Every call turns it on and sets its colour, so a sprite stays
        /// visible only while it is drawn each frame.
        /// </summary>
        private static SpriteRenderer Spr(State s, string key, Sprite sprite, Color colour, int order)
        {
            key = s.Current + "_" + key;
            SpriteRenderer renderer;
            if (!s.Sprites.TryGetValue(key, out renderer) || renderer == null)
            {
                renderer = Fx.MakeSprite("CGC_Wild_" + key, sprite, colour, order);
                s.Sprites[key] = renderer;
            }
            renderer.enabled = true;
            renderer.color = colour;
            return renderer;
        }

        /// <summary>
        /// A disc sprite centred at the point, with the given scale.
        /// </summary>
        private static void Dot(State s, string key, Vector2 at, float scale, Color colour, int order)
        {
            SpriteRenderer renderer = Spr(s, key, Fx.Disc, colour, order);
            renderer.transform.position = at;
            renderer.transform.localScale = Vector3.one * scale;
        }

        /// <summary>
        /// A pixel sprite stretched from a to b with the given width.
        /// </summary>
        private static void Line(State s, string key, Vector2 a, Vector2 b, float width, Color colour, int order)
        {
            Fx.PlaceLine(Spr(s, key, Fx.Pixel, colour, order), a, b, width);
        }

        /// <summary>
        /// Hides the current effect's sprite with this key, if one exists.
        /// </summary>
        private static void Off(State s, string key)
        {
            SpriteRenderer renderer;
            if (s.Sprites.TryGetValue(s.Current + "_" + key, out renderer) && renderer != null)
            {
                renderer.enabled = false;
            }
        }

        /// <summary>
        /// Hides every sprite this player has, whichever effect it belongs to.
        /// </summary>
        private static void HideSprites(State s)
        {
            foreach (SpriteRenderer renderer in s.Sprites.Values)
            {
                if (renderer != null) { renderer.enabled = false; }
            }
        }

        /// <summary>
        /// Hides only the sprites whose keys start with the prefix, such as "3_" for Accordion.
        /// </summary>
        private static void HideSprites(State s, string prefix)
        {
            foreach (KeyValuePair<string, SpriteRenderer> pair in s.Sprites)
            {
                if (pair.Value != null && pair.Key.StartsWith(prefix, StringComparison.Ordinal)) { pair.Value.enabled = false; }
            }
        }

        /// <summary>
        /// Destroys the game objects of matching sprites and removes their keys. The keys are
        /// gathered first because a Dictionary can't change while it is being enumerated.
        /// </summary>
        private static void ClearSprites(State s, string prefix)
        {
            List<string> gone = new List<string>();
            foreach (KeyValuePair<string, SpriteRenderer> pair in s.Sprites)
            {
                if (!pair.Key.StartsWith(prefix, StringComparison.Ordinal)) { continue; }
                if (pair.Value != null) { UnityEngine.Object.Destroy(pair.Value.gameObject); }
                gone.Add(pair.Key);
            }
            for (int i = 0; i < gone.Count; i++) { s.Sprites.Remove(gone[i]); }
        }

        /// <summary>
        /// Bullets with a PhotonView are neutralised through the Bipolar absorb RPC by view ID. The
        /// rest are neutralised here: zero damage, zero scale and zero velocity. A zero scale is
        /// what Hostile and the orbit pruning treat as gone.
        /// </summary>
        internal static void Absorb(ProjectileHit bullet)
        {
            PhotonView view = bullet.GetComponent<PhotonView>();
            if (view != null)
            {
                NetworkingManager.RPC(typeof(Bipolar), "RPCA_Absorb", new object[] { view.ViewID });
                return;
            }
            bullet.dealDamageMultiplierr = 0f;
            bullet.transform.localScale = Vector3.zero;
            MoveTransform move = bullet.GetComponent<MoveTransform>();
            if (move != null) { move.velocity = Vector3.zero; }
        }

        /// <summary>
        /// True for a bullet fired by an enemy of p that hasn't been absorbed (scale not zero).
        /// </summary>
        internal static bool Hostile(ProjectileHit bullet, Player p)
        {
            return bullet != null && bullet.ownPlayer != null && bullet.ownPlayer != p && Util.IsEnemy(p, bullet.ownPlayer)
                && bullet.transform.localScale.sqrMagnitude > 0.0001f;
        }

        /// <summary>
        /// Distance from a point to segment ab, projecting onto the segment and clamping t to 0..1.
        /// With a=(0,0) and b=(4,0), the point (2,1) gives t=0.5 and distance 1, and (6,0) clamps
        /// to t=1 and distance 2. A segment shorter than 0.01 counts as point a.
        /// </summary>
        internal static float DistanceToSegment(Vector2 point, Vector2 a, Vector2 b)
        {
            Vector2 span = b - a;
            float lengthSq = span.sqrMagnitude;
            float t = lengthSq < 0.0001f ? 0f : Mathf.Clamp01(Vector2.Dot(point - a, span) / lengthSq);
            return (point - (a + span * t)).magnitude;
        }

        /// <summary>
        /// Point at angle radians on a circle of the given radius around centre.
        /// </summary>
        internal static Vector2 Around(Vector2 centre, float radius, float angle)
        {
            return centre + new Vector2((float)System.Math.Cos(angle), (float)System.Math.Sin(angle)) * radius;
        }

        /// <summary>
        /// A three-dot crown is drawn on each client. Only the owner stomps, on the frame they
        /// land, if the last frame fell faster than 12 units/s and 0.5 s have passed since the last
        /// stomp.
        /// </summary>
        private static void RunBoss(Player p, State s, bool mine, Vector2 pos, float size, bool grounded, Gun gun)
        {
            Dot(s, "crownL", pos + new Vector2(-0.3f * size, 1.05f * size), 0.22f * size, new Color(1f, 0.82f, 0.2f, 1f), 9);
            Dot(s, "crownM", pos + new Vector2(0f, 1.15f * size), 0.26f * size, new Color(1f, 0.82f, 0.2f, 1f), 9);
            Dot(s, "crownR", pos + new Vector2(0.3f * size, 1.05f * size), 0.22f * size, new Color(1f, 0.82f, 0.2f, 1f), 9);
            if (!mine || !grounded || s.WasGrounded) { return; }
            if (s.LastVel.y > -BossStompFall || Time.time - s.LastStomp < 0.5f) { return; }
            s.LastStomp = Time.time;
            RaycastHit2D ground = Movement.Ground(p, Movement.GroundReach(p) + 2f);
            // Quake at the ground found within 2 units of the usual reach, or 0.9 × size below the
            // body when none is found.
            Vector2 at = ground ? ground.point : pos + new Vector2(0f, -0.9f * size);
            // Damage is half the bullet damage. The radius is 4 × size / 1.8, so a Boss at size
            // 1.8 shakes a radius of 4.
            NetworkingManager.RPC(typeof(Plunge), "RPCA_PlungeQuake", new object[] { p.playerID, at.x, at.y, Util.BulletDamage(gun) * BossStompDamage, BossStompRadius * size / BossSize });
        }

        /// <summary>
        /// Draws the stretched body while a stretch lasts and, on the owner, lets it catch bullets.
        /// It then plays accordion notes from how the player moves.
        /// </summary>
        private static void RunAccordion(Player p, State s, bool mine, Vector2 pos, float size, Vector2 velocity)
        {
            float packed = s.StretchUntil - Time.time;
            if (packed > 0f)
            {
                // t falls from 1 to 0 over the 0.4 s, so the head pulls back from StretchTo to the
                // body; 0.2 s left gives t = 0.5, halfway out.
                float t = Mathf.Clamp01(packed / AccordionTime);
                Vector2 ends = pos + (s.StretchTo - pos) * t;
                Color band = Util.ColourOf(p);
                Line(s, "body", pos, ends, 0.7f * size, band, 6);
                Vector2 d = ends - pos;
                float len = d.magnitude;
                // Unit normal to the body for the folds; a body almost zero in length uses
                // straight up.
                Vector2 n = len > 0.01f ? new Vector2(-d.y, d.x) * (1f / len) : new Vector2(0f, 1f);
                // Five fold lines, placed at 1/6 to 5/6 along the body.
                for (int i = 0; i < 5; i++)
                {
                    Vector2 fold = pos + d * ((i + 1) / 6f);
                    Line(s, "fold" + i, fold - n * (0.42f * size), fold + n * (0.42f * size), 0.07f, new Color(0f, 0f, 0f, 0.5f), 7);
                }
                Dot(s, "head", ends, 0.75f * size, band, 7);
                // The owner's client takes any enemy bullet within 0.45 × size of the body,
                // absorbs it and applies the shooter's bullet damage to this player, so the
                // stretched body can be hit.
                if (mine)
                {
                    foreach (ProjectileHit bullet in Bullets())
                    {
                        if (!Hostile(bullet, p) || DistanceToSegment(bullet.transform.position, pos, ends) > AccordionWidth * size)
                        {
                            continue;
                        }
                        Vector2 at = bullet.transform.position;
                        Player shooter = bullet.ownPlayer;
                        Absorb(bullet);
                        Util.Damage(p, Util.BulletDamage(Util.GunOf(shooter)), at, shooter);
                    }
                }
            }
            else
            {
                HideSprites(s, Accordion + "_");
            }
            // A note plays on a velocity change of more than 6, or on steady movement (|vx|+|vy| >
            // 3) every 0.45 s. Notes are never closer than 0.16 s, and the pitch drops to 0.84
            // when moving left.
            float speed = Mathf.Abs(velocity.x) + Mathf.Abs(velocity.y);
            float accel = (velocity - s.LastVel).magnitude;
            if ((accel > 6f || (speed > 3f && Time.time - s.LastNote > 0.45f)) && Time.time - s.LastNote > 0.16f)
            {
                s.LastNote = Time.time; Sfx.PlayPitched(WildSound.Accordion, 0.16f, velocity.x >= 0f ? 1f : 0.84f);
            }
        }

        /// <summary>
        /// Starts the 0.4 s stretch drawing toward (x, y) on this client and moves the networked
        /// bullet there; viewId -1 means a local bullet the caller already moved. Calls Wire.Echo
        /// reports for pid are ignored.
        /// </summary>
        [UnboundLib.Networking.UnboundRPC]
        public static void RPC_Stretch(int pid, int viewId, float x, float y)
        {
            if (Wire.Echo(pid)) { return; }
            State s = Of(pid);
            s.StretchTo = new Vector2(x, y);
            s.StretchUntil = Time.time + AccordionTime;
            PhotonView view = viewId >= 0 ? PhotonView.Find(viewId) : null;
            if (view != null) { view.transform.position = new Vector3(x, y, 0f); }
        }

        /// <summary>
        /// Rotates the three rocks and lets them absorb bullets. It steers captured bullets around
        /// the player and asks for their release when they are too old or too many.
        /// </summary>
        private static void RunMoon(Player p, State s, bool mine, Vector2 pos, float size, float dt, Gun gun)
        {
            s.Spin += dt;
            ProjectileHit[] bullets = mine ? Bullets() : null;
            for (int i = 0; i < MoonRocks; i++)
            {
                string name = "rock" + i;
                if (!s.Rock[i])
                {
                    Off(s, name);
                    // A broken rock only comes back through its owner, who flags it up and tells
                    // the other clients with RPC_Part.
                    if (mine && Time.time >= s.RockBack[i])
                    {
                        s.Rock[i] = true;
                        NetworkingManager.RPC(typeof(Wild), "RPC_Part", new object[] { p.playerID, Moon, i, true });
                    }
                    continue;
                }
                // Rocks sit 2π/3 apart and turn at 2.5 rad per second of Spin; rock 1 runs about
                // 2.09 rad ahead of rock 0.
                Vector2 rock = Around(pos, MoonRockRadius * size, s.Spin * MoonRockSpin + i * Mathf.PI * 2f / MoonRocks);
                Dot(s, name, rock, 0.55f * size, new Color(0.62f, 0.64f, 0.7f, 1f), 8);
                if (mine)
                {
                    for (int b = 0; b < bullets.Length; b++)
                    {
                        // One bullet per rock per frame: it is absorbed, the rock breaks for 6 s
                        // and the other clients are told.
                        if (Hostile(bullets[b], p) && ((Vector2)bullets[b].transform.position - rock).magnitude < 0.6f * size)
                        {
                            Absorb(bullets[b]);
                            s.RockBack[i] = Time.time + MoonRockBack; s.Rock[i] = false;
                            NetworkingManager.RPC(typeof(Wild), "RPC_Part", new object[] { p.playerID, Moon, i, false });
                            break;
                        }
                    }
                }
            }

            float oldestAge = 0f;
            // Walks backward so it can remove entries; bullets that are destroyed, have no
            // MoveTransform or have been absorbed drop out.
            for (int i = s.Orbit.Count - 1; i >= 0; i--)
            {
                Orbiter orb = s.Orbit[i];
                if (orb.Bullet == null || orb.Move == null || orb.Bullet.transform.localScale.sqrMagnitude < 0.0001f)
                {
                    s.Orbit.RemoveAt(i); continue;
                }
                orb.Since += dt;
                // Speed is set on the first frame held: the bullet's own speed if above 5 units/s,
                // otherwise 55.
                if (orb.Speed <= 0f)
                {
                    float carried = ((Vector2)orb.Move.velocity).magnitude;
                    orb.Speed = carried > 5f ? carried : 55f;
                }
                orb.Angle += MoonOrbitSpin * dt;
                Vector2 point = Around(pos, MoonOrbitRadius * size, orb.Angle);
                // Velocity steers toward the next point on the circle with a gain of 20, so a
                // point 0.5 units away gives 10 units/s.
                orb.Move.velocity = (point - (Vector2)orb.Bullet.transform.position) * 20f;
                if (mine) { RideSafe.Hold(orb.Bullet, p); }
                // A release is asked for once the oldest orbiting bullet is over 2.5 seconds old, or
                // once eight bullets are held.
                oldestAge = Mathf.Max(oldestAge, orb.Since);
            }

            // Let them go after a while, or once the orbit is full.
            if (mine && s.Orbit.Count > 0 && (oldestAge > MoonHold || s.Orbit.Count >= MoonMaxOrbit))
            {
                // The release only goes out with a gun to aim with; without one the bullets keep
                // circling.
                if (gun != null)
                {
                    Vector2 dir = Util.AimDirection(gun);
                    NetworkingManager.RPC(typeof(Wild), "RPC_Release", new object[] { p.playerID, dir.x, dir.y });
                }
            }
        }

        /// <summary>
        /// Restores each live bullet's saved damage; when fire is set it launches it along dir at
        /// its captured speed, but at least 40. The list is emptied in either case.
        /// </summary>
        private static void ReleaseOrbit(State s, Vector2 dir, bool fire)
        {
            for (int i = 0; i < s.Orbit.Count; i++)
            {
                Orbiter orb = s.Orbit[i];
                if (orb.Bullet == null || orb.Move == null) { continue; }
                if (orb.Hit != null) { orb.Hit.dealDamageMultiplierr = orb.Saved; }
                if (fire) { orb.Move.velocity = dir * Mathf.Max(40f, orb.Speed); }
            }
            s.Orbit.Clear();
        }

        /// <summary>
        /// Holds a bullet in the orbit. Each new bullet starts 0.8 rad further round than the one
        /// before, and its damage is saved and set to 0 while it circles. A shot without
        /// MoveTransform isn't added and keeps its damage.
        /// </summary>
        private static void AddOrbit(State s, GameObject shot)
        {
            if (shot == null) { return; }
            Orbiter orb = new Orbiter();
            orb.Bullet = shot;
            orb.Move = shot.GetComponent<MoveTransform>();
            orb.Hit = shot.GetComponent<ProjectileHit>();
            if (orb.Move == null) { return; }
            orb.Angle = s.Orbit.Count * 0.8f;
            if (orb.Hit != null) { orb.Saved = orb.Hit.dealDamageMultiplierr; orb.Hit.dealDamageMultiplierr = 0f; }
            s.Orbit.Add(orb);
        }

        /// <summary>
        /// Adds the networked bullet with this view ID to the player's orbit on each client, unless
        /// Wire.Echo reports the view.
        /// </summary>
        [UnboundLib.Networking.UnboundRPC]
        public static void RPC_Orbit(int pid, int viewId)
        {
            PhotonView view = PhotonView.Find(viewId);
            if (view != null && !Wire.Echo(view))
            {
                AddOrbit(Of(pid), view.gameObject);
            }
        }

        /// <summary>
        /// Launches the orbit on each client; a near-zero direction falls back to the right.
        /// </summary>
        [UnboundLib.Networking.UnboundRPC]
        public static void RPC_Release(int pid, float x, float y)
        {
            Vector2 dir = new Vector2(x, y);
            if (dir.sqrMagnitude < 0.0001f) { dir = new Vector2(1f, 0f); }
            ReleaseOrbit(Of(pid), dir.normalized, true);
            Sfx.Play(Sfx.CounterRelease, 0.3f);
        }

        /// <summary>
        /// Sets whether a rock or duck is there on each client; indexes out of range are ignored.
        /// </summary>
        [UnboundLib.Networking.UnboundRPC]
        public static void RPC_Part(int pid, int effect, int index, bool alive)
        {
            State s = Of(pid);
            Player p = Util.PlayerById(pid);
            if (effect == Moon && index >= 0 && index < MoonRocks)
            {
                // The owner has already set the flag before sending, so a changed-flag test alone
                // would skip its own burst; IsMine makes the owner play it too.
                bool changed = s.Rock[index] != alive || Util.IsMine(p);
                s.Rock[index] = alive;
                if (!alive && p != null && changed)
                {
                    Fx.Burst(p.transform.position, 1.2f, new Color(0.7f, 0.72f, 0.8f, 0.8f));
                    Sfx.Play(Sfx.PlungeClang, 0.3f);
                }
            }
            if (effect == Ducks && index >= 0 && index < DuckCount)
            {
                s.Duck[index] = alive;
                if (!alive) { Sfx.PlayPitched(WildSound.Quack, 0.35f, 0.8f); }
            }
        }

        /// <summary>
        /// Moves vx toward input × topSpeed: by 40·dt when speeding up, by 10·dt when pushing
        /// against the current motion, and toward 0 by 4·dt with no input. With vx=10, top 30 and
        /// dt 0.02: input 1 gives 10.8, input -1 gives 9.8, no input gives 9.92.
        /// </summary>
        internal static float TrolleyVx(float vx, float input, float topSpeed, float dt)
        {
            if (Mathf.Abs(input) > 0.1f)
            {
                bool braking = vx * input < 0f;
                return Mathf.MoveTowards(vx, input * topSpeed, (braking ? TrolleyBrake : TrolleyAccel) * dt);
            }
            return Mathf.MoveTowards(vx, 0f, TrolleyCoast * dt);
        }

        /// <summary>
        /// Draws the trolley with its handle behind the facing direction. On the owner it drives
        /// horizontal speed on the ground, rams enemies and throws groceries when a reload begins.
        /// </summary>
        private static void RunTrolley(Player p, State s, bool mine, Vector2 pos, float size, float dt, bool grounded, Vector2 velocity, Gun gun, bool reloading)
        {
            Vector2 basket = pos + new Vector2(0f, -0.75f * size);
            Line(s, "basket", basket + new Vector2(-0.8f * size, 0f), basket + new Vector2(0.8f * size, 0f), 0.16f, new Color(0.75f, 0.78f, 0.85f, 1f), 8);
            Line(s, "handle", basket + new Vector2(-0.8f * size * s.Face, 0f), basket + new Vector2(-1.05f * size * s.Face, 0.7f * size), 0.12f, new Color(0.9f, 0.25f, 0.25f, 1f), 8);
            Dot(s, "wheelA", basket + new Vector2(-0.55f * size, -0.22f * size), 0.26f * size, new Color(0.15f, 0.15f, 0.18f, 1f), 8);
            Dot(s, "wheelB", basket + new Vector2(0.55f * size, -0.22f * size), 0.26f * size, new Color(0.15f, 0.15f, 0.18f, 1f), 8);
            if (!mine) { return; }
            if (grounded)
            {
                // If the body now moves at less than half the rolled speed while rolling faster
                // than 5, the rolled speed drops to match, so something that slowed the body isn't
                // undone.
                if (Mathf.Abs(velocity.x) < Mathf.Abs(s.Roll_Vx) * 0.5f && Mathf.Abs(s.Roll_Vx) > 5f) { s.Roll_Vx = velocity.x; }
                s.Roll_Vx = TrolleyVx(s.Roll_Vx, Movement.SideInput(p), TrolleySpeed * Movement.SpeedStat(p), dt);
                Motion.SetVelocity(p, new Vector2(s.Roll_Vx, velocity.y));
            }
            else
            {
                // In the air the trolley doesn't drive; its speed follows the body so landing
                // carries on from there.
                s.Roll_Vx = velocity.x;
            }
            // From 12 units/s, each enemy within 1.3 × size is rammed at most once every 0.7 s.
            // power = speed/30, so at 18 units/s power is 0.6: damage 0.6 × 0.6 = 0.36 of bullet
            // damage and a push of 3600.
            if (Mathf.Abs(s.Roll_Vx) >= TrolleyRamSpeed && PlayerManager.instance != null)
            {
                List<Player> players = PlayerManager.instance.players;
                for (int i = 0; i < players.Count; i++)
                {
                    Player other = players[i];
                    if (other == null || other == p || !Util.Alive(other) || !Util.IsEnemy(p, other)) { continue; }
                    float last;
                    if (s.Rammed.TryGetValue(other.playerID, out last) && Time.time - last < 0.7f) { continue; }
                    Vector2 gap = (Vector2)other.transform.position - pos;
                    if (gap.magnitude > 1.3f * size) { continue; }
                    s.Rammed[other.playerID] = Time.time;
                    float power = Mathf.Clamp01(Mathf.Abs(s.Roll_Vx) / TrolleySpeed);
                    Stat.Hit(p, other, Util.BulletDamage(gun) * TrolleyRamDamage * power, pos);
                    Vector2 shove = new Vector2(s.Roll_Vx > 0f ? 1f : -1f, 0.5f);
                    Util.Push(other, shove.normalized * 6000f * power, 0.4f);
                    Fx.Burst(other.transform.position, 1.4f, new Color(1f, 1f, 1f, 0.9f));
                }
            }
            // Fires on the frame a reload starts. The seed is the frame count mod 100000, so each
            // client's generator gives the same spread.
            if (reloading && !s.WasReloading)
            {
                NetworkingManager.RPC(typeof(Wild), "RPC_Groceries", new object[] { p.playerID, Time.frameCount % 100000, pos.x, pos.y + 0.4f, Util.BulletDamage(gun) * GroceryDamage });
            }
        }

        /// <summary>
        /// Spawns count = 6 + shots − 1 blobs, capped at 12 (3 shots give 8), fanning upward at 0.6
        /// to 2.5 rad and 9 to 18 units/s, in red, green and yellow in turn.
        /// </summary>
        [UnboundLib.Networking.UnboundRPC]
        public static void RPC_Groceries(int pid, int seed, float x, float y, float damage)
        {
            Player p = Util.PlayerById(pid);
            System.Random random = new System.Random(seed);
            int count = System.Math.Min(12, GroceryCount + Stat.Shots(p) - 1);
            for (int i = 0; i < count; i++)
            {
                float angle = 0.6f + 1.9f * (float)random.NextDouble();
                float speed = 9f + 9f * (float)random.NextDouble();
                Color colour = i % 3 == 0 ? new Color(0.95f, 0.3f, 0.25f, 1f) : i % 3 == 1 ? new Color(0.45f, 0.85f, 0.35f, 1f) : new Color(1f, 0.8f, 0.3f, 1f);
                WildBlobs.Spawn(p, new Vector2(x, y), new Vector2((float)System.Math.Cos(angle), (float)System.Math.Sin(angle)) * speed, 30f, true, 3.5f, 0.3f, damage, colour);
            }
            Sfx.Play(Sfx.DudPop, 0.3f);
        }

        /// <summary>
        /// The trail gets a point every 0.05 s, so duck i looks back (i+1) × 0.25 / 0.05 points,
        /// about 5, 10, 15 and 20 once truncated to int. While the trail is shorter, the duck sits
        /// 0.9 × (i+1) behind the facing direction. Each duck sits 0.45 × size lower.
        /// </summary>
        private static Vector2 DuckAt(State s, int index, Vector2 pos, float size)
        {
            int back = (int)((index + 1) * DuckGap / 0.05f);
            return (s.Trail.Count > back ? s.Trail[s.Trail.Count - 1 - back] : pos + new Vector2(-0.9f * (index + 1) * s.Face, 0f)) + new Vector2(0f, -0.45f * size);
        }

        /// <summary>
        /// Records the trail, keeping the newest 40 points, and draws every duck still there. On
        /// the owner, each duck absorbs at most one bullet per frame, then is gone until
        /// ResetPoint.
        /// </summary>
        private static void RunDucks(Player p, State s, bool mine, Vector2 pos, float size)
        {
            if (Time.time >= s.TrailAt) { s.TrailAt = Time.time + 0.05f; s.Trail.Add(pos); if (s.Trail.Count > 40) { s.Trail.RemoveAt(0); } }
            ProjectileHit[] bullets = mine ? Bullets() : null;
            for (int i = 0; i < DuckCount; i++)
            {
                if (!s.Duck[i]) { Off(s, "duck" + i); Off(s, "beak" + i); continue; }
                Vector2 duck = DuckAt(s, i, pos, size);
                Dot(s, "duck" + i, duck, 0.5f, new Color(1f, 0.86f, 0.2f, 1f), 8);
                Dot(s, "beak" + i, duck + new Vector2(0.28f * s.Face, 0.02f), 0.2f, new Color(1f, 0.55f, 0.1f, 1f), 9);
                if (mine)
                {
                    for (int b = 0; b < bullets.Length; b++)
                    {
                        if (Hostile(bullets[b], p) && ((Vector2)bullets[b].transform.position - duck).magnitude < 0.6f)
                        {
                            Absorb(bullets[b]);
                            Fx.Burst(duck, 0.9f, new Color(1f, 0.9f, 0.4f, 0.9f));
                            s.Duck[i] = false;
                            NetworkingManager.RPC(typeof(Wild), "RPC_Part", new object[] { p.playerID, Ducks, i, false });
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each duck still there fires one blob along the aim at 60 × the bullet-speed stat. The
        /// damage, already scaled by shot count by the sender, is the same on every client.
        /// </summary>
        [UnboundLib.Networking.UnboundRPC]
        public static void RPC_DuckShots(int pid, float dx, float dy, float damage)
        {
            Player p = Util.PlayerById(pid);
            State s = Of(pid);
            if (p == null) { return; }
            Vector2 pos = p.transform.position;
            float size = SizeOf(p);
            Vector2 aim = new Vector2(dx, dy);
            bool any = false;
            for (int i = 0; i < DuckCount; i++)
            {
                if (!s.Duck[i]) { continue; }
                any = true;
                WildBlobs.Spawn(p, DuckAt(s, i, pos, size), aim * (DuckShotSpeed * Stat.BulletSpeed(p)), 0f, false, 1.2f, 0.16f, damage, new Color(1f, 0.9f, 0.4f, 1f));
            }
            if (any) { Sfx.PlayPitched(WildSound.Quack, 0.25f, 1f + 0.1f * (Time.frameCount % 3)); }
        }

        /// <summary>
        /// In the air, a change that goes the way the input points is limited to 12·dt; other
        /// changes pass through. With before 2, now 8, input 1 and dt 0.02, the result is 2.24.
        /// </summary>
        internal static float ClownAir(float before, float now, float input, float dt)
        {
            float change = now - before;
            if (Mathf.Abs(input) > 0.1f && change * input > 0f)
            {
                return Mathf.MoveTowards(before, now, ClownAirAccel * dt);
            }
            return now;
        }

        /// <summary>
        /// Draws the red nose. On the owner, landing from a fall faster than 14 units/s bounces
        /// back 60% of that fall (−20 becomes +12), and any landing honks.
        /// </summary>
        private static void RunClown(Player p, State s, bool mine, Vector2 pos, float dt, bool grounded, Vector2 velocity)
        {
            Dot(s, "nose", pos + new Vector2(0.35f * s.Face, 0.05f), 0.3f, new Color(1f, 0.15f, 0.2f, 1f), 9);
            if (!mine) { return; }
            if (grounded && !s.WasGrounded && s.LastVel.y < -ClownBounceFall)
            {
                Motion.SetVelocity(p, new Vector2(velocity.x, -s.LastVel.y * ClownBounce));
                Motion.Grounded(p);
                NetworkingManager.RPC(typeof(Wild), "RPC_Sound", new object[] { p.playerID, 0 });
                return;
            }
            if (grounded && !s.WasGrounded)
            {
                NetworkingManager.RPC(typeof(Wild), "RPC_Sound", new object[] { p.playerID, 0 });
                return;
            }
            if (!grounded)
            {
                float vx = ClownAir(s.LastVel.x, velocity.x, Movement.SideInput(p), dt);
                if (vx != velocity.x) { Motion.SetVelocity(p, new Vector2(vx, velocity.y)); }
            }
        }

        /// <summary>
        /// Turns the networked bullet into a pie on each client, unless Wire.Echo reports the view.
        /// </summary>
        [UnboundLib.Networking.UnboundRPC]
        public static void RPC_Pie(int pid, int viewId)
        {
            PhotonView view = PhotonView.Find(viewId);
            if (view != null && !Wire.Echo(view))
            {
                MakePie(Of(pid), view.gameObject);
            }
        }

        /// <summary>
        /// Cuts the bullet's damage to 30% and records it as a pie, so OnBulletHit gives it the
        /// burst and knockback, and puts a cream disc on it. Bullets without ProjectileHit only get
        /// the pie look.
        /// </summary>
        private static void MakePie(State s, GameObject bullet)
        {
            ProjectileHit hit = bullet.GetComponent<ProjectileHit>();
            if (hit == null)
            {
                Presentation.Visuals.PieProjectile(bullet);
                return;
            }
            hit.dealDamageMultiplierr *= PieDamage;
            s.Pies.Add(hit.GetInstanceID());
            SpriteRenderer cream = Fx.MakeSprite("CGC_Wild_Pie", Fx.Disc, new Color(1f, 0.98f, 0.9f, 1f), 9);
            cream.transform.SetParent(bullet.transform, false);
            cream.transform.localScale = Vector3.one * 0.9f;
            Presentation.Visuals.PieProjectile(bullet);
        }

        /// <summary>
        /// Spells get the hit first in their own try, so an exception there doesn't stop pie
        /// handling. Removing the instance ID means each pie bursts once. Knockback is applied only
        /// from the owner's client, to an enemy that didn't block, along the bullet's velocity
        /// tilted up by 0.35.
        /// </summary>
        internal static void OnBulletHit(ProjectileHit ph, Vector2 point, Player victim, bool blocked)
        {
            try
            {
                Spells.OnBulletHit(ph, point, victim, blocked);
            }
            catch (Exception e) { Guard.Warn("Spell cards", e); }
            try
            {
                if (ph == null || ph.ownPlayer == null || States.Count == 0) { return; }
                State s;
                if (!States.TryGetValue(ph.ownPlayer.playerID, out s) || !s.Pies.Remove(ph.GetInstanceID())) { return; }
                Fx.Burst(point, 1.6f, new Color(1f, 0.98f, 0.9f, 0.95f));
                Perks.Sparks(point, Vector2.up, new Color(1f, 0.98f, 0.9f, 1f), 180f, 3f, 9f, 10, 0.5f, 0.12f, 18f);
                Sfx.Play(Sfx.DudPop, 0.4f);
                if (victim == null || blocked || !Util.IsMine(ph.ownPlayer) || !Util.IsEnemy(ph.ownPlayer, victim)) { return; }
                MoveTransform move = ph.GetComponent<MoveTransform>();
                Vector2 dir = move != null ? (Vector2)move.velocity : (Vector2)victim.transform.position - (Vector2)ph.ownPlayer.transform.position;
                if (dir.sqrMagnitude < 0.0001f) { dir = new Vector2(1f, 0f); }
                Util.Push(victim, (dir.normalized + new Vector2(0f, 0.35f)).normalized * PieKnock, 0.6f);
            }
            catch (Exception e) { Guard.Warn("Wild Magic pie", e); }
        }

        /// <summary>
        /// Below 2.5 units/s upward, vy rises by 18·dt and stops at 2.5; with vy −5 and dt 0.02 it
        /// becomes −4.64. Faster upward motion is left alone.
        /// </summary>
        internal static float BalloonVy(float vy, float dt) { return vy < BalloonRise ? Mathf.Min(BalloonRise, vy + BalloonLift * dt) : vy; }

        /// <summary>
        /// Draws the string. The owner floats up only while below a ceiling 4 units under the top
        /// of the camera view, which is 100 when no camera is found.
        /// </summary>
        private static void RunBalloon(Player p, State s, bool mine, Vector2 pos, float size, float dt, Vector2 velocity)
        {
            Line(s, "string", pos + new Vector2(0f, -0.85f * size), pos + new Vector2(0.15f, -1.7f * size), 0.05f, new Color(1f, 1f, 1f, 0.7f), 6);
            if (!mine) { return; }
            Camera cam = Modes.Enemies.Cam();
            float ceiling = cam != null ? cam.transform.position.y + Mathf.Max(5f, cam.orthographicSize) - 4f : 100f;
            if (pos.y < ceiling)
            {
                float vy = BalloonVy(velocity.y, dt);
                if (vy != velocity.y) { Motion.SetVelocity(p, new Vector2(velocity.x, vy)); }
            }
        }

        /// <summary>
        /// Draws the handle, and for 2 s after a block the door on the DoorDir side. On the owner,
        /// any enemy bullet inside the door's 0.55 × 1.3 (times size) box is absorbed and clangs on
        /// every client.
        /// </summary>
        private static void RunFridge(Player p, State s, bool mine, Vector2 pos, float size)
        {
            Line(s, "handle", pos + new Vector2(0.55f * size * s.Face, -0.3f * size), pos + new Vector2(0.55f * size * s.Face, 0.3f * size), 0.08f, new Color(0.85f, 0.88f, 0.92f, 1f), 9);
            if (Time.time >= s.DoorUntil)
            {
                Off(s, "door");
                Off(s, "doorEdge");
                return;
            }
            Vector2 door = pos + new Vector2(1.2f * size * s.DoorDir, 0f);
            Vector2 top = door + new Vector2(0f, 1.25f * size);
            Vector2 bottom = door + new Vector2(0f, -1.25f * size);
            Line(s, "door", bottom, top, 0.4f * size, new Color(0.92f, 0.95f, 1f, 0.95f), 8);
            Line(s, "doorEdge", bottom + new Vector2(0.2f * size * s.DoorDir, 0f), top + new Vector2(0.2f * size * s.DoorDir, 0f), 0.08f, new Color(0.55f, 0.75f, 0.9f, 1f), 9);
            if (!mine) { return; }
            foreach (ProjectileHit bullet in Bullets())
            {
                if (!Hostile(bullet, p)) { continue; }
                Vector2 gap = (Vector2)bullet.transform.position - door;
                if (Mathf.Abs(gap.x) > 0.55f * size || Mathf.Abs(gap.y) > 1.3f * size) { continue; }
                Vector2 at = bullet.transform.position;
                Absorb(bullet);
                NetworkingManager.RPC(typeof(Plunge), "RPCA_PlungeClang", new object[] { at.x, at.y });
            }
        }

        /// <summary>
        /// Opens the door on each client toward the sign of dir, for two seconds.
        /// </summary>
        [UnboundLib.Networking.UnboundRPC]
        public static void RPC_Door(int pid, float dir)
        {
            State s = Of(pid);
            s.DoorDir = dir >= 0f ? 1f : -1f;
            s.DoorUntil = Time.time + FridgeDoor;
        }

        /// <summary>
        /// Draws a spotlight pool and beam on each client. On the owner's client, the frame a
        /// reload finishes sets the owner's Perks Dud flag.
        /// </summary>
        private static void RunAudience(Player p, State s, bool mine, Vector2 pos, float size, bool reloading)
        {
            SpriteRenderer pool = Spr(s, "pool", Fx.Glow, new Color(1f, 0.97f, 0.75f, 0.3f), 3);
            pool.transform.position = pos;
            pool.transform.localScale = Vector3.one * 5.5f * size;
            Fx.PlaceLine(Spr(s, "beam", Fx.SoftLine, new Color(1f, 0.97f, 0.75f, 0.14f), 3), pos + new Vector2(2.5f, 14f), pos, 2.4f * size);
            if (mine && s.WasReloading && !reloading)
            {
                Perks.Of(p).Dud = true;
            }
        }

        /// <summary>
        /// Point in front of the player where a carried rider is held.
        /// </summary>
        private static Vector2 ForkPoint(Vector2 pos, float size, float face)
        {
            return pos + new Vector2(1.5f * size * face, 0.35f * size);
        }

        /// <summary>
        /// Draws the forks and mast. While carrying, the rider's client pulls them to the fork
        /// point; once CarryUntil passes, the driver asks for a throw along the aim. Otherwise the
        /// owner looks for an enemy to pick up.
        /// </summary>
        private static void RunForklift(Player p, State s, bool mine, Vector2 pos, float size, Gun gun)
        {
            Vector2 root = pos + new Vector2(0.5f * size * s.Face, -0.55f * size);
            Vector2 tip = root + new Vector2(1.4f * size * s.Face, 0f);
            Line(s, "forkA", root, tip, 0.12f, new Color(0.95f, 0.75f, 0.15f, 1f), 8);
            Line(s, "forkB", root + new Vector2(0f, -0.2f * size), tip + new Vector2(0f, -0.2f * size), 0.12f, new Color(0.95f, 0.75f, 0.15f, 1f), 8);
            Line(s, "mast", root + new Vector2(0f, -0.3f * size), root + new Vector2(0f, 1.3f * size), 0.14f, new Color(0.3f, 0.32f, 0.36f, 1f), 8);
            if (s.Carrying >= 0)
            {
                Player rider = Util.PlayerById(s.Carrying);
                if (rider == null || !Util.Alive(rider))
                {
                    s.Carrying = -1;
                }
                else if (Util.IsMine(rider))
                {
                    Vector2 fork = ForkPoint(pos, size, s.Face);
                    // The carrier's velocity from its own movement, plus a pull of 14 × the gap to
                    // the fork, keeps the rider with a moving forklift.
                    Vector2 carrier = (pos - s.LastPos) * (1f / Mathf.Max(0.0001f, Time.deltaTime));
                    Motion.SetVelocity(rider, carrier + (fork - (Vector2)rider.transform.position) * 14f);
                    Motion.Grounded(rider);
                }
                if (mine && s.Carrying >= 0 && Time.time >= s.CarryUntil && gun != null)
                {
                    // Pushing CarryUntil on by 0.5 s limits throw requests to one every 0.5 s
                    // until RPC_Fork clears Carrying.
                    s.CarryUntil = Time.time + 0.5f;
                    Vector2 aim = Util.AimDirection(gun);
                    NetworkingManager.RPC(typeof(Wild), "RPC_Fork", new object[] { p.playerID, s.Carrying, false, aim.x * ForkThrow, aim.y * ForkThrow });
                }
                return;
            }
            // Pickup waits for the cooldown after a drop and for 0.5 s after a request.
            if (!mine || Time.time < s.ForkReady || Time.time < s.ForkAsked || PlayerManager.instance == null) { return; }
            List<Player> players = PlayerManager.instance.players;
            for (int i = 0; i < players.Count; i++)
            {
                Player other = players[i];
                if (other == null || other == p || !Util.Alive(other) || !Util.IsEnemy(p, other)) { continue; }
                Vector2 gap = (Vector2)other.transform.position - pos;
                // An enemy counts when 0.2 to 1.9 × size ahead in the facing direction and within
                // 1.2 × size vertically; only the first found is asked for.
                if (gap.x * s.Face < 0.2f || gap.x * s.Face > 1.9f * size || Mathf.Abs(gap.y) > 1.2f * size) { continue; }
                s.ForkAsked = Time.time + 0.5f;
                NetworkingManager.RPC(typeof(Wild), "RPC_Fork", new object[] { p.playerID, other.playerID, true, 0f, 0f });
                return;
            }
        }

        /// <summary>
        /// On each client on=true records the rider; the throw may come 1.1 s later. A release
        /// counts only for the current rider and starts the 2.5 s cooldown. A zero velocity drops
        /// the rider with no throw or damage. Otherwise the rider's client sets the throw velocity
        /// and the driver's client deals 0.3 of bullet damage.
        /// </summary>
        [UnboundLib.Networking.UnboundRPC]
        public static void RPC_Fork(int pid, int riderId, bool on, float vx, float vy)
        {
            State s = Of(pid);
            Player rider = Util.PlayerById(riderId);
            if (on)
            {
                s.Carrying = riderId;
                s.CarryUntil = Time.time + ForkCarry;
                Sfx.Play(Sfx.RideMount, 0.3f);
                return;
            }
            if (s.Carrying != riderId) { return; }
            s.Carrying = -1;
            s.ForkReady = Time.time + ForkCooldown;
            if (rider == null || (vx == 0f && vy == 0f)) { return; }
            if (Util.IsMine(rider)) { Motion.SetVelocity(rider, new Vector2(vx, vy)); }
            Player driver = Util.PlayerById(pid);
            if (driver != null && Util.IsMine(driver))
            {
                Stat.Hit(driver, rider, Util.BulletDamage(Util.GunOf(driver)) * ForkDamage, driver.transform.position);
            }
            Fx.Burst(rider.transform.position, 1.5f, new Color(1f, 0.85f, 0.3f, 0.9f));
            Sfx.Play(Sfx.HammerSwing, 0.35f);
        }

        /// <summary>
        /// While jammed, a red light blinks six times a second (Time × 6 mod 1 under 0.5). On the
        /// owner, finishing a reload clears the jam and the volley count and plays the error sound
        /// on every client.
        /// </summary>
        private static void RunPrinter(Player p, State s, bool mine, Vector2 pos, float size, bool reloading)
        {
            // The wheels, so it reads as the cart, and a pale square tray.
            Dot(s, "wheelA", pos + new Vector2(-0.4f * size, -0.95f * size), 0.2f * size, new Color(0.15f, 0.15f, 0.18f, 1f), 8);
            Dot(s, "wheelB", pos + new Vector2(0.4f * size, -0.95f * size), 0.2f * size, new Color(0.15f, 0.15f, 0.18f, 1f), 8);
            Line(s, "tray", pos + new Vector2(0.3f * size * s.Face, 0.1f * size), pos + new Vector2(1f * size * s.Face, 0.1f * size), 0.1f, new Color(0.95f, 0.95f, 0.95f, 1f), 8);
            if (Time.time < s.JamUntil) { Dot(s, "light", pos + new Vector2(0f, 1.05f * size), 0.22f, new Color(1f, 0.2f, 0.15f, Time.time * 6f % 1f < 0.5f ? 1f : 0.3f), 9); }
            else { Off(s, "light"); }
            if (mine && s.WasReloading && !reloading)
            {
                s.JamUntil = -99f;
                s.Shots = 0;
                NetworkingManager.RPC(typeof(Wild), "RPC_Sound", new object[] { p.playerID, 1 });
            }
        }

        /// <summary>
        /// kind 0 honks, 1 plays the error sound, and 2 starts a 0.9 s jam on this client for pid;
        /// other values do nothing.
        /// </summary>
        [UnboundLib.Networking.UnboundRPC]
        public static void RPC_Sound(int pid, int kind)
        {
            if (kind == 0) { Sfx.PlayPitched(WildSound.Honk, 0.3f, 1f); }
            else if (kind == 1) { Sfx.Play(WildSound.Error, 0.35f); }
            else if (kind == 2) { Of(pid).JamUntil = Time.time + PrinterJam; Sfx.Play(Sfx.BeatMiss, 0.3f); }
        }

        /// <summary>
        /// Runs on the owner's client for top-level bullets, acting for each applied effect.
        /// Bullets less than 0.08 s apart count as one volley, so effects marked per volley fire
        /// once for a multi-bullet shot.
        /// </summary>
        internal static void OnBullet(Player owner, GameObject bullet, bool child)
        {
            State s;
            if (child || owner == null || bullet == null || !States.TryGetValue(owner.playerID, out s) || s.Applied == 0 || !Util.IsMine(owner)) { return; }
            int mask = s.Applied;
            bool newVolley = Time.time - s.LastShot > 0.08f;
            s.LastShot = Time.time;
            Gun gun = Util.GunOf(owner);
            PhotonView view = bullet.GetComponent<PhotonView>();
            Vector2 pos = owner.transform.position;
            Vector2 dir = gun != null ? Util.AimDirection(gun) : new Vector2(s.Face, 0f);
            for (int effect = Boss; effect <= Printer; effect++)
            {
                if ((mask & (1 << effect)) == 0) { continue; }
                switch (effect)
                {
                    case Accordion:
                    {
                        // Reach is 4 × the bullet-speed stat. A wall within reach + 0.4 shortens
                        // it to 0.5 before the hit, so a wall 2.5 away gives 2.0.
                        float reach = AccordionReach * Stat.BulletSpeed(owner);
                        RaycastHit2D wall = Physics2D.Raycast(pos, dir, reach + 0.4f, Util.GroundMask);
                        if (wall) { reach = Mathf.Max(0f, (wall.point - pos).magnitude - 0.5f); }
                        Vector2 head = pos + dir * reach;
                        if (view != null)
                        {
                            // Copies go into locals so the lambda keeps the values from this
                            // moment.
                            int ownerId = owner.playerID;
                            int viewId = view.ViewID;
                            Wire.Now(typeof(Wild), "RPC_Stretch", new object[] { ownerId, viewId, head.x, head.y }, () => RPC_Stretch(ownerId, viewId, head.x, head.y));
                        }
                        else
                        {
                            bullet.transform.position = head;
                            RPC_Stretch(owner.playerID, -1, head.x, head.y);
                        }
                        break;
                    }
                    case Moon:
                        if (view != null)
                        {
                            Wire.Now(typeof(Wild), "RPC_Orbit", new object[] { owner.playerID, view.ViewID }, () => AddOrbit(s, bullet));
                        }
                        else
                        {
                            AddOrbit(s, bullet);
                        }
                        break;
                    case Ducks:
                        if (newVolley)
                        {
                            NetworkingManager.RPC(typeof(Wild), "RPC_DuckShots", new object[] { owner.playerID, dir.x, dir.y, Util.BulletDamage(gun) * DuckDamage * Stat.Shots(owner) });
                        }
                        break;
                    case Clown:
                        // Only a shot fired when the gun's ammo reads 0 becomes a pie.
                        if (gun == null || AmmoBox.Current(gun.GetComponentInChildren<GunAmmo>(true)) != 0) { break; }
                        if (view != null)
                        {
                            Wire.Now(typeof(Wild), "RPC_Pie", new object[] { owner.playerID, view.ViewID }, () => MakePie(s, bullet));
                        }
                        else
                        {
                            MakePie(s, bullet);
                        }
                        break;
                    case Balloon:
                    {
                        // An upward shot (dir.y above 0.3) pushes the owner down by 14 × dir.y,
                        // once per volley.
                        if (!newVolley || dir.y <= 0.3f) { break; }
                        Vector2 velocity = Motion.Velocity(owner);
                        Motion.SetVelocity(owner, new Vector2(velocity.x, velocity.y - BalloonRecoil * dir.y));
                        break;
                    }
                    case Printer:
                        if (newVolley)
                        {
                            s.Shots++;
                            // Every third volley (3, 6, 9 …) sends the jam to all clients.
                            if (s.Shots % PrinterJamEvery == 0)
                            {
                                NetworkingManager.RPC(typeof(Wild), "RPC_Sound", new object[] { owner.playerID, 2 });
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// On the owner's client, a block opens a Fridge door toward the facing side and launches a
        /// Moon orbit along the aim. If the blocker is riding any forklift, it asks for a
        /// zero-velocity drop, which frees them without a throw or damage.
        /// </summary>
        internal static void OnBlock(Player blocker)
        {
            if (blocker == null || States.Count == 0 || !Util.IsMine(blocker)) { return; }
            State state;
            if (States.TryGetValue(blocker.playerID, out state))
            {
                if (Has(state, Fridge))
                {
                    NetworkingManager.RPC(typeof(Wild), "RPC_Door", new object[] { blocker.playerID, state.Face });
                }
                if (Has(state, Moon) && state.Orbit.Count > 0)
                {
                    Gun gun = Util.GunOf(blocker);
                    Vector2 dir = gun != null ? Util.AimDirection(gun) : new Vector2(state.Face, 0f);
                    NetworkingManager.RPC(typeof(Wild), "RPC_Release", new object[] { blocker.playerID, dir.x, dir.y });
                }
            }
            foreach (var it in States)
            {
                if (Has(it.Value, Forklift) && it.Value.Carrying == blocker.playerID)
                {
                    NetworkingManager.RPC(typeof(Wild), "RPC_Fork", new object[] { it.Key, blocker.playerID, false, 0f, 0f });
                    return;
                }
            }
        }
    }
}
