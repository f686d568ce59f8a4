/*
 * Declares the Katana card: its weapon, red theme, "katana" art, text and three stat rows. Title,
 * rarity and the add/remove hooks are inherited from TelletixCard.
 */
using JaldaVia.Core;
using JaldaVia.Runtime;
using UnityEngine;

namespace JaldaVia.Cards
{
    public class KatanaCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon { get { return Weapon.Katana; } }
        protected override string Art { get { return "katana"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.DestructiveRed; } }

        protected override string GetDescription()
        {
            return "Your gun is a sheathed katana. Slash just as a bullet arrives to send it back. With Laser it becomes a laser katana.";
        }

        /// <summary>
        /// Two rows are marked positive and the "Next draw" row negative. All three are fixed text,
        /// so "130% damage" is not derived from any value here.
        /// </summary>
        protected override CardInfoStat[] GetStats()
        {
            return new CardInfoStat[]
            {
                Stat(true, "Slash", "130% damage"),
                Stat(true, "Gun cards", "Become sword stats"),
                Stat(false, "Next draw", "Reload time")
            };
        }
    }
}
