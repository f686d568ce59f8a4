/*
 * Defines the Borrowed Cover card by supplying the Weapon.BorrowedCover value, art key, blue
 * theme, description and stat lines for the TelletixCard base to read.
 */
using UnityEngine;
using UnboundLib.Cards;
using JaldaVia.Core;

namespace JaldaVia.Cards
{
    public class BorrowedCoverCard : TelletixCard
    {
        /// <summary>
        /// Static so other code can reach the built CardInfo without an instance; it stays null
        /// until something assigns it.
        /// </summary>
        internal static CardInfo Card;

        protected internal override Weapon Weapon => Weapon.BorrowedCover;
        protected override string Art => "cover";
        protected override CardThemeColor.CardThemeColorType Theme => CardThemeColor.CardThemeColorType.DefensiveBlue;

        protected override string GetDescription()
        {
            return "Block on the ground to pull up a slab of cover. Blocks your shots too.";
        }

        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                Stat(true, "Cover", "2s"),
                Stat(false, "Needs", "Ground"),
            };
        }
    }
}
