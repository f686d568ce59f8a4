using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;
using JaldaVia.Core;
using JaldaVia.Extras;
using JaldaVia.Presentation;

namespace JaldaVia.Runtime
{
    /// <summary>
    /// Runtime behaviour for the bullet weapons in <see cref="Weapon"/>. This
    /// covers what each shot is given when it is initialised and what happens
    /// when it hits. The RPCs here keep every machine in step.
    /// </summary>
    public static class Arsenal
    {
        // --- lookups ----------------------------------------------------------

        private static readonly Dictionary<int, int> Misses = new Dictionary<int, int>();

        /// <summary>
        /// Starts far in the past so the first paint round can pop at once.
        /// </summary>
        private static float _lastPaintPop = -99f;

        /// <summary>+40% the next shot per consecutive miss.</summary>
        internal const float LastWordPerMiss = 0.40f;
        /// <summary>…capped, so a long round does not make it deadly.</summary>
        internal const int LastWordMaxMisses = 6;

        /// <summary>
        /// Clears every per-round effect, miss counts included.
        /// </summary>
        internal static void ResetAll()
        {
            Misses.Clear();
            Paint.ClearAll();
            PaintSplat.ClearAll();
            PowderCloud.ClearAll();
            BlackHoleOrb.ClearDrags();
            Tunnels.ClearAll();
            GunController.ClearCombos();
            WreckingBall.ResetAll();
            Handshake.RestoreAll();
        }

        // --- the per-frame pass -----------------------------------------------

        internal static void Tick()
        {
            if (PlayerManager.instance == null || PlayerManager.instance.players == null) return;
            foreach (var p in PlayerManager.instance.players)
            {
                if (p == null || p.data == null) continue;
                var k = Loadout.Of(p);
                if ((k & Weapon.WreckingBall) != 0) WreckingBall.Ensure(p);
                if ((k & Weapon.LastWord) != 0) LastWordFx.Ensure(p);
            }
            // Wrapped separately so one failure neither stops the other nor ends the frame. A
            // persistent failure warns every frame.
            try { Tunnels.Tick(); }
            catch (Exception e) { Plugin.Warn("Vacuum Chamber: " + e.Message); }
            try { Handshake.Tick(); }
            catch (Exception e) { Plugin.Warn("Handshake: " + e.Message); }
        }

        // --- bullets ----------------------------------------------------------

        /// <summary>
        /// Called from the patched <see cref="Gun.BulletInit"/> on EVERY machine
        /// for EVERY shot, so the behaviours attached here exist everywhere.
        /// </summary>
        internal static void OnBulletInit(Player owner, GameObject bullet, bool child)
        {
            Boosts.OnBullet(owner, bullet, child);
            var k = Loadout.Of(owner);

            if ((k & Weapon.Paintball) != 0)
            {
                // Checked first, so a bullet initialised twice gets neither its components nor the
                // pop twice.
                if (bullet.GetComponent<PaintRound>() == null)
                {
                    bullet.AddComponent<PaintRound>().Init(owner);
                    if (bullet.GetComponent<PaintSeeker>() == null)
                        bullet.AddComponent<PaintSeeker>().Init(owner);
                    // Only parent rounds pop, and no more often than every 0.04 s.
                    if (!child && Time.time - _lastPaintPop > 0.04f)
                    {
                        _lastPaintPop = Time.time;
                        Sfx.PlayPitched(Sfx.PaintPop, 0.30f, 0.9f + UnityEngine.Random.Range(0f, 0.25f));
                    }
                }
            }

            // Each trail is added once per bullet at most.
            if ((k & Weapon.BlackPowder) != 0 && bullet.GetComponent<PowderTrail>() == null)
                bullet.AddComponent<PowderTrail>().Init(owner);

            if ((k & Weapon.VacuumChamber) != 0 && bullet.GetComponent<TunnelTrail>() == null)
                bullet.AddComponent<TunnelTrail>().Init(owner);

            if ((k & Weapon.LastWord) != 0 && !child)
            {
                // The owner alone reads its own tally, and hands the shot's power
                // to everyone by view id.
                if (Util.IsMine(owner)) CheckLastWord(owner, bullet);
            }
        }

