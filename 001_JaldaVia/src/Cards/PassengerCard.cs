/*
 * Defines the Passenger card, mapping it to Weapon.Passenger and supplying the art key, yellow
 * theme, description and two stat lines that the TelletixCard base reads.
 */
using UnityEngine;
using UnboundLib.Cards;
using JaldaVia.Core;

namespace JaldaVia.Cards
{
    public class PassengerCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon => Weapon.Passenger;
        protected override string Art => "passenger";
        protected override CardThemeColor.CardThemeColorType Theme => CardThemeColor.CardThemeColorType.FirepowerYellow;

        protected override string GetDescription()
        {
            return "Jump off moving terrain to take its momentum with you.";
        }

        protected override CardInfoStat[] GetStats()
        {
            // Both entries are words, not figures, so the card face shows no number for the
            // launch.
            return new[]
            {
                Stat(true, "Launch", "Platform speed"),
                Stat(true, "Heavier", "Bigger launch"),
            };
        }
    }
}
