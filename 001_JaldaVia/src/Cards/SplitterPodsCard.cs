/*
 * Defines the splitting bullet card with display data only: weapon value, "splitter" art key,
 * green theme and two stat lines.
 */
using ModdingUtils.RoundsEffects;
using UnboundLib;
using UnboundLib.Cards;
using UnityEngine;
using JaldaVia.Core;
using JaldaVia.Runtime;

namespace JaldaVia.Cards
{
    public class SplitterPodsCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon { get { return Weapon.SplitterPods; } }
        protected override string Art { get { return "splitter"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.PoisonGreen; } }

        protected override string GetDescription()
        {
            return "Bullets split into six shortly after firing.";
        }

        protected override CardInfoStat[] GetStats()
        {
            // "6 x 25%" reads as six pieces at 25% each, which adds up to 150% of one shot across
            // all six, while the pod itself does no damage.
            return new CardInfoStat[]
            {
                Stat(true, "Split", "6 x 25%"),
                Stat(false, "Pod damage", "None"),
            };
        }
    }
}
