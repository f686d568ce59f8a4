/*
 * Wire reports whether Photon runs online and pairs a local action with an RPC. While the local
 * action runs it raises a flag that makes both Echo overloads return false. Stat wraps speed and
 * shot-count lookups with clamping, and applies damage followed by on-hit effects.
 */
using JaldaVia.Runtime;
using ModdingUtils.RoundsEffects;
using Photon.Pun;
using UnityEngine;
using UnboundLib;

namespace JaldaVia.Extras
{
    internal static class Wire
    {
        internal static bool Online { get { return !PhotonNetwork.OfflineMode; } }

        internal static void Now(System.Type type, string method, object[] args, System.Action local)
        {
            // Offline mode skips the local action and only sends the RPC.
            if (!Online) { NetworkingManager.RPC(type, method, args); return; }
            _direct = true;
            // The finally clears the flag even if local throws; the exception then propagates, and
            // the RPC below is not sent.
            try { local(); } finally { _direct = false; }
            UnboundLib.NetworkingManager.RPC(type, method, args);
        }

        private static bool _direct;

        /// <summary>
        /// True only when online, outside a Now local action, and for a view owned here.
        /// </summary>
        internal static bool Echo(PhotonView view)
        {
            return Online && !_direct && view != null && view.IsMine;
        }

        internal static bool Echo(int playerId)
        {
            return Online && !_direct && Util.IsMine(Util.PlayerById(playerId));
        }
    }
    internal static class Stat
    {
        internal static float BulletSpeed(Player p)
        {
            return RideSafe.SpeedScale(p);
        }

        internal static float Speed(Player p)
        {
            return Movement.SpeedStat(p);
        }

        internal static int Shots(Player p)
        {
            try
            {
                Gun g = Util.GunOf(p);
                // Clamps to 1 to 8; for example 12 becomes 8 and 0 becomes 1. A missing gun or any
                // exception yields 1.
                return g != null ? Mathf.Clamp(g.numberOfProjectiles, 1, 8) : 1;
            }
            catch { return 1; }
        }

        internal static int Shots(int numberOfProjectiles)
        {
            return System.Math.Max(1, System.Math.Min(8, numberOfProjectiles));
        }

        internal static void Hit(Player owner, Player victim, float amount, Vector2 from)
        {
            // Null players or non-positive amounts do nothing, so a zero-damage call triggers no
            // on-hit effects.
            if (owner == null || victim == null || amount <= 0f) return;
            Util.Damage(victim, amount, from, owner);
            // The damage is already applied by this point, so a failure in the on-hit effects is
            // logged without undoing the hit.
            try
            {
                JaldaVia.Runtime.Payload.OnRayPlayer(owner, JaldaVia.Runtime.Loadout.Of(owner),
                    victim, amount, false);
                Perks.TryPotato(owner, victim);
            }
            catch (System.Exception ex) { Guard.Warn("On-hit cards", ex); }
        }
    }
}
