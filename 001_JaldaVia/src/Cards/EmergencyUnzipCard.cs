/*
 * Declares the Emergency Unzip card for TelletixCard with a pink theme, "unzip" art, a description
 * and two stat rows. It leaves the gun untouched.
 */
using JaldaVia.Core;
using JaldaVia.Runtime;
using UnityEngine;

namespace JaldaVia.Cards
{
    public class EmergencyUnzipCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon { get { return Weapon.EmergencyUnzip; } }
        protected override string Art { get { return "unzip"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.MagicPink; } }

        protected override string GetDescription()
        {
            return "A lethal hit splits you in two. Reach your other half in 3s to reform.";
        }

        /// <summary>
        /// The numbers in these rows and in the description are display text only. Nothing in this
        /// class reads or enforces them, so they must be kept in step with the weapon by hand.
        /// </summary>
        protected override CardInfoStat[] GetStats()
        {
            return new CardInfoStat[]
            {
                Stat(true, "Reform", "20% health"),
                Stat(false, "Either half dies", "You die")
            };
        }
    }
}
