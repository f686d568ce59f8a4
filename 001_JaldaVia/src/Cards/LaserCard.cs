/*
 * Defines the Laser card: it maps to Weapon.Laser and gives the TelletixCard base its art key, red
 * theme, player-facing text and three stat lines.
 */
using UnityEngine;
using UnboundLib.Cards;
using JaldaVia.Core;

namespace JaldaVia.Cards
{
    public class LaserCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon => Weapon.Laser;
        protected override string Art => "laser";
        protected override CardThemeColor.CardThemeColorType Theme => CardThemeColor.CardThemeColorType.DestructiveRed;

        protected override string GetDescription()
        {
            return "Fire a laser beam that reflects off walls. Your other cards change the beam.";
        }

        protected override CardInfoStat[] GetStats()
        {
            // The 5s and 33 values are display strings only; nothing in this class drives the beam
            // timing or damage.
            return new[]
            {
                Stat(true, "Beam", "5s"),
                Stat(true, "DPS", "33"),
                Stat(false, "Beam reload", "5s"),
            };
        }
    }
}
