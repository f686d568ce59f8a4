/*
 * Defines the Plunge card: it maps to Weapon.Plunge and gives the TelletixCard base its art key,
 * red theme, description and three stat lines.
 */
using UnityEngine;
using UnboundLib.Cards;
using JaldaVia.Core;

namespace JaldaVia.Cards
{
    public class PlungeCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon => Weapon.Plunge;
        protected override string Art => "plunge";
        protected override CardThemeColor.CardThemeColorType Theme => CardThemeColor.CardThemeColorType.DestructiveRed;

        protected override string GetDescription()
        {
            // The 8 second cooldown appears here and in the stats below as plain text, so a change
            // must edit both; neither string sets the cooldown.
            return "Hold S in the air to slam straight down on a dagger. Landing blasts everyone nearby. 8 second cooldown.";
        }

        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                Stat(true, "Damage", "50% of bullet damage"),
                Stat(true, "Landing", "Area blast"),
                Stat(false, "Cooldown", "8 seconds"),
            };
        }
    }
}
