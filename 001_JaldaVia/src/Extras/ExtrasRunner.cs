using System;
using UnityEngine;

namespace JaldaVia.Extras
{
    // One host for all of the new cards: each card's per-frame work runs here, one
    // guarded step at a time, so a failure in one card never stops the others.
    internal sealed class ExtrasRunner : MonoBehaviour
    {
        private void Update()
        {
            // Opened before any card runs and ticked after the last, so every card's work this
            // frame falls between the two calls.
            Presentation.Visuals.BeginFrame();

            // The order is fixed: a card later in the list sees whatever the earlier ones changed
            // this frame.
            try { Spring.Tick(); }
            catch (Exception e) { Guard.Warn("Spring Loaded", e); }

            try { Boosts.Tick(); }
            catch (Exception e) { Guard.Warn("Rubber Soul / Redline", e); }

            try { Dance.Tick(); }
            catch (Exception e) { Guard.Warn("Dance Dance", e); }

            try { Slip.Tick(); }
            catch (Exception e) { Guard.Warn("Slipstream", e); }

            try { Wild.Tick(); }
            catch (Exception e) { Guard.Warn("Wild Magic", e); }

            try { Images.Tick(); }
            catch (Exception e) { Guard.Warn("Mirror Image", e); }

            try { Spells.Tick(); }
            catch (Exception e) { Guard.Warn("Spell cards", e); }

            try { LastWordFix.Tick(); }
            catch (Exception e) { Guard.Warn("Last Word", e); }

            try { RideSafe.Tick(); }
            catch (Exception e) { Guard.Warn("Bullet Rider", e); }

            try { PlungeFix.Tick(); }
            catch (Exception e) { Guard.Warn("Plunge", e); }

            try { Quiet.Tick(); }
            catch (Exception e) { Guard.Warn("Saw sound", e); }

            // After every card has run.
            Presentation.Visuals.Tick();
        }

        // Everything below goes back to the game's own state once this behaviour stops.
        private void OnDisable()
        {
            // Unity calls OnDisable before OnDestroy, so one shutdown can reset twice in a row.
            Presentation.Visuals.Reset();
        }

        private void OnDestroy()
        {
            Presentation.Visuals.Reset();
        }

        private void OnApplicationQuit()
        {
            Presentation.Visuals.Reset();
        }

        private void OnLevelWasLoaded(int level)
        {
            // A level load also resets, even though this behaviour keeps running.
            Presentation.Visuals.Reset();
        }
    }
}
