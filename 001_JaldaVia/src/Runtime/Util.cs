/*
 * Shared helpers for hazards and perks: ground and ray layer masks computed on first use and
 * cached, player lookup by ID or collider, liveness and team checks, network authority tests, and
 * damage and force applied through the player's health handler. Aim direction comes from the gun's
 * getShootRotation, found by reflection and cached, with the shoot position's forward and then the
 * gun's right as fallbacks. Most helpers return a neutral value on null input instead of throwing.
 */
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace JaldaVia.Runtime
{
    /// <summary>Shared helpers for targeting, ownership and damage.</summary>
    internal static class Util
    {
        /// <summary>
        /// -1 marks a mask that has not been computed yet.
        /// </summary>
        private static int _groundMask = -1;
        private static int _rayMask = -1;
        private static MethodInfo _shootRot;

        /// <summary>Map geometry: walls must block both bullets and bodies.</summary>
        internal static int GroundMask
        {
            get
            {
                if (_groundMask == -1)
                {
                    _groundMask = LayerMask.GetMask("Default", "IgnorePlayer");
                }
                return _groundMask;
            }
        }

        /// <summary>Every layer except background objects, players and projectiles.</summary>
        internal static int RayMask
        {
            get
            {
                if (_rayMask == -1)
                {
                    _rayMask = ~LayerMask.GetMask("BackgroundObject", "Player", "Projectile");
                }
                return _rayMask;
            }
        }

        /// <summary>Mirrors GunAmmo.GetDamage: 55 base * bullet damage multipliers.</summary>
        internal static float BulletDamage(Gun gun)
        {
            if (gun == null)
            {
                return 55f;
            }
            // 55 × damage × bulletDamageMultiplier, never below 1; damage 1 with multiplier 1.5
            // gives 82.5.
            return Mathf.Max(1f, 55f * gun.damage * gun.bulletDamageMultiplier);
        }

        internal static Gun GunOf(Player player)
        {
            if (player == null || player.data == null)
            {
                return null;
            }
            if (player.data.weaponHandler != null && player.data.weaponHandler.gun != null)
            {
                return player.data.weaponHandler.gun;
            }
            // Fallback searches the player's children, including inactive ones.
            return player.GetComponentInChildren<Gun>(true);
        }

        internal static Player PlayerById(int id)
        {
            if (PlayerManager.instance == null || PlayerManager.instance.players == null)
            {
                return null;
            }
            // Linear scan that returns the first player with a matching ID.
            foreach (Player p in PlayerManager.instance.players)
            {
                if (p != null && p.playerID == id)
                {
                    return p;
                }
            }
            return null;
        }

        /// <summary>Damage and revives run on the master client only.</summary>
        internal static bool IsAuthority()
        {
            // Offline play counts as its own master, so single-player games still apply damage.
            return PhotonNetwork.OfflineMode || PhotonNetwork.IsMasterClient;
        }

        internal static bool IsMine(Player player)
        {
            if (player == null)
            {
                return false;
            }
            if (PhotonNetwork.OfflineMode)
            {
                return true;
            }
            // Online, a player is mine only when its PhotonView is owned locally.
            return player.data != null && player.data.view != null && player.data.view.IsMine;
        }

        internal static bool Alive(Player p)
        {
            // Requires a healthHandler because Damage and Push call through it.
            return p != null && p.data != null && !p.data.dead && p.data.healthHandler != null;
        }

        internal static bool IsEnemy(Player owner, Player other)
        {
            if (owner == null || other == null)
            {
                // A missing player counts as an enemy, a player is never its own enemy, and
                // otherwise teams are compared.
                return true;
            }
            if (owner.playerID == other.playerID)
            {
                return false;
            }
            return owner.teamID != other.teamID;
        }

        /// <summary>Other teams, and the owner itself: your own hazards can hurt you.</summary>
        internal static bool CanHurt(Player owner, Player other)
        {
            if (owner == null || other == null)
            {
                return true;
            }
            // Unlike IsEnemy, the owner itself counts as hurtable.
            return other.playerID == owner.playerID || other.teamID != owner.teamID;
        }

        internal static Color ColourOf(Player p)
        {
            try
            {
                PlayerSkin skin = p.GetTeamColors();
                if (skin != null)
                {
                    return skin.color;
                }
            }
            catch
            {
            }
            // Orange is used when there is no skin or the lookup throws.
            return new Color(1f, 0.6f, 0.2f, 1f);
        }

        /// <summary>Parried or shielded? Blocking adds no health.</summary>
        internal static bool IsBlocking(Player p)
        {
            try
            {
                return p != null && p.data != null && p.data.block != null && p.data.block.IsBlocking();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Generic hit: knockback away from 'from', full damage with the shooter's stats.</summary>
        internal static void Damage(Player victim, float amount, Vector2 from, Player attacker)
        {
            // Dead players, non-positive amounts and blocking players take nothing.
            if (!Alive(victim) || amount <= 0f || IsBlocking(victim))
            {
                return;
            }
            Vector2 dir = ((Vector2)victim.transform.position - from);
            // When the two positions coincide the knockback points up, so normalizing a zero
            // vector is avoided.
            dir = dir.sqrMagnitude < 0.0001f ? Vector2.up : dir.normalized;
            Gun g = GunOf(attacker);
            // Passes direction times amount, so the vector's length carries the damage.
            victim.data.healthHandler.CallTakeDamage(dir * amount, victim.transform.position, g != null ? g.gameObject : null, attacker, true);
        }

        internal static void Push(Player victim, Vector2 force, float flying)
        {
            if (!Alive(victim))
            {
                return;
            }
            // Applies the force as an impulse and passes the flying value through.
            victim.data.healthHandler.CallTakeForce(force, ForceMode2D.Impulse, true, false, flying);
        }

        internal static Player PlayerFromCollider(Collider2D col)
        {
            if (col == null)
            {
                return null;
            }
            // Colliders on a child object of the player still resolve to that player.
            return col.GetComponentInParent<Player>();
        }

        /// <summary>Mirrors Gun.getShootRotation's forward vector (works for the server mid-fire).</summary>
        internal static Vector2 AimDirection(Gun gun)
        {
            try
            {
                if (_shootRot == null)
                {
                    // Caches the reflected method once found; if it isn't found the field stays
                    // null and the lookup repeats on the next call.
                    _shootRot = AccessTools.Method(typeof(Gun), "getShootRotation");
                }
                if (_shootRot != null)
                {
                    object rot = _shootRot.Invoke(gun, new object[] { 0, 0, 0f });
                    // Rotating the z-forward axis by the returned rotation and keeping x and y
                    // gives the 2D firing direction.
                    Vector2 f = (Quaternion)rot * Vector3.forward;
                    if (f.sqrMagnitude > 0.0001f)
                    {
                        return f.normalized;
                    }
                }
            }
            catch
            {
            }
            // Reached when reflection fails, throws or yields a near-zero vector.
            if (gun.shootPosition != null)
            {
                return ((Vector2)gun.shootPosition.forward).normalized;
            }
            return gun.transform.right;
        }

        internal static Vector2 Muzzle(Gun gun)
        {
            if (gun.shootPosition != null)
            {
                return gun.shootPosition.position;
            }
            return gun.transform.position;
        }
    }
}
