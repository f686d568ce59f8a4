/*
 * Each Tick walks all players and, for each living one where Util.IsMine is true, who holds Last
 * Word and whose gun has exactly one round, writes 0 into GunAmmo's private freeReloadCounter
 * through reflection. The field is looked up once, on the first such case, and reused after.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using JaldaVia.Core;
using JaldaVia.Runtime;

namespace JaldaVia.Extras
{
    /// <summary>
    /// While Last Word is held and exactly one round is left in a larger magazine,
    /// the free reload timer is held at zero, so the last round is not refilled by waiting.
    /// </summary>
    internal static class LastWordFix
    {
        private static FieldInfo _free;
        private static bool _resolved;

        /// <summary>
        /// For example current 1 of max 6, not reloading, holds; a one-round magazine or a reload
        /// in progress does not, so normal reloads still refill.
        /// </summary>
        internal static bool Holds(int current, int max, bool reloading)
        {
            return current == 1 && max > 1 && !reloading;
        }

        internal static void Tick()
        {
            if (PlayerManager.instance == null || PlayerManager.instance.players == null) return;
            List<Player> all = PlayerManager.instance.players;
            for (int i = 0; i < all.Count; i++)
            {
                Player p = all[i];
                if (p == null || !Util.IsMine(p) || !Util.Alive(p)) continue;
                if (!Loadout.Has(p, Weapon.LastWord)) continue;
                Gun gun = Util.GunOf(p);
                GunAmmo ammo = gun != null ? gun.GetComponentInChildren<GunAmmo>(true) : null;
                if (ammo == null) continue;
                if (!Holds(AmmoBox.Current(ammo), ammo.maxAmmo, gun.isReloading)) continue;

                if (!_resolved)
                {
                    _resolved = true;
                    _free = AccessTools.Field(typeof(GunAmmo), "freeReloadCounter");
                    // If the field is missing or not a float, _free is cleared and the warning
                    // fires only once because _resolved is already true; later ticks then skip the
                    // write.
                    if (_free == null || _free.FieldType != typeof(float))
                    {
                        _free = null;
                        Plugin.Warn("Last Word: this game build has no GunAmmo.freeReloadCounter; "
                                    + "the last round can still be refilled by waiting.");
                    }
                }
                if (_free != null) _free.SetValue(ammo, 0f);
            }
        }
    }
}
