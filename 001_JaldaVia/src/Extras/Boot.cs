/*
 * Builds eleven more cards through UnboundLib's CustomCard.BuildCard, adds an ExtrasRunner
 * component to the plugin's GameObject, and registers game mode hooks that clear per-player state
 * and notify the Wild Magic and spell code. Each card, the runner and each hook group sit in their
 * own try/catch, so one failure is logged as a warning and the rest still load. Reset runs on
 * game, round and point start and wipes state such as the Redline meter and Rubber Soul buff kept
 * in Boosts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using JaldaVia.Core;
using JaldaVia.Runtime;

namespace JaldaVia.Extras
{
    /// <summary> Registers the later cards, and clears the per point state. </summary>
    internal static class Boot
    {
        internal static void OnStart(Plugin plugin)
        {
            // If one BuildCard call throws, only its message is logged and the next card is still
            // built. The callback is what stores the CardInfo in the card's static Card field, so
            // that field is set only once the callback runs.
            try { CustomCard.BuildCard<Cards.SpringLoadedCard>(c => { Cards.SpringLoadedCard.Card = c; Plugin.Log("Registered card: Spring Loaded"); }); }
            catch (Exception e) { Plugin.Warn("Could not build Spring Loaded: " + e.Message); }
            try { CustomCard.BuildCard<Cards.SlipstreamCard>(c => { Cards.SlipstreamCard.Card = c; Plugin.Log("Registered card: Slipstream"); }); }
            catch (Exception e) { Plugin.Warn("Could not build Slipstream: " + e.Message); }
            try { CustomCard.BuildCard<Cards.RubberSoulCard>(c => { Cards.RubberSoulCard.Card = c; Plugin.Log("Registered card: Rubber Soul"); }); }
            catch (Exception e) { Plugin.Warn("Could not build Rubber Soul: " + e.Message); }
            try { CustomCard.BuildCard<Cards.RedlineCard>(c => { Cards.RedlineCard.Card = c; Plugin.Log("Registered card: Redline"); }); }
            catch (Exception e) { Plugin.Warn("Could not build Redline: " + e.Message); }
            try { CustomCard.BuildCard<Cards.WildMagicCard>(c => { Cards.WildMagicCard.Card = c; Plugin.Log("Registered card: Wild Magic"); }); }
            catch (Exception e) { Plugin.Warn("Could not build Wild Magic: " + e.Message); }
            try { CustomCard.BuildCard<Cards.PolymorphCard>(c => { Cards.PolymorphCard.Card = c; Plugin.Log("Registered card: Polymorph"); }); }
            catch (Exception e) { Plugin.Warn("Could not build Polymorph: " + e.Message); }
            try { CustomCard.BuildCard<Cards.DimensionDoorCard>(c => { Cards.DimensionDoorCard.Card = c; Plugin.Log("Registered card: Dimension Door"); }); }
            catch (Exception e) { Plugin.Warn("Could not build Dimension Door: " + e.Message); }
            try { CustomCard.BuildCard<Cards.MirrorImageCard>(c => { Cards.MirrorImageCard.Card = c; Plugin.Log("Registered card: Mirror Image"); }); }
            catch (Exception e) { Plugin.Warn("Could not build Mirror Image: " + e.Message); }
            try { CustomCard.BuildCard<Cards.AnimateObjectsCard>(c => { Cards.AnimateObjectsCard.Card = c; Plugin.Log("Registered card: Animate Objects"); }); }
            catch (Exception e) { Plugin.Warn("Could not build Animate Objects: " + e.Message); }
            try { CustomCard.BuildCard<Cards.OttoDanceCard>(c => { Cards.OttoDanceCard.Card = c; Plugin.Log("Registered card: Otto's Irresistible Dance"); }); }
            catch (Exception e) { Plugin.Warn("Could not build Otto's Irresistible Dance: " + e.Message); }
            try { CustomCard.BuildCard<Cards.SummonChairCard>(c => { Cards.SummonChairCard.Card = c; Plugin.Log("Registered card: Summon Chair"); }); }
            catch (Exception e) { Plugin.Warn("Could not build Summon Chair: " + e.Message); }
            // AddComponent attaches the runner to the plugin's own GameObject, so it is destroyed
            // along with that object.
            try { plugin.gameObject.AddComponent<ExtrasRunner>(); }
            catch (Exception e) { Plugin.Warn("Extras runner: " + e.Message); }
            try
            {
                // Reset is added for game, point and round start, so the state is cleared at the
                // start of every point, not just every round.
                GameModeManager.AddHook(GameModeHooks.HookGameStart, Reset);
                GameModeManager.AddHook(GameModeHooks.HookPointStart, Reset);
                GameModeManager.AddHook(GameModeHooks.HookRoundStart, Reset);
                GameModeManager.AddHook(GameModeHooks.HookRoundEnd, Wild.OnRoundEnd);
                GameModeManager.AddHook(GameModeHooks.HookPointStart, Wild.OnPointStart);
                GameModeManager.AddHook(GameModeHooks.HookPointStart, Spells.OnPointStart);
                Images.RegisterHooks();
            }
            catch (Exception e) { Plugin.Warn("Extras hooks: " + e.Message); }
            // A separate try keeps these door hooks from being skipped when adding one of the
            // hooks above throws.
            try
            {
                // Spells.OnDoorBoundary runs on seven phase changes, from game start through pick
                // start to game end, while battle start alone goes to OnDoorBattle.
                GameModeManager.AddHook(GameModeHooks.HookPointEnd, Spells.OnDoorBoundary);
                GameModeManager.AddHook(GameModeHooks.HookRoundEnd, Spells.OnDoorBoundary);
                GameModeManager.AddHook(GameModeHooks.HookPickStart, Spells.OnDoorBoundary);
                GameModeManager.AddHook(GameModeHooks.HookGameEnd, Spells.OnDoorBoundary);
                GameModeManager.AddHook(GameModeHooks.HookGameStart, Spells.OnDoorBoundary);
                GameModeManager.AddHook(GameModeHooks.HookRoundStart, Spells.OnDoorBoundary);
                GameModeManager.AddHook(GameModeHooks.HookPointStart, Spells.OnDoorBoundary);
                GameModeManager.AddHook(GameModeHooks.HookBattleStart, Spells.OnDoorBattle);
            }
            catch (Exception e) { Plugin.Warn("Door boundary hooks: " + e.Message); }
        }

        /// <summary>
        /// Returns IEnumerator because GameModeManager hooks take that shape; all work is done at
        /// once and the coroutine ends with yield break.
        /// </summary>
        private static IEnumerator Reset(IGameModeHandler gm)
        {
            // Spring and Quiet are reset outside the try, so an exception from either escapes this
            // hook and the resets after them do not run.
            Spring.ResetAll();
            Quiet.ResetAll();
            // These six share one try, so if one throws, the ones after it are skipped for that
            // call. Boosts.ResetAll hides each Redline meter and zeroes Level, Charge and the
            // Rubber Soul bonus.
            try { RideSafe.ResetAll(); PlungeFix.ResetCooldowns(); Boosts.ResetAll(); Dance.ResetAll(); Slip.ResetAll(); WildBlobs.ClearAll(); }
            catch (Exception e) { Guard.Warn("Point reset", e); }
            yield break;
        }
    }
}
