using System;
using System.Reflection;
using HarmonyLib;
using UnboundLib.GameModes;

namespace JaldaVia.Modes;

/// <summary>
/// Ready-up hook for the solo modes' own start flow.
/// </summary>
[HarmonyPatch(typeof(CharacterSelectionInstance), "ReadyUp")]
[HarmonyPriority(Priority.First)]
internal static class SoloReadyPatch
{
    private static FieldInfo _ready;

    /// <summary>
    /// The solo start: sets isReady, closes the main menu and starts the current handler's
    /// game. Returns false on a solo handler; a non-solo handler falls through to the base.
    /// </summary>
    internal static bool SoloStart(CharacterSelectionInstance __instance)
    {
        // Any exception falls back to returning true, so the base ReadyUp still runs and the
        // player is not stuck unready.
        try
        {
            if (!(GameModeManager.CurrentHandler is ISoloMode))
            {
                return true;
            }

            // The isReady lookup is cached after the first success; a failed lookup stays null and
            // is retried on the next ready-up.
            if (_ready == null)
            {
                _ready = AccessTools.Field(typeof(CharacterSelectionInstance), "isReady");
            }

            _ready?.SetValue(__instance, true);
            // A failing menu close is swallowed so the game still starts.
            try
            {
                MainMenuHandler.instance.Close();
            }
            catch
            {
            }
            GameModeManager.CurrentHandler.StartGame();
            return false;
        }
        catch (Exception e)
        {
            Plugin.Warn("Solo ready: " + e.Message);
            return true;
        }
    }

    /// <summary>
    /// Defers to the co-op ready check; false skips the base ReadyUp.
    /// </summary>
    private static bool Prefix(CharacterSelectionInstance __instance)
    {
        return Extras.Coop.Ready(__instance);
    }
}
