using UnityEngine;
using JaldaVia.Core;

namespace JaldaVia.Runtime
{
    /// <summary>
    /// Runs the owner's gun's on-hit effects (<see cref="ObjectsToSpawn"/>) at a strike
    /// that did not come from a bullet, using <c>ObjectsToSpawn.SpawnObject</c> with a
    /// <see cref="HitInfo"/> built for the strike.
    /// </summary>
    internal static class HitEffects
    {
        /// <summary>True when the owner's current gun declares at least one hit effect.</summary>
        internal static bool Any(Gun gun)
        {
            if (gun == null || gun.objectsToSpawn == null) return false;
            foreach (ObjectsToSpawn o in gun.objectsToSpawn)
                if (o != null && o.effect != null) return true;
            return false;
        }

        /// <summary>
        /// Runs the owner's gun's effects at the strike. <paramref name="damageShare"/> is the
        /// part of the gun's bullet damage this piece carried.
        /// </summary>
        internal static void Spawn(Player owner, Vector2 point, Vector2 normal,
            Vector2 dir, Player victim, float damageShare = 1f)
        {
            Gun gun = Util.GunOf(owner);
            // Without any hit effects, no temporary object is made.
            if (!Any(gun)) return;
            GameObject go = null;
            try
            {
                // This temporary object is the spawn origin for the effects. The finally block
                // always destroys it, even when an effect throws.
                go = new GameObject("CGC_BeamHit");
                go.transform.position = point;
                if (dir.sqrMagnitude > 1e-4f)
                    go.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg);
                SpawnedAttack spawned = go.AddComponent<SpawnedAttack>();
                spawned.spawner = owner;
                HitInfo hit = new HitInfo();
                hit.point = point;
                // A near-zero normal falls back to the reverse of the strike direction.
                hit.normal = normal.sqrMagnitude > 1e-4f ? normal : -dir;
                hit.transform = victim != null ? victim.transform : null;
                hit.collider = victim != null ? victim.GetComponentInChildren<Collider2D>() : null;
                HealthHandler health = victim != null ? victim.data.healthHandler : null;
                PlayerSkin skin = owner.GetTeamColors();
                // Scales the gun's bullet damage by this piece's share. For example, 55 damage ×
                // 0.25 = 13.75.
                float baseDamage = Util.BulletDamage(gun) * damageShare;
                foreach (ObjectsToSpawn o in gun.objectsToSpawn)
                {
                    if (o == null || o.effect == null) continue;
                    // Each effect runs in its own try, so one failing effect does not stop the
                    // others.
                    try { ObjectsToSpawn.SpawnObject(go.transform, hit, o, health, skin, baseDamage, spawned, false); }
                    catch (System.Exception e) { Plugin.Warn("Beam hit effect: " + e.Message); }
                }
            }
            finally
            {
                if (go != null) Object.Destroy(go);
            }
        }
    }
}
