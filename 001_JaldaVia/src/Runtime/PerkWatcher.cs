using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnboundLib;
using UnboundLib.Networking;
using UnboundLib.Utils;
using ModdingUtils.RoundsEffects;
using ModdingUtils.Utils;
using Photon.Pun;
using JaldaVia.Presentation;

namespace JaldaVia.Runtime
{
    /// <summary>
    /// Runs the per-frame card logic. Combat reaction passives are hooks, not watchers, so they
    /// react to the event instead of sampling every frame; everything here is timing, gravity,
    /// a channel, a held position, or a world object that needs to move every frame.
    /// </summary>
    internal sealed class PerkWatcher : MonoBehaviour
    {
        void Update()
        {
            // A throw from this tick is logged with its system's name and does not stop the ticks
            // after it.
            try { Perks.Tick(); } catch (System.Exception e) { Plugin.Warn("Perks: " + e.Message); }
            JaldaVia.Extras.Guard.Bipolar_Tick();

            try { Arsenal.Tick(); } catch (System.Exception e) { Plugin.Warn("Arsenal: " + e.Message); }

            try { Movement.Tick(); } catch (System.Exception e) { Plugin.Warn("Movement: " + e.Message); }

            try { Moves.Tick(); } catch (System.Exception e) { Plugin.Warn("Moves: " + e.Message); }

            try { Tricks.Tick(); } catch (System.Exception e) { Plugin.Warn("Tricks: " + e.Message); }
        }
    }

    /// <summary>
    /// Stilts spend their own Jump on the drop, so the game must not also run its jump. The game's
    /// input clears its jump request after it calls PlayerJump.Jump, so anything set from Update or
    /// LateUpdate is already gone by the time of the next FixedUpdate and never fires. The request has
    /// to be cancelled here, inside the call, which is the one place it is still true.
    /// </summary>
    [HarmonyPatch(typeof(PlayerJump), "Jump")]
    internal static class StiltsJumpPatch
    {
        static bool Prefix(PlayerJump __instance)
        {
            try
            {
                // Player is looked for on the same object first, then on a parent.
                var p = __instance.GetComponent<Player>() ?? __instance.GetComponentInParent<Player>();
                if (!Plunge.Active(p)) return true;
                // Tells the postfix this jump was taken over by the dive.
                Stilts.Intercepted = true;
                return false;
            }
            catch (System.Exception e) { Plugin.Warn("Jump: " + e.Message); return true; }
        }

        static void Postfix(PlayerJump __instance, bool __runOriginal)
        {
            try
            {
                // Harmony passes false here when a prefix skipped the original. The flag is
                // cleared either way, and the movement hooks do not run for an intercepted jump.
                if (!__runOriginal) { Stilts.Intercepted = false; return; }
                if (Stilts.Intercepted) { Stilts.Intercepted = false; return; }
                var p = __instance.GetComponent<Player>() ?? __instance.GetComponentInParent<Player>();

                // The movement cards act on the jump itself rather than on a condition the next
                // frame, because a condition does not engage on any jump that the airborne-jump
                // limit or the airtime-to-jumps mechanics turn away.
                Movement.SkateJumped(p);
                Movement.AfterJump(p);
            }
            catch (System.Exception e) { Plugin.Warn("Passenger: " + e.Message); }
        }
    }
}
