/*
 * Declares the Pacemaker card for TelletixCard with a blue theme and art key "dance", which
 * differs from the class name. It has two positive stat rows.
 */
using JaldaVia.Core;
using JaldaVia.Runtime;
using UnityEngine;

namespace JaldaVia.Cards
{
    public class PacemakerCard : TelletixCard
    {
        internal static CardInfo Card;

        /// <summary>
        /// TelletixCard uses this value to find the card's entry in Rules.Cards for the title and
        /// rarity. The Art key above is separate from it.
        /// </summary>
        protected internal override Weapon Weapon { get { return Weapon.Pacemaker; } }
        protected override string Art { get { return "dance"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.DefensiveBlue; } }

        protected override string GetDescription()
        {
            return "Arrows fall towards a line above your head. Hold S and press each arrow's direction as it lands to heal.";
        }

        protected override CardInfoStat[] GetStats()
        {
            return new CardInfoStat[]
            {
                Stat(true, "Each step", "+2.6% max health"),
                Stat(true, "5-step streak", "+5% per step")
            };
        }
    }
}
