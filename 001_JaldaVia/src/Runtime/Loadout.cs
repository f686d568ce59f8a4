using System.Collections.Generic;
using JaldaVia.Core;
using JaldaVia.Extras;
using UnboundLib;
using UnityEngine;

namespace JaldaVia.Runtime
{
    /// Reads the Weapon cards a player has collected.
    internal static class Loadout
    {
        internal static readonly Dictionary<int, Weapon> Cache = new Dictionary<int, Weapon>();
        internal static int _cacheFrame = -1;

        internal static void Invalidate()
        {
            Cache.Clear();
        }

        internal static Weapon Of(Player player)
        {
            return Stacks.Of(player);
        }

        internal static bool Has(Player player, Weapon card)
        {
            // Weapon is a flag set, so any overlap counts. Passing several flags asks whether any
            // one of them is held.
            return (Of(player) & card) != 0;
        }

        /// How many copies of a weapon the player holds.
        internal static int Count(Player player, Weapon card)
        {
            return Stacks.Count(player, card);
        }

        /// <summary>
        /// The Gravity Well is a one-shot device, so a player holding it gets a magazine of one round.
        /// The magazine is only written when it differs, and the ammo display is redrawn afterwards.
        /// </summary>
        internal static void EnforceMagazine(Player player)
        {
            try
            {
                if (player == null)
                {
                    return;
                }
                if ((Of(player) & Weapon.GravityWell) == 0)
                {
                    return;
                }
                Gun gun = Util.GunOf(player);
                if (gun == null)
                {
                    return;
                }
                GunAmmo ammo = gun.GetComponentInChildren<GunAmmo>(true);
                if (ammo == null)
                {
                    return;
                }
                // Returning here limits the write and the redraw to frames where the magazine
                // actually changes.
                if (ammo.maxAmmo == 1)
                {
                    return;
                }
                ammo.maxAmmo = 1;
                // A failed redraw is swallowed so the new magazine size still stands.
                try
                {
                    ammo.ReDrawTotalBullets();
                }
                catch
                {
                }
            }
            catch (System.Exception e)
            {
                Plugin.Warn("EnforceMagazine: " + e.Message);
            }
        }

        /// <summary>
        /// Each player is handled in its own try, so one failure does not stop the pass. Players
        /// without the well return at the flag check.
        /// </summary>
        internal static void EnforceMagazines()
        {
            if (PlayerManager.instance == null || PlayerManager.instance.players == null)
            {
                return;
            }
            Invalidate();
            foreach (Player p in PlayerManager.instance.players)
            {
                EnforceMagazine(p);
            }
        }
    }
}
