/*
 * Registers the Boss Rush solo mode by passing its display name and description to SoloHandler for
 * GM_BossRush.
 */
using UnityEngine;
using UnityEngine.UI;

using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.GameModes;

using JaldaVia.Core;
using JaldaVia.Runtime;

namespace JaldaVia.Modes
{
    public sealed class BossRushHandler : SoloHandler<GM_BossRush>
    { 
        /// <summary>
        /// Holds the same text as the name passed to the base constructor below, so the two must be
        /// changed together.
        /// </summary>
        internal const string Id = "Boss Rush";

        public BossRushHandler() : base("Boss Rush", "Solo or 2-4 player co-op. Beat eight bosses in a row, each built from this mod's cards. Pick a card after every win. Lose and you can retry the same boss.") { }
    }
}
