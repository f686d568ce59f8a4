/*
 * Declares the Harpoon card: weapon, blue theme, "harpoon" art, text and two positive stat rows.
 * Title and rarity are looked up from Rules.Cards by the base class.
 */
using JaldaVia.Core;
using JaldaVia.Runtime;
using UnityEngine;

namespace JaldaVia.Cards
{
    public class HarpoonCard : TelletixCard
    {
        internal static CardInfo Card;

        /// <summary>
        /// This value is the only link between the card and its entry in Rules.Cards. Changing it
        /// changes the title and rarity that TelletixCard finds.
        /// </summary>
        protected internal override Weapon Weapon { get { return Weapon.Harpoon; } }
        protected override string Art { get { return "harpoon"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.DefensiveBlue; } }

        protected override string GetDescription()
        {
            return "Block to fire a harpoon. Hold block to reel in.";
        }

        protected override CardInfoStat[] GetStats()
        {
            return new CardInfoStat[]
            {
                Stat(true, "Harpoon", "On block"),
                Stat(true, "Hit", "35%")
            };
        }
    }
}
