using System.Collections.Generic;
using JaldaVia.Core;
using Photon.Pun;
using UnboundLib;
using UnityEngine;

namespace JaldaVia.Runtime
{
    /// <summary>
    /// What a hit does for the card set. A bullet's hit arrives on every client, so each places the
    /// bullet's hazards itself; rays, boxes and melee are decided on the owner's client, which
    /// sends them.
    /// </summary>
    internal static class Payload
    {
        /// <summary>Lightning only jumps to an enemy this close.</summary>
        internal const float ChainRange = 12f;

        // When each owner's beam last left hazards on a player: it touches ten times a second.
        private static readonly Dictionary<int, float> BeamSpawnAt = new Dictionary<int, float>();

        internal static void OnProjectileHit(ProjectileHit ph, Vector2 point, Vector2 normal, Vector2 velocity, int viewID, bool blocked)
        {
            TelletixBullet tb = ph == null ? null : ph.GetComponent<TelletixBullet>();
            // Blocked shots trigger nothing.
            if (tb == null || tb.Owner == null || blocked) return;
            Player owner = tb.Owner;
            Weapon w = tb.Weapons;
            // A pod does nothing itself: it bursts into children that carry the rest.
            if ((w & Weapon.SplitterPods) != 0)
            {
                tb.Pop(point, velocity, normal);
                return;
            }
            Player victim = null;
            if (viewID > 0)
            {
                PhotonView view = PhotonNetwork.GetPhotonView(viewID);
                if (view != null) victim = view.GetComponentInParent<Player>() ?? view.GetComponentInChildren<Player>();
            }

            // Extra damage and pulls are the authority's; everyone sees the arc through the RPC.
            if (Util.IsAuthority())
            {
                if (victim != null && Util.IsEnemy(owner, victim))
                {
                    Vector2 at = victim.transform.position;
                    if ((w & Weapon.LightningArc) != 0) Chain(owner, victim, at, tb.BaseDamage);
                    if ((w & Weapon.Harpoon) != 0) Util.Push(victim, PullForce(at, owner.transform.position), 0.4f);
                }
                else if (victim == null && (w & Weapon.Harpoon) != 0)
                {
                    Util.Push(owner, PullForce(owner.transform.position, point), 0.4f);
                }
            }

            // A bullet leaves its hazards at its first hit only; a direct hit spends the mine.
            if (tb.Planted) return;
            tb.Planted = true;
            float damage = tb.HazardDamage;
            if (victim == null)
            {
                if ((w & (Weapon.Mines | Weapon.RemoteCharges)) != 0) Hazards.Spawn(HazardKind.Charge, owner, point, normal, velocity, damage);
                if ((w & Weapon.Sawblade) != 0) Hazards.Spawn(HazardKind.Saw, owner, point, normal, velocity, damage);
                if ((w & Weapon.LightningArc) != 0) Hazards.Spawn(HazardKind.Node, owner, point, normal, velocity, damage);
            }
            if ((w & Weapon.GravityWell) != 0) Hazards.Spawn(HazardKind.Well, owner, point, normal, velocity, damage);
            if ((w & Weapon.Shockwave) != 0) Hazards.Spawn(HazardKind.Shockwave, owner, point, normal, velocity, damage);
        }

        /// <summary>
        /// On the owner's client, after the strike's own damage: a ray, box, swing or wire met a
        /// player.
        /// </summary>
        internal static void OnRayPlayer(Player owner, Weapon w, Player victim, float damage, bool beam)
        {
            if (owner == null || victim == null || !Util.IsEnemy(owner, victim)) return;
            Vector2 at = victim.transform.position;
            if ((w & Weapon.LightningArc) != 0) Chain(owner, victim, at, damage);
            // A beam pulls a little on every tick rather than one yank.
            if ((w & Weapon.Harpoon) != 0) Util.Push(victim, PullForce(at, owner.transform.position) * (beam ? 0.15f : 1f), 0.4f);
            if ((w & (Weapon.Shockwave | Weapon.GravityWell)) == 0) return;
            if (beam)
            {
                float now = Time.time;
                if (BeamSpawnAt.TryGetValue(owner.playerID, out float last) && now - last < (float)Rules.SurfaceSpawnInterval) return;
                BeamSpawnAt[owner.playerID] = now;
            }
            // Hazards carry a bullet's worth, not a beam tick's.
            float hazard = Util.BulletDamage(Util.GunOf(owner));
            if ((w & Weapon.Shockwave) != 0) Net.SendSpawn(HazardKind.Shockwave, owner, at, Vector2.up, Vector2.zero, hazard);
            if ((w & Weapon.GravityWell) != 0) Net.SendSpawn(HazardKind.Well, owner, at, Vector2.up, Vector2.zero, hazard);
        }

