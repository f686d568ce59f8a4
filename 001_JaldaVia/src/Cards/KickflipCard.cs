/*
 * Declares the Kickflip card for TelletixCard with a white theme, "kickflip" art and two stat
 * rows. No gun stats are changed beyond the base class's gravity setting.
 */
using JaldaVia.Core;
using JaldaVia.Runtime;
using UnityEngine;

namespace JaldaVia.Cards
{
    public class KickflipCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon { get { return Weapon.Kickflip; } }
        protected override string Art { get { return "kickflip"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.TechWhite; } }

        protected override string GetDescription()
        {
            return "Jump beside an enemy bullet to kick off it and knock it away.";
        }

        /// <summary>
        /// "Kick" is passed as a positive row and "Mistimed" as a negative one. The card shows them
        /// in that order.
        /// </summary>
        protected override CardInfoStat[] GetStats()
        {
            return new CardInfoStat[]
            {
                Stat(true, "Kick", "On jump"),
                Stat(false, "Mistimed", "It hits you")
            };
        }
    }
}
