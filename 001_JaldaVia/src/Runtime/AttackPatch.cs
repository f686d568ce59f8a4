using System;
using HarmonyLib;
using UnityEngine;
using JaldaVia.Core;

namespace JaldaVia.Runtime
{
    // Single gun gate. Presentation can veto fire entirely; dud shots consume nothing; melee weapons
    // fire no bullet; then hand off to the shared fire-control for Laser/Railgun/ChargeCannon/BoxLauncher.
    // Every other weapon falls through to the vanilla gun.
    [HarmonyPatch(typeof(Gun), nameof(Gun.Attack))]
    internal static class AttackPatch
    {
        internal static bool Passthrough;
        internal static float PassthroughDamage = 1f;

        /// <summary>
        /// Harmony prefix. Returning false skips vanilla Attack, and __result becomes its return
        /// value.
        /// </summary>
        private static bool Prefix(Gun __instance, ref bool __result, ref float damageM)
        {
            // The veto sits outside the try, so the fallback to vanilla in the catch never
            // bypasses it.
            if (!Presentation.Visuals.CanFire(__instance)) { __result = false; return false; }
            try
            {
                if (Passthrough)
                {
                    // Explicit vanilla fire.
                    damageM *= PassthroughDamage;
                    return true;
                }
                Player p = __instance.player;
                if (p == null) return true;
                if (Extras.Wild.InGrace(p)) { __result = false; return false; }
                // A dud reports true to the caller while vanilla is skipped.
                if (Perks.TryDud(__instance, p)) { __result = true; return false; }
                Core.Weapon w = Loadout.Of(p);
                if ((w & (Core.Weapon.KineticHammer | Core.Weapon.WreckingBall | Core.Weapon.Katana)) != 0)
                { __result = false; return false; } // no bullet: the hammer/ball/katana are melee
                if ((w & (Core.Weapon.Laser | Core.Weapon.Railgun | Core.Weapon.ChargeCannon | Core.Weapon.BoxLauncher)) == 0)
                    return true;
                // On other clients these weapons run the vanilla path.
                if (!Util.IsMine(p)) return true;
                GunController ctrl = GunController.Ensure(p);
                if (ctrl == null) return true;
                // Returning true from HandleAttack lets vanilla fire as well.
                if (ctrl.HandleAttack(__instance, w)) return true; // vanilla fires through (box use, etc.)
                __result = false;
                return false;
            }
            catch (Exception e) { Plugin.Warn("Attack: " + e.Message); return true; }
        }
    }

}
