/*
 * Declares the Stilts card: weapon, yellow theme, "stilts" art, description and three stat rows.
 * Title, rarity and setup come from TelletixCard.
 */
using JaldaVia.Core;
using JaldaVia.Runtime;
using UnityEngine;

namespace JaldaVia.Cards
{
    public class StiltsCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon { get { return Weapon.Stilts; } }
        protected override string Art { get { return "stilts"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.FirepowerYellow; } }

        protected override string GetDescription()
        {
            return "Hold W on the ground to rise on stilts over low shots. Space still jumps. Your legs can be hit.";
        }

        /// <summary>
        /// One positive row and two negative ones. "+2.2" is display text, not a value read by this
        /// class.
        /// </summary>
        protected override CardInfoStat[] GetStats()
        {
            return new CardInfoStat[]
            {
                Stat(true, "Height", "+2.2"),
                Stat(false, "Legs", "Can be shot"),
                Stat(false, "Speed", "Slow")
            };
        }
    }
}
