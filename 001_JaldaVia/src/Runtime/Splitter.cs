using System;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;
using JaldaVia.Presentation;

namespace JaldaVia.Runtime
{
    /// <summary>
    /// The Split detonation. When a pod detonates, a fan of the gun's own bullets
    /// goes out around the direction the pod was travelling.
    ///
    /// The owner spawns them over the network. Every machine then initialises
    /// them with that gun's own <see cref="Gun.BulletInit"/>, so each one carries
    /// whatever the gun's bullets carry.
    ///
    /// If a gun's bullets cannot be remade this way, shards are used instead.
    /// </summary>
    public static class Splitter
    {
        /// <summary>
        /// A bullet being spawned as one of these, so <see cref="Gun.BulletInit"/>
        /// lets it through.
        /// </summary>
        internal static bool InitialisingChild;

        /// <summary>A bullet being spawned as a <i>mirror</i>.</summary>
        internal static bool InitialisingMirror;

        /// <summary>Each side fans out over this many degrees.</summary>
        private const float Spread = 28f;

        internal const float OwnerGrace = 0.15f;

        /// <summary>
        /// Set by the first spawn failure and never cleared here, so from then on Split falls back
        /// to shards and Burst returns false.
        /// </summary>
        private static bool _broken;

        /// <summary>The pod's detonation.</summary>
        internal static void Split(Player owner, Vector2 at, Vector2 vel, float podDamage)
        {
            // A null owner gets neither bullets nor shards.
            if (owner == null) return;

            var gun = Util.GunOf(owner);
            // This runs on every machine. When the gun's bullets cannot be remade, the shard
            // fallback is built locally by each one, so nothing is sent for it.
            if (!Usable(gun))
            {
                Shard.Split(owner, at, vel, podDamage);
                return;
            }
            // Only the owner's machine knows it has failed before, so it has every machine
            // make the shards.
            if (_broken)
            {
                if (Util.IsMine(owner))
                    NetworkingManager.RPC(typeof(Splitter), nameof(RPCA_Shards), owner.playerID,
                        at.x, at.y, vel.x, vel.y, podDamage);
                return;
            }

            // The pop plays everywhere, but only the owner spawns. PhotonNetwork.Instantiate on
            // every machine would make one fan per machine.
            Sfx.Play(Sfx.SplitPop, 0.5f);
            if (!Util.IsMine(owner)) return;

            try
            {
                Fire(owner, gun, at, vel, podDamage);
            }
            catch (Exception e)
            {
                // Other machines already passed the check above and built nothing, so the RPC
                // below has every machine make the shards instead.
                _broken = true;
                Plugin.Warn("Split bullets unavailable (" + e.GetType().Name + ": " + e.Message
                    + "); using shards instead.");
                NetworkingManager.RPC(typeof(Splitter), nameof(RPCA_Shards), owner.playerID,
                    at.x, at.y, vel.x, vel.y, podDamage);
            }
        }

        /// <summary>Can this gun's bullets be re-made over the network?</summary>
        internal static bool Usable(Gun gun)
        {
            // Only the first projectile entry is ever used. Its prefab's name is what
            // PhotonNetwork.Instantiate is given.
            return gun != null && gun.projectiles != null && gun.projectiles.Length > 0
                && gun.projectiles[0] != null && gun.projectiles[0].objectToSpawn != null;
        }

        /// <summary>The damage multiplier a child of this gun's bullets carries.</summary>
        internal static float ChildDamageM(Gun gun, float podDamage)
        {
            var baseDmg = Util.BulletDamage(gun);
            // With a base damage of 50 and a pod damage of 100, scale is 2 and the result is 0.5.
            // If either is 0.01 or less, the result is a flat 0.25.
            var scale = baseDmg > 0.01f && podDamage > 0.01f ? podDamage / baseDmg : 1f;
            return 0.25f * scale;
        }