        /// <summary>
        /// On the owner's client: a ray, box or swing met terrain. A beam calls this every tick, so
        /// each kind of hazard waits out its own slot on the beam's timers; a one-off strike brings
        /// fresh ones.
        /// </summary>
        internal static void OnRayTerrain(Player owner, Weapon w, Vector2 point, Vector2 normal, Vector2 dir, float damage, RayTimers timers, bool beam)
        {
            if (owner == null || timers == null) return;
            float now = Time.time;
            float every = (float)Rules.SurfaceSpawnInterval;
            if ((w & (Weapon.Mines | Weapon.RemoteCharges)) != 0 && timers.Ready(0, now, every)) Net.SendSpawn(HazardKind.Charge, owner, point, normal, dir, damage);
            if ((w & Weapon.Sawblade) != 0 && timers.Ready(1, now, (float)Rules.SawTargetInterval)) Net.SendSpawn(HazardKind.Saw, owner, point, normal, dir, damage);
            if ((w & Weapon.GravityWell) != 0 && timers.Ready(2, now, every)) Net.SendSpawn(HazardKind.Well, owner, point, normal, dir, damage);
            if ((w & Weapon.Shockwave) != 0 && timers.Ready(3, now, every)) Net.SendSpawn(HazardKind.Shockwave, owner, point, normal, dir, damage);
            if ((w & Weapon.LightningArc) != 0 && timers.Ready(4, now, every)) Net.SendSpawn(HazardKind.Node, owner, point, normal, dir, damage);
            // Terrain pulls the owner to it.
            if ((w & Weapon.Harpoon) != 0) Util.Push(owner, PullForce(owner.transform.position, point) * (beam ? 0.15f : 1f), 0.4f);
        }

        /// <summary>
        /// The living enemy nearest the point, other than the one already struck, or null.
        /// </summary>
        internal static Player ChainTarget(Player owner, Player from, Vector2 at)
        {
            if (PlayerManager.instance == null) return null;
            Player best = null;
            float bestD = ChainRange;
            foreach (Player p in PlayerManager.instance.players)
            {
                if (p == from || !Util.Alive(p) || !Util.IsEnemy(owner, p)) continue;
                float d = ((Vector2)p.transform.position - at).magnitude;
                if (d < bestD)
                {
                    bestD = d;
                    best = p;
                }
            }
            return best;
        }

        /// <summary>
        /// The Harpoon's yank of the victim towards the owner, in Util.Push units.
        /// </summary>
        internal static Vector2 PullForce(Vector2 victim, Vector2 owner)
        {
            Vector2 d = owner - victim;
            if (d.sqrMagnitude < 0.01f) return Vector2.zero;
            // Farther means harder, so the victim still arrives: 10 units gives 4000, within
            // 1500..7000. The small lift keeps the floor from eating it.
            return (d.normalized + Vector2.up * 0.2f).normalized * Mathf.Clamp(d.magnitude * 400f, 1500f, 7000f);
        }

        // The weaker arc to a second enemy.
        private static void Chain(Player owner, Player from, Vector2 at, float damage)
        {
            Player next = ChainTarget(owner, from, at);
            if (next == null) return;
            Util.Damage(next, damage * (float)Rules.LightningMultiplier, at, owner);
            NetworkingManager.RPC(typeof(Net), nameof(Net.RPCA_Arc), at.x, at.y, next.transform.position.x, next.transform.position.y);
        }
    }
}
