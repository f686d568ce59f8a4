/*
 * Describes the shard card with display data only, in the red theme, with no Setup or pick hook.
 */
using ModdingUtils.RoundsEffects;
using UnboundLib;
using UnboundLib.Cards;
using UnityEngine;
using JaldaVia.Core;
using JaldaVia.Runtime;

namespace JaldaVia.Cards
{
    public class PorcupineCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon { get { return Weapon.Porcupine; } }
        protected override string Art { get { return "porcupine"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.DestructiveRed; } }

        protected override string GetDescription()
        {
            // The block trigger and the reset each round are stated only in this sentence; the
            // stats list the limit of 6 shards and 8% of max health per shard.
            return "Bullets that hit you leave shards. Block to fire them. Resets each round.";
        }

        protected override CardInfoStat[] GetStats()
        {
            return new CardInfoStat[]
            {
                Stat(true, "Shards", "Up to 6"),
                Stat(true, "Shard damage", "8% max health"),
            };
        }
    }
}