        private static void CheckLastWord(Player owner, GameObject bullet)
        {
            // Only the last round in the magazine carries the streak.
            var gun = Util.GunOf(owner);
            var ammo = gun == null ? null : gun.GetComponentInChildren<GunAmmo>(true);
            if (AmmoBox.Current(ammo) != 0) return;

            var m = MissesOf(owner);
            if (m <= 0) return;
            var view = bullet.GetComponent<PhotonView>();
            // With 3 misses the multiplier is 1 + 0.4·3 = 2.2. At the cap of 6 it is 3.4.
            var mult = 1f + LastWordPerMiss * m;
            // Without a view the bullet cannot be named to other machines, so it is boosted on
            // this machine only.
            if (view != null)
            {
                NetworkingManager.RPC(typeof(Arsenal), nameof(RPCA_LastWord), owner.playerID, view.ViewID, mult);
                // Promote it once, everywhere (see the RPC).
            }
            else ApplyLastWord(owner, bullet, mult);
        }

        /// <summary>Sets a player's miss count, clamped to the cap.</summary>
        internal static void SetMisses(Player p, int misses)
        {
            if (p == null) return;
            var before = MissesOf(p);
            // Clamped to 0–6, so 9 becomes 6 and -1 becomes 0.
            Misses[p.playerID] = Math.Max(0, Math.Min(LastWordMaxMisses, misses));
            // The tick sounds only when another miss is banked, and only for the owner.
            if (Misses[p.playerID] > before && Util.IsMine(p)) Sfx.Play(Sfx.LastWordTick, 0.3f);
        }

        [UnboundRPC]
        public static void RPCA_Misses(int pid, int misses)
        {
            SetMisses(Util.PlayerById(pid), misses);
        }

        [UnboundRPC]
        public static void RPCA_Paint(int victimId, int painterId, float x, float y)
        {
            var victim = Util.PlayerById(victimId);
            var painter = Util.PlayerById(painterId);
            if (victim != null && painter != null && Util.Alive(victim)) Paint.Coat(victim, painter, new Vector2(x, y));
        }

        internal static int MissesOf(Player p)
        {
            int m;
            // A null or unknown player counts as 0 misses.
            return p != null && Misses.TryGetValue(p.playerID, out m) ? m : 0;
        }

        [UnboundRPC]
        public static void RPCA_LastWord(int pid, int viewId, float mult)
        {
            var view = PhotonView.Find(viewId);
            if (view != null) ApplyLastWord(Util.PlayerById(pid), view.gameObject, mult);
        }

        private static void ApplyLastWord(Player owner, GameObject bullet, float mult)
        {
            var ph = bullet.GetComponent<ProjectileHit>();
            // Multiplies in place, so each call compounds. Two calls at 2.2 would give 4.84.
            if (ph != null) ph.dealDamageMultiplierr *= mult;
            if (bullet.GetComponent<LastWordRound>() == null) bullet.AddComponent<LastWordRound>().Init(mult);
            // Plays on every machine that applies the shot.
            Sfx.Play(Sfx.LastWordShot, 0.7f);
        }

