/*
 * Provides the Rubber Soul card's display fields (title, uncommon rarity, yellow theme, art key,
 * description and stat rows) and its Weapon bit. The bounce and the damage bank are not
 * implemented here.
 */
using JaldaVia.Core;
using JaldaVia.Runtime;
using UnboundLib.Cards;
using UnityEngine;

namespace JaldaVia.Cards
{
    // Hit a wall at speed, bounce off it, bank the impact as damage for your
    // next shot.
    public class RubberSoulCard : TelletixCard
    {
        internal static CardInfo Card;
        /// <summary>
        /// Bit 51 is an unnamed Weapon bit. It is distinct from every other card's bit, so a
        /// player's flags can hold all of these cards at once.
        /// </summary>
        protected internal override Weapon Weapon { get { return (Weapon)(1L << 51); } }
        protected override string Art { get { return "rubbersoul"; } }
        protected override CardThemeColor.CardThemeColorType Theme
        { get { return CardThemeColor.CardThemeColorType.FirepowerYellow; } }
        protected override string GetTitle() { return "Rubber Soul"; }
        protected override CardInfo.Rarity GetRarity() { return CardInfo.Rarity.Uncommon; }
        protected override string GetDescription()
        { return "Hitting a wall at speed bounces you off it. Your next shot gains damage from the bounce."; }
        protected override CardInfoStat[] GetStats()
        {
            // Display strings only: the 85% speed and the 20% to 80% range are not values this
            // class computes, so tuning changes need mirroring here.
            return new[]
            {
                Stat(true, "Wall bounce", "Keeps 85% speed"),
                Stat(true, "Next shot", "+20% to +80% damage"),
                Stat(true, "Extra copies", "Stronger bounce and bonus")
            };
        }
    }
}
