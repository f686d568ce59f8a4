/*
 * Gives the Dimension Door card its title, rare rarity, pink theme, art key, two-part description
 * and stat rows, and marks it with its own Weapon bit. None of the door behaviour is implemented
 * in this class.
 */
using System;
using JaldaVia.Core;
using JaldaVia.Runtime;
using UnboundLib.Cards;
using UnityEngine;

namespace JaldaVia.Cards
{
    public class DimensionDoorCard : TelletixCard
    {
        internal static CardInfo Card;

        /// <summary>
        /// Bit 55 is unnamed in the Weapon enum and differs from every other card's bit, so the
        /// flag can be tested on its own.
        /// </summary>
        protected internal override Weapon Weapon { get { return (Weapon)(1L << 55); } }
        protected override string Art { get { return "dimensiondoor"; } }
        protected override CardThemeColor.CardThemeColorType Theme
        { get { return CardThemeColor.CardThemeColorType.MagicPink; } }

        protected override string GetTitle() { return "Dimension Door"; }
        protected override CardInfo.Rarity GetRarity() { return CardInfo.Rarity.Rare; }
        protected override string GetDescription()
        {
            // The two literals are joined into one description string, with the leading space on
            // the second part separating the sentences.
            return "Blocking opens a door beside you and another where you aim."
                + " Players and bullets pass both ways. Everyone can use it.";
        }

        protected override CardInfoStat[] GetStats()
        {
            // These rows are shown to players but bound to no code, so a change to range or
            // scaling elsewhere needs this text edited to match.
            return new[]
            {
                Stat(true, "Range", "14"),
                Stat(false, "Enemies", "Can use it too"),
                Stat(true, "Extra copies", "+25% range")
            };
        }
    }
}
