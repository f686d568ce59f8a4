/*
 * Runs per-tick and reset work for the runtime systems, each through a wrapper that catches any
 * exception and hands it to Warn under a fixed label. Warn writes at most one line per label every
 * 5 seconds of unscaled time, reporting the innermost exception's type and message through
 * Plugin.Warn.
 */
using System;
using System.Collections.Generic;

namespace JaldaVia.Extras
{
    internal static class Guard
    {
        /// <summary>
        /// Unscaled time of each label's last written warning; entries are never removed.
        /// </summary>
        private static readonly Dictionary<string, float> LastWarned = new Dictionary<string, float>();

        /* logging, at most once every 5 seconds per key ---------- */

        internal static void Warn(string what, System.Exception ex)
        {
            // Logging failures are swallowed too, so Warn never throws back into the wrapper that
            // called it.
            try
            {
                // Unscaled time is not affected by Time.timeScale, so the throttle keeps counting
                // while the game is slowed or paused.
                float t = UnityEngine.Time.unscaledTime;
                float last;
                // Example: a label written at t=10 stays silent for a warning at 14.9 and is
                // written again at 15.0; the stamp only moves when a line is actually written.
                if (LastWarned.TryGetValue(what, out last) && t - last < 5f) return;
                LastWarned[what] = t;
                // Follows InnerException to the end so a wrapped failure reports its deepest
                // cause.
                System.Exception root = ex;
                while (root.InnerException != null) root = root.InnerException;
                Plugin.Warn(what + ": " + root.GetType().Name + ": " + root.Message);
            }
            catch { }
        }

        /* per-tick entry points: each wraps the call in try/catch with Warn() so a
         * single card failure can't break the others. */

        internal static void Bipolar_Tick() { try { Runtime.Bipolar.Tick(); } catch (System.Exception ex) { Warn("Bipolar", ex); } }

        /* reset helpers, same pattern */

        internal static void Hazards_ClearAll()        { try { Runtime.Hazards.ClearAll(); }        catch (System.Exception ex) { Warn("Cleanup Hazards", ex); } }
        /// <summary>
        /// Each wrapper has its own label, so its warnings are throttled apart from the others, and
        /// a caller running several resets in a row goes on past a failing one.
        /// </summary>
        internal static void Perks_ResetAll()           { try { Runtime.Perks.ResetAll(); }           catch (System.Exception ex) { Warn("Cleanup Perks", ex); } }
        internal static void Tricks_ResetAll()          { try { Runtime.Tricks.ResetAll(); }          catch (System.Exception ex) { Warn("Cleanup Tricks", ex); } }
        internal static void Moves_ResetAll()           { try { Runtime.Moves.ResetAll(); }           catch (System.Exception ex) { Warn("Cleanup Moves", ex); } }
        internal static void Arsenal_ResetAll()         { try { Runtime.Arsenal.ResetAll(); }         catch (System.Exception ex) { Warn("Cleanup Arsenal", ex); } }
        internal static void Movement_ResetAll()        { try { Runtime.Movement.ResetAll(); }        catch (System.Exception ex) { Warn("Cleanup Movement", ex); } }
        internal static void Bipolar_ClearAll()         { try { Runtime.Bipolar.ClearAll(); }         catch (System.Exception ex) { Warn("Cleanup Bipolar", ex); } }
        internal static void GunController_ResetAll()   { try { Runtime.GunController.ResetAll(); }   catch (System.Exception ex) { Warn("Cleanup GunController", ex); } }
        internal static void HarpoonLine_ResetAll()     { try { Runtime.HarpoonLine.ResetAll(); }     catch (System.Exception ex) { Warn("Cleanup HarpoonLine", ex); } }
        internal static void LaunchedBox_ClearAll()     { try { Runtime.LaunchedBox.ClearAll(); }     catch (System.Exception ex) { Warn("Cleanup LaunchedBox", ex); } }
        internal static void Loadout_EnforceMagazines() { try { Runtime.Loadout.EnforceMagazines(); } catch (System.Exception ex) { Warn("Cleanup Loadout", ex); } }
    }
}
