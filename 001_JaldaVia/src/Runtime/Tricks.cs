/*
 * Runs several per-player loadout effects from a per-frame Tick: ice trails and sliding, on-beat
 * jump streaks, delayed possession after death, and the health-leader crown. Tick reads each
 * player's Loadout flags and lays trails, keeps the Pacemaker dance component present and watches
 * deaths, then ages patches, slides the local players and moves the crown. All state lives in
 * static collections keyed by playerID, and ResetAll empties them. Streak changes and possession
 * events travel through UnboundRPC methods, so every client applies the same result. Jump and
 * force hooks adjust the multiplier and knockback for the crown and the beat.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using JaldaVia.Core;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace JaldaVia.Runtime
{
    // ============================================================
    // TRICKS — Frictionless ice, Hold the Beat rhythm, Heavy Crown
    // ============================================================
    public static class Tricks
    {
        // --- Frictionless -------------------------------------------------
        // Carriers leave short-lived ice patches underfoot; other players who step on them slide.
        private sealed class Patch
        {
            /// <summary>
            /// At is the ground contact point used by the OnSlick hit test, and Born is the drop
            /// time used for ageing.
            /// </summary>
            internal Vector2 At;
            internal float Born;
            internal SpriteRenderer Fx;
        }

        /// <summary>
        /// Patches last 3 s, are dropped at least 0.6 units apart, and slides start at a minimum
        /// speed of 6.
        /// </summary>
        internal const float SlickLife = 3f;
        internal const float SlickSpacing = 0.6f;
        internal const float SlickMinSpeed = 6f;
        /// <summary>
        /// Patches are keyed by the playerID of the carrier who laid them, so OnSlick can skip a
        /// player's own trail.
        /// </summary>
        private static readonly Dictionary<int, List<Patch>> Slick =
            new Dictionary<int, List<Patch>>();
        private static readonly Dictionary<int, Vector2> LastDrop = new Dictionary<int, Vector2>();
        /// <summary>
        /// An entry here means the player is sliding. The value is the horizontal speed that stays
        /// locked while they are on ice.
        /// </summary>
        private static readonly Dictionary<int, float> Sliding = new Dictionary<int, float>();

        // --- Hold the Beat ------------------------------------------------
        // The match pulses at one beat every 0.6 s. Jumping on the beat raises your streak and
        // heals you; an off-beat jump resets the streak. The streak is shared over the network.
        internal const float Beat = 0.6f;
        /// <summary>
        /// A jump within 0.12 s on either side of a beat boundary counts, so 0.24 s of every 0.6 s
        /// is on the beat.
        /// </summary>
        internal const float BeatWindow = 0.12f;
        internal const int MaxStreak = 5;
        /// <summary>
        /// Only RPCA_Beat writes to this collection, so every client holds the same streaks.
        /// </summary>
        private static readonly Dictionary<int, int> Streak = new Dictionary<int, int>();

        // --- Unfinished Business -----------------------------------------
        // A short while after a carrier dies, their ghost is possessed for a limited time.
        internal const float PossessDelay = 0.4f;
        internal const float PossessTime = 4f;
        /// <summary>
        /// DiedAt records when a death was first seen, and Possessed stops a single death from
        /// starting possession twice.
        /// </summary>
        private static readonly Dictionary<int, float> DiedAt = new Dictionary<int, float>();
        private static readonly HashSet<int> Possessed = new HashSet<int>();

        // --- Heavy Crown --------------------------------------------------
        // The current health leader wears the crown: half the incoming knockback, slower
        // movement and lower jumps.
        internal const float CrownKnockback = 0.5f; // fraction of incoming knockback transferred
        /// <summary>
        /// The crown removes 20 % of movement speed and multiplies jumps by 0.75.
        /// </summary>
        internal const float CrownSlow = 0.2f;
        internal const float CrownJump = 0.75f;
        private static int _crown = -1;
        /// <summary>
        /// The exact speed that was removed is stored so ClearCrownSpeed can add back the same
        /// amount to the same player.
        /// </summary>
        private static float _crownSpeedDelta;
        private static Player _crownSpeedOn;
        private static GameObject _crownFx;

        internal static int CrownHolder => _crown;

        /// <summary>
        /// Sprites are destroyed before the collections are cleared, and crown speed is restored
        /// before _crown is reset so that no stat stays lowered.
        /// </summary>
        internal static void ResetAll()
        {
            foreach (var list in Slick.Values)
            foreach (var p in list) if (p.Fx != null) UnityEngine.Object.Destroy(p.Fx.gameObject);
            Slick.Clear(); LastDrop.Clear(); Sliding.Clear(); Streak.Clear(); DiedAt.Clear(); Possessed.Clear();
            ClearCrownSpeed();
            _crown = -1;
            if (_crownFx != null) UnityEngine.Object.Destroy(_crownFx);
            _crownFx = null;
            Possession.ClearAll();
            BeatRing.ClearAll();
        }

        /// <summary>
        /// Patches are laid before ageing and sliding, so a patch dropped this frame can already
        /// affect other players. Slide runs only for players this client owns, because it writes
        /// their velocity. The crown stays active while any player carries Heavy Crown.
        /// </summary>
        internal static void Tick()
        {
            if (PlayerManager.instance == null || PlayerManager.instance.players == null) return;
            var players = PlayerManager.instance.players;
            bool crownHas = false;

            foreach (var pl in players)
            {
                if (pl == null || pl.data == null) continue;
                var set = Loadout.Of(pl);
                if ((set & Weapon.HeavyCrown) != 0) crownHas = true;
                if ((set & Weapon.Frictionless) != 0) LayTrail(pl);
                if ((set & Weapon.Pacemaker) != 0) Extras.Dance.Ensure(pl);
                if ((set & Weapon.UnfinishedBusiness) != 0) WatchDeath(pl);
            }

            AgeTrails();

            foreach (var pl in players) if (pl != null && Util.IsMine(pl)) Slide(pl);

            UpdateCrown(crownHas, players);
        }

        // ---- Frictionless ---------------------------------------------------
        private static void LayTrail(Player p)
        {
            if (!Util.Alive(p)) return;
            RaycastHit2D hit = Physics2D.Raycast(p.transform.position, Vector2.down, 1.4f, Util.GroundMask);
            if (!hit || hit.collider == null) return;
            if (Util.PlayerFromCollider(hit.collider) != null) return; // don't walk on bodies
            if (LastDrop.TryGetValue(p.playerID, out Vector2 last) &&
                (hit.point - last).magnitude < SlickSpacing) return;
            LastDrop[p.playerID] = hit.point;

            List<Patch> list;
            if (!Slick.TryGetValue(p.playerID, out list)) { list = new List<Patch>(); Slick[p.playerID] = list; }

            SpriteRenderer fx = Fx.MakeSprite("CGC_Slick", Fx.Pixel, new Color(0.65f, 0.95f, 1f, 0.7f), 4);
            fx.transform.position = hit.point + hit.normal * 0.04f;
            // The sprite is rotated so its long axis lies along the surface. A normal of (0,1)
            // gives atan2 = 90°, so the rotation is 0°.
            fx.transform.rotation =
                Quaternion.Euler(0, 0, Mathf.Atan2(hit.normal.y, hit.normal.x) * Mathf.Rad2Deg - 90f);
            fx.transform.localScale = new Vector3(0.95f, 0.14f, 1f);
            list.Add(new Patch { At = hit.point, Born = Time.time, Fx = fx });

            // Each patch has a 25 % chance of a spark effect.
            if (UnityEngine.Random.Range(0f, 1f) < 0.25f)
                Perks.Sparks(hit.point, hit.normal, new Color(0.85f, 1f, 1f, 1f), 40f, 1f, 3f, 1, 0.30f, 0.04f, 0f);
        }

        private static void AgeTrails()
        {
            foreach (var list in Slick.Values)
            {
                // The loop runs backwards so that RemoveAt does not skip the next patch. Emptied
                // lists stay in the dictionary.
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    Patch p = list[i];
                    float age = Time.time - p.Born;
                    if (age >= SlickLife)
                    {
                        if (p.Fx != null) UnityEngine.Object.Destroy(p.Fx.gameObject);
                        list.RemoveAt(i);
                        continue;
                    }
                    if (p.Fx != null)
                    {
                        // Alpha fades over the last 0.5 s; at age 2.75 the fade is 0.5. The
                        // shimmer swings between 0.45 and 0.75 and is offset by x so patches do
                        // not pulse together.
                        float fade = age > SlickLife - 0.5f ? (SlickLife - age) / 0.5f : 1f;
                        float shimmer = 0.6f + 0.15f * Mathf.Sin(Time.time * 6f + p.At.x);
                        p.Fx.color = new Color(0.65f, 0.95f, 1f, shimmer * fade);
                    }
                }
            }
        }

        internal static bool OnSlick(Player p)
        {
            // Feet are taken as 0.9 units below the centre. A patch counts within ±0.75
            // horizontally and ±0.55 vertically, and a player's own patches are ignored.
            Vector2 feet = (Vector2)p.transform.position + Vector2.down * 0.9f;
            foreach (var kv in Slick)
            {
                if (kv.Key == p.playerID) continue;
                foreach (var patch in kv.Value)
                    if (Mathf.Abs(patch.At.x - feet.x) <= 0.75f && Mathf.Abs(patch.At.y - feet.y) <= 0.55f)
                        return true;
            }
            return false;
        }

        /// <summary>
        /// The horizontal speed is captured once, on the first frame on ice, and then reapplied
        /// every frame while keeping vertical velocity. Speeds between 0.5 and 6 are raised to 6
        /// with the same sign, so 2 becomes 6. Slower drift such as -0.3 is kept as it is, and
        /// anything at or below 0.01 is not applied.
        /// </summary>
        private static void Slide(Player p)
        {
            if (!Util.Alive(p)) { Sliding.Remove(p.playerID); return; }
            bool Skating = OnSlick(p);
            bool wasSliding = Sliding.TryGetValue(p.playerID, out float speed);

            if (!Skating)
            {
                if (wasSliding) Sliding.Remove(p.playerID);
                return;
            }

            Vector2 vel = Motion.Velocity(p);
            if (!wasSliding)
            {
                speed = vel.x;
                if (Mathf.Abs(speed) > 0.5f && Mathf.Abs(speed) < SlickMinSpeed)
                    speed = Mathf.Sign(speed) * SlickMinSpeed;
                Sliding[p.playerID] = speed;
                Sfx.Play(Sfx.SlickEnter, 0.45f);
                Perks.Sparks((Vector2)p.transform.position + Vector2.down * 0.9f, Vector2.up,
                    new Color(0.8f, 1f, 1f, 1f), 70f, 2f, 6f, 4, 0.30f, 0.05f, 10f);
            }
            if (Mathf.Abs(speed) > 0.01f)
                Motion.SetVelocity(p, new Vector2(speed, vel.y));
        }

        internal static bool IsSliding(Player p) => p != null && Sliding.ContainsKey(p.playerID);

        /// <summary>
        /// The crown multiplier applies whenever this player holds it. The beat check runs only on
        /// the owner's client, when Extras.Dance.Never returns true for Pacemaker.
        /// </summary>
        internal static void OnJump(Player p, ref float multiplier)
        {
            if (p == null) return;
            if (_crown == p.playerID) multiplier *= CrownJump;
            if (Extras.Dance.Never(p, Weapon.Pacemaker) && Util.IsMine(p) && Util.Alive(p))
            {
                // For example, at time 10.9 the phase is 0.1, which is on the beat, and at time
                // 10.0 it is 0.4, which is off.
                float phase = Time.time % Beat;
                bool onBeat = phase <= BeatWindow || phase >= Beat - BeatWindow;
                Streak.TryGetValue(p.playerID, out int cur);
                if (onBeat)
                {
                    // The streak is capped at 5, and the heal is 2 + streak, so a streak of 3
                    // heals 5. An off-beat jump sends a reset only when there is a streak to
                    // clear.
                    int next = Math.Min(MaxStreak, cur + 1);
                    NetworkingManager.RPC(typeof(Tricks), nameof(RPCA_Beat), p.playerID, next, 2f + next);
                }
                else if (cur > 0)
                    NetworkingManager.RPC(typeof(Tricks), nameof(RPCA_Beat), p.playerID, 0, 0f);
            }
        }

        // The player's current on-beat jump streak.
        internal static int StreakOf(Player p) =>
            p != null && Streak.TryGetValue(p.playerID, out int s) ? s : 0;

        /// <summary>
        /// Runs on every client. The pitch rises by 0.08 per streak step, so a streak of 5 plays at
        /// 1.32. The miss sound plays only for the owner.
        /// </summary>
        [UnboundRPC]
        public static void RPCA_Beat(int pid, int streak, float heal)
        {
            Player p = Util.PlayerById(pid);
            if (p == null) return;
            Streak[pid] = streak;
            var ring = p.GetComponent<BeatRing>();
            if (streak > 0)
            {
                if (heal > 0f && Util.Alive(p) && p.data.healthHandler != null) p.data.healthHandler.Heal(heal);
                if (ring != null) ring.Hit(streak);
                Sfx.PlayPitched(Sfx.BeatHit, 0.5f, 1f + 0.08f * (streak - 1));
            }
            else
            {
                if (ring != null) ring.Miss();
                if (Util.IsMine(p)) Sfx.Play(Sfx.BeatMiss, 0.35f);
            }
        }

        // ---- Unfinished Business --------------------------------------------
        private static void WatchDeath(Player p)
        {
            if (Util.Alive(p)) { DiedAt.Remove(p.playerID); Possessed.Remove(p.playerID); return; }
            if (!DiedAt.TryGetValue(p.playerID, out float when)) { DiedAt[p.playerID] = Time.time; return; }
            if (Possessed.Contains(p.playerID) || Time.time - when < PossessDelay) return;
            if (!Util.IsMine(p)) return;
            Possessed.Add(p.playerID);
            Possession.Begin(p);
        }

        /// <summary>
        /// Marks the player as possessed on receiving clients too, so their WatchDeath does not
        /// start possession again.
        /// </summary>
        [UnboundRPC]
        public static void RPCA_Possess(int pid, int viewId, float x, float y)
        {
            Player p = Util.PlayerById(pid);
            if (p == null) return;
            Possessed.Add(pid);
            Possession.Show(p, viewId, new Vector2(x, y));
        }

        [UnboundRPC]
        public static void RPCA_GhostAt(int pid, float x, float y) =>
            Possession.Follow(pid, new Vector2(x, y));

        [UnboundRPC]
        public static void RPCA_Rammed(int ownerId, int victimId) =>
            Possession.Rammed(Util.PlayerById(ownerId), Util.PlayerById(victimId));

        [UnboundRPC]
        public static void RPCA_Release(int pid) => Possession.End(pid);

        // ---- Heavy Crown ----------------------------------------------------
        private static void UpdateCrown(bool active, List<Player> players)
        {
            if (!active) { if (_crown != -1) SetCrown(null); return; }
            var holder = _crown < 0 ? null : Util.PlayerById(_crown);
            if (holder != null && !Util.Alive(holder)) holder = null;

            Player richest = holder;
            foreach (var pl in players)
                if (pl != null && Util.Alive(pl) &&
                    (richest == null || pl.data.health > richest.data.health + 0.5f))
                    richest = pl;

            int newId = richest == null ? -1 : richest.playerID;
            if (newId != _crown) SetCrown(richest);

            ApplyCrownSpeed();
            if (_crownFx != null && richest != null)
                _crownFx.transform.position = richest.transform.position + new Vector3(0, 1.45f + 0.05f * Mathf.Sin(Time.time * 3f), 0);
        }

        /// <summary>
        /// Speed is cleared from the old holder first. A null target removes the sprite. The sound
        /// differs depending on whether the crown passes from a previous holder or is placed for
        /// the first time.
        /// </summary>
        private static void SetCrown(Player p)
        {
            ClearCrownSpeed();
            int old = _crown;
            _crown = p == null ? -1 : p.playerID;
            if (p == null)
            {
                if (_crownFx != null) UnityEngine.Object.Destroy(_crownFx);
                _crownFx = null;
                return;
            }
            if (_crownFx == null) _crownFx = CrownSprite.Make();
            _crownFx.transform.position = p.transform.position + new Vector3(0, 1.45f, 0);
            Fx.Burst(_crownFx.transform.position, 1.1f, new Color(1f, 0.85f, 0.3f, 1f));
            Perks.Sparks(_crownFx.transform.position, Vector2.up,
                new Color(1f, 0.9f, 0.4f, 1f), 120f, 2f, 6f, 6, 0.4f, 0.05f, 8f);
            Sfx.Play(old != -1 ? Sfx.CrownShift : Sfx.CrownThud, 0.55f);
        }

        /// <summary>
        /// The slow is applied only once per holder. Speed 1.0 gets a delta of -0.2 and becomes
        /// 0.8. Clearing subtracts the same delta, even if the stat changed in between.
        /// </summary>
        private static void ApplyCrownSpeed()
        {
            var holder = _crown < 0 ? null : Util.PlayerById(_crown);
            if (holder == _crownSpeedOn) return;
            ClearCrownSpeed();
            if (holder != null && holder.data != null && holder.data.stats != null)
            {
                _crownSpeedDelta = -CrownSlow * holder.data.stats.movementSpeed;
                holder.data.stats.movementSpeed += _crownSpeedDelta;
                _crownSpeedOn = holder;
            }
        }

        private static void ClearCrownSpeed()
        {
            if (_crownSpeedOn != null && _crownSpeedOn.data != null && _crownSpeedOn.data.stats != null)
                _crownSpeedOn.data.stats.movementSpeed -= _crownSpeedDelta;
            _crownSpeedOn = null;
            _crownSpeedDelta = 0f;
        }

        // Crown bearers take only part of the incoming force.
        internal static void OnForce(Player p, ref Vector2 force)
        {
            if (p != null && p.playerID == _crown) force *= CrownKnockback;
        }
    }
}
