/*
 * Harmony prefix on Gravity.FixedUpdate: it returns false, which skips the game's gravity step,
 * for a player Movement.HoldsGravity reports as held; on any exception it returns true and lets
 * the game's step run.
 */
using HarmonyLib;

namespace JaldaVia.Runtime
{
    [HarmonyPatch(typeof(Gravity), "FixedUpdate")]
    internal static class GravityPatch
    {
        private static bool Prefix(Gravity __instance)
        {
            try
            {
                return !Movement.HoldsGravity(
                    __instance.GetComponent<Player>()
                    ?? __instance.GetComponentInParent<Player>());
            }
            catch
            {
                return true;
            }
        }
    }
}
