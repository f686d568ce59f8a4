/*
 * Harmony prefix on HealthHandler.TakeForce that passes the incoming force through Wild.Force,
 * then Perks, then Tricks, each seeing the result of the one before, before the game applies it;
 * an exception is logged and the force set so far is kept.
 */
using HarmonyLib;

namespace JaldaVia.Runtime
{
    [HarmonyPatch(typeof(HealthHandler), "TakeForce")]
    internal static class TakeForcePatch
    {
        private static void Prefix(HealthHandler __instance, ref UnityEngine.Vector2 force)
        {
            try
            {
                force = JaldaVia.Extras.Wild.Force(__instance, force);
                Perks.OnForce(__instance, ref force);
                Tricks.OnForce(
                    __instance.GetComponent<Player>() ?? __instance.GetComponentInParent<Player>(),
                    ref force);
            }
            catch (System.Exception e)
            {
                Plugin.Warn("TakeForce: " + e.Message);
            }
        }
    }
}
