/*
 * Defines the Sawblade card, mapping it to Weapon.Sawblade and supplying the art key, red theme,
 * description and two stat lines for the TelletixCard base.
 */
using UnityEngine;
using UnboundLib.Cards;
using JaldaVia.Core;

namespace JaldaVia.Cards
{
    public class SawbladeCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon => Weapon.Sawblade;
        protected override string Art => "sawblade";
        protected override CardThemeColor.CardThemeColorType Theme => CardThemeColor.CardThemeColorType.DestructiveRed;

        protected override string GetDescription()
        {
            return "Bullets release sawblades that roll along the ground.";
        }

        protected override CardInfoStat[] GetStats()
        {
            // 40% and 5s are display strings only; this class sets no saw damage or lifetime.
            return new[]
            {
                Stat(true, "Saw damage", "40%"),
                Stat(true, "Lasts", "5s"),
            };
        }
    }
}
