/*
 * Declares the Reverse Pickpocket card for TelletixCard with a green theme and art key "dud", plus
 * a description and two stat rows. It makes no gun changes.
 */
using JaldaVia.Core;
using JaldaVia.Runtime;
using UnityEngine;

namespace JaldaVia.Cards
{
    public class ReversePickpocketCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon { get { return Weapon.ReversePickpocket; } }
        protected override string Art { get { return "dud"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.PoisonGreen; } }

        protected override string GetDescription()
        {
            return "Pass through an opponent to load a dud. Their next shot is confetti.";
        }

        /// <summary>
        /// Stat(true, …) marks "Dud" as a positive row and Stat(false, …) marks "Revealed by" as a
        /// negative one.
        /// </summary>
        protected override CardInfoStat[] GetStats()
        {
            return new CardInfoStat[]
            {
                Stat(true, "Dud", "1 per opponent"),
                Stat(false, "Revealed by", "A spark")
            };
        }
    }
}
