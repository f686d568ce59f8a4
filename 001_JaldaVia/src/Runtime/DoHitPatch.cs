/*
 * A Harmony postfix on ProjectileHit.RPCA_DoHit. After the original method runs, it passes each
 * hit first to the payload handler and then to the perk handler.
 */
using JaldaVia.Core;
using HarmonyLib;
using UnityEngine;

namespace JaldaVia.Runtime
{
    /// <summary>
    /// Every projectile hit passes through here and is handed on to the payload and perk handlers.
    /// </summary>
    [HarmonyPatch(typeof(ProjectileHit), "RPCA_DoHit")]
    internal static class DoHitPatch
    {
        private static void Postfix(ProjectileHit __instance, Vector2 hitPoint, Vector2 hitNormal,
            Vector2 vel, int viewID, bool wasBlocked)
        {
            // Each handler has its own try, so an exception in the payload code is logged and the
            // perk handler still runs.
            try
            {
                Payload.OnProjectileHit(__instance, hitPoint, hitNormal, vel, viewID, wasBlocked);
            }
            catch (System.Exception e)
            {
                Plugin.Warn("DoHit: " + e.Message);
            }

            try
            {
                Perks.OnBulletHit(__instance, hitPoint, hitNormal, viewID, wasBlocked);
            }
            catch (System.Exception e)
            {
                Plugin.Warn("DoHit perks: " + e.Message);
            }
        }
    }
}
