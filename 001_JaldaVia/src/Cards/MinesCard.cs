/*
 * Declares the Mines card for TelletixCard: weapon, red theme, "mines" art, description and three
 * stat rows. It makes no gun changes.
 */
using JaldaVia.Core;
using JaldaVia.Runtime;
using UnityEngine;

namespace JaldaVia.Cards
{
    public class MinesCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon { get { return Weapon.Mines; } }
        protected override string Art { get { return "mines"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.DestructiveRed; } }

        protected override string GetDescription()
        {
            return "Bullets plant mines wherever they hit terrain.";
        }

        /// <summary>
        /// The first two rows are marked positive and "Direct hit" negative. The percentages and
        /// fuse time are display strings only.
        /// </summary>
        protected override CardInfoStat[] GetStats()
        {
            return new CardInfoStat[]
            {
                Stat(true, "Mine blast", "125%"),
                Stat(true, "Fuse", "15s"),
                Stat(false, "Direct hit", "-50%")
            };
        }
    }
}