        /// <summary>
        /// Called from the patched <see cref="ProjectileHit.RPCA_DoHit"/> on every
        /// connected shot. Paintball coats an enemy it hits, or leaves a splat
        /// wherever else it lands. Last Word resets the streak on a hit and banks
        /// a miss otherwise.
        /// </summary>
        internal static void OnBulletHit(ProjectileHit ph, Vector2 point, Player victim, bool blocked)
        {
            Wild.OnBulletHit(ph, point, victim, blocked);
            var owner = ph.ownPlayer;
            if (owner == null) return;
            var k = Loadout.Of(owner);

            if ((k & Weapon.Paintball) != 0 && victim == null)
            {
                // Paint, wherever it lands that is not a player.
                var normal = ((Vector2)ph.transform.position - point) is var away && away.sqrMagnitude > 1e-4f
                    ? away.normalized : Vector2.up;
                // A scale of (1,1) has magnitude 1.41, which gives 0.80. The result is always
                // between 0.5 and 1.4.
                var size = Mathf.Clamp(0.45f + 0.25f * ((Vector2)ph.transform.localScale).magnitude, 0.5f, 1.4f);
                PaintSplat.Spawn(point, normal, Util.ColourOf(owner), size);
                var c = Util.ColourOf(owner);
                Perks.Sparks(point, normal, c, 80f, 2f, 7f, 6, 0.45f, 0.08f, 22f);
                Sfx.PlayPitched(Sfx.PaintSplat, 0.32f, 0.9f + UnityEngine.Random.Range(-0.1f, 0.15f));
            }

            // Blocked, self and teammate hits fall through both branches, so the streak neither
            // resets nor grows.
            if (victim != null && victim != owner && Util.IsEnemy(owner, victim) && !blocked)
            {
                if ((k & Weapon.Paintball) != 0)
                {
                    Paint.Coat(victim, owner, point);
                }
                if ((k & Weapon.LastWord) != 0)
                {
                    // Written directly: no clamp is needed at 0 and no tick plays.
                    Misses[owner.playerID] = 0;
                    // Mark the round as connected so it is not counted as a miss.
                    var r = ph.GetComponent<TelletixBullet>();
                    if (r != null) r.Connected = true;
                }
            }
            else if (victim == null && (k & Weapon.LastWord) != 0)
            {
                // Counted once per round: a round that ends more than once must
                // not bank two misses.
                var lw = ph.GetComponent<TelletixBullet>();
                // A round with no TelletixBullet banks a miss every time it ends.
                if (lw == null || (!lw.Connected && !lw.CountedMiss))
                {
                    if (lw != null) lw.CountedMiss = true;
                    // Capped at 6. Each machine banks from its own hit calls, and nothing is sent.
                    Misses[owner.playerID] = Math.Min(LastWordMaxMisses, MissesOf(owner) + 1);
                    if (Util.IsMine(owner)) Sfx.Play(Sfx.LastWordTick, 0.3f);
                }
            }
        }

        /// <summary>A block washes the paint off the blocker and is passed on to Bipolar.</summary>
        internal static void OnBlock(Player p)
        {
            Paint.Wash(p);
            Bipolar.OnBlock(p);
        }

        [UnboundRPC]
        public static void RPCA_Ball(int pid, float x, float y, float vx, float vy, float length)
        {
            var wb = WreckingBall.Of(Util.PlayerById(pid));
            // The owner ignores its own broadcast.
            if (wb != null && !Util.IsMine(wb.Owner)) wb.Remote(new Vector2(x, y), new Vector2(vx, vy), length);
        }

        [UnboundRPC]
        public static void RPCA_BallThrow(int pid)
        {
            var p = Util.PlayerById(pid);
            if (p != null)
            {
                Sfx.Play(Sfx.BallSwish, 0.45f);
                Fx.Burst(p.transform.position, 1.4f, new Color(0.8f, 0.82f, 0.9f, 0.8f));
            }
        }

        [UnboundRPC]
        public static void RPCA_BallClang(float x, float y, float nx, float ny, float speed)
        {
            Perks.Sparks(new Vector2(x, y), new Vector2(nx, ny), new Color(1f, 0.9f, 0.6f, 1f),
                70f, 4f, 10f, 6, 0.25f, 0.05f, 20f);
            // Speed 10 gives 0.22. The volume reaches its 0.32 cap from a speed of about 18.3, and
            // never drops below 0.1.
            Sfx.Play(Sfx.BallHit, Mathf.Clamp(0.1f + 0.012f * speed, 0.1f, 0.32f));
        }

        [UnboundRPC]
        public static void RPCA_Powder(int ownerId, float x, float y)
        {
            PowderCloud.IgniteAt(Util.PlayerById(ownerId), new Vector2(x, y));
        }
    }
}
