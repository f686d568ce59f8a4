/*
 * Declares the Breakaway Armour card by giving TelletixCard its weapon, art key, blue theme, text
 * and stat rows; the title, rarity, setup and add/remove hooks all come from the base class.
 */
using JaldaVia.Core;
using JaldaVia.Runtime;
using UnityEngine;

namespace JaldaVia.Cards
{
    public class BreakawayArmourCard : TelletixCard
    {
        internal static CardInfo Card;

        /// <summary>
        /// TelletixCard searches Rules.Cards for this value to pick the title and rarity. With no
        /// matching entry, the title becomes the enum name and the rarity becomes Rare.
        /// </summary>
        protected internal override Weapon Weapon { get { return Weapon.BreakawayArmour; } }
        protected override string Art { get { return "breakaway"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.DefensiveBlue; } }

        protected override string GetDescription()
        {
            return "A big hit sheds your armour shell, halving it and launching you away.";
        }

        protected override CardInfoStat[] GetStats()
        {
            return new CardInfoStat[]
            {
                Stat(true, "Big hit", "-50%"),
                Stat(false, "Shells", "1 per life")
            };
        }
    }
}
