using HarmonyLib;
using UnityEngine;

namespace JaldaVia.Runtime
{
    [HarmonyPatch(typeof(HealthHandler), "DoDamage")]
    internal static class DoDamagePatch
    {
        /// <summary>
        /// The hit is scaled first (extra copies, boosts, Wild Magic, harmless images and riders),
        /// so the Plunge guard and the perks see what would really land. Returning false skips the
        /// game's damage: a hit made harmless, deflected by the Plunge blade, or swallowed by a perk.
        /// An exception lets the hit land as changed so far.
        /// </summary>
        private static bool Prefix(HealthHandler __instance, ref Vector2 damage, Player damagingPlayer,
            bool lethal, bool ignoreBlock)
        {
            try
            {
                bool hurt = damage != Vector2.zero;
                damage = JaldaVia.Extras.Stacks.Damage(damage, __instance, damagingPlayer);
                if (hurt && damage == Vector2.zero) return false;
                if (Plunge.Shields(__instance.GetComponent<Player>() ?? __instance.GetComponentInParent<Player>(), damage))
                    return false;
                return Perks.OnDamage(__instance, ref damage, damagingPlayer, lethal, ignoreBlock);
            }
            catch (System.Exception e)
            {
                Plugin.Warn("DoDamage: " + e.Message);
                return true;
            }
        }
    }
}
