/*
 * Describes the ice skating movement card with display data only, in the white tech theme.
 */
using ModdingUtils.RoundsEffects;
using UnboundLib;
using UnboundLib.Cards;
using UnityEngine;
using JaldaVia.Core;
using JaldaVia.Runtime;

namespace JaldaVia.Cards
{
    public class SkatingRinkCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon { get { return Weapon.SkatingRink; } }
        protected override string Art { get { return "skating"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.TechWhite; } }

        protected override string GetDescription()
        {
            // Hold S or push back to stop matches the "Brake: Hold S" stat; the class reads no
            // input and sets no movement values.
            return "Glide over any surface like ice. Speed keeps building, even uphill. Hold S or push back to stop.";
        }

        protected override CardInfoStat[] GetStats()
        {
            // "Keeps building" gives no cap, and "Grip: None" is the one line passed false.
            return new CardInfoStat[]
            {
                Stat(true, "Speed", "Keeps building"),
                Stat(true, "Brake", "Hold S"),
                Stat(false, "Grip", "None"),
            };
        }
    }
}