        /// <summary>
        /// Kept out of line so a failure while compiling this body is raised at the call inside the
        /// caller's try, not while compiling the caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Fire(Player owner, Gun gun, Vector2 at, Vector2 vel, float podDamage)
        {
            const int pellets = 6;
            // At 1 unit/s or slower the direction is unreliable, so the fan points up.
            var n = vel.sqrMagnitude > 1f ? vel : Vector2.up;
            var facing = Mathf.Atan2(n.y, n.x) * Mathf.Rad2Deg;
            var dirs = new Vector2[pellets];
            for (var i = 0; i < pellets; i++)
            {
                // With 6 pellets, t runs 0, 0.2 … 1, which gives offsets of -28, -16.8, -5.6, 5.6,
                // 16.8 and 28 degrees. No pellet flies straight ahead.
                var t = pellets == 1 ? 0.5f : (float)i / (pellets - 1);
                var a = (facing + Mathf.Lerp(-Spread, Spread, t)) * Mathf.Deg2Rad;
                dirs[i] = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            }
            FireDirs(owner, gun, at, dirs, ChildDamageM(gun, podDamage), true);
        }

        /// <summary>
        /// Fire the gun's own bullets in the given directions. Returns false if
        /// the gun's bullets cannot be remade or spawning them fails.
        /// </summary>
        internal static bool Burst(Player owner, Vector2 at, Vector2[] dirs, float damageM,
            bool hitsOwner, bool mirror = false)
        {
            var gun = Util.GunOf(owner);
            if (_broken || !Usable(gun) || dirs == null || dirs.Length == 0) return false;
            try
            {
                FireDirs(owner, gun, at, dirs, damageM, hitsOwner, mirror);
                return true;
            }
            catch (Exception e)
            {
                _broken = true;
                Plugin.Warn("Spawned bullets unavailable (" + e.GetType().Name + ": " + e.Message + ").");
                return false;
            }
        }

        /// <summary>
        /// Out of line for the same reason as Fire.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void FireDirs(Player owner, Gun gun, Vector2 at, Vector2[] dirs,
            float damageM, bool hitsOwner, bool mirror = false)
        {
            // PhotonNetwork.Instantiate loads by this name. A name it cannot load throws, which
            // trips the fallback in the caller.
            var prefab = gun.projectiles[0].objectToSpawn.name;
            var ids = new int[dirs.Length];
            for (var i = 0; i < dirs.Length; i++)
            {
                // Spawned over the network; every machine then runs BulletInit on
                // it, because BulletInit sets up local components.
                var rot = Quaternion.LookRotation(new Vector3(dirs[i].x, dirs[i].y, 0f));
                var child = PhotonNetwork.Instantiate(prefab, new Vector3(at.x, at.y, 0f),
                    rot, 0, null);
                var view = child == null ? null : child.GetComponent<PhotonView>();
                // Throwing hands the failure to the caller's catch.
                if (view == null) throw new InvalidOperationException("projectile has no PhotonView");
                ids[i] = view.ViewID;
            }

            // One RPC covers the whole fan. Every child on every machine shares this one seed.
            NetworkingManager.RPC(typeof(Splitter), nameof(RPCA_Children), owner.playerID, ids,
                damageM, UnityEngine.Random.Range(0f, 1f), hitsOwner, mirror);
        }

        [UnboundRPC]
        public static void RPCA_Children(int ownerId, int[] ids, float damageM, float seed,
            bool hitsOwner, bool mirror)
        {
            var gun = Util.GunOf(Util.PlayerById(ownerId));
            if (gun == null || ids == null) return;
            foreach (var vid in ids)
            {
                var view = PhotonView.Find(vid);
                // A view not found on this machine is skipped, so that child is left uninitialised
                // here.
                if (view == null) continue;

                // Only one flag is set, and only for this BulletInit call. The finally clears
                // both, so a throw cannot leave the next ordinary shot flagged.
                if (mirror) InitialisingMirror = true;
                else InitialisingChild = true;
                try
                {
                    gun.BulletInit(view.gameObject, 1, damageM, seed, false);
                }
                catch (Exception e)
                {
                    Plugin.Warn("Spawned bullet init: " + e.Message);
                }
                finally
                {
                    InitialisingChild = false;
                    InitialisingMirror = false;
                }

                // Checked first, so a repeated RPC does not add a second SelfHit.
                if (hitsOwner && view.gameObject.GetComponent<SplitSelfHit>() == null)
                    view.gameObject.AddComponent<SplitSelfHit>();
            }
        }

        [UnboundRPC]
        public static void RPCA_Shards(int ownerId, float x, float y, float vx, float vy, float damage)
        {
            Shard.Split(Util.PlayerById(ownerId), new Vector2(x, y), new Vector2(vx, vy), damage);
        }
    }
}
