/*
 * Defines the hammer card with display data only, in the red theme, with no Setup or pick hook.
 */
using JaldaVia.Core;
using UnboundLib.Cards;

namespace JaldaVia.Cards
{
    public class KineticHammerCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon { get { return Weapon.KineticHammer; } }
        protected override string Art { get { return "hammer"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.DestructiveRed; } }

        protected override string GetDescription()
        {
            return "Your gun is a big hammer that also shoves terrain. Wind up; speed adds power.";
        }

        protected override CardInfoStat[] GetStats()
        {
            // All three lines are passed true, so even "Other cards: Still offered" is shown as an
            // upside; the 125% and 25% figures are display strings.
            return new CardInfoStat[]
            {
                Stat(true, "Damage", "125% + speed"),
                Stat(true, "Landing quake", "25% damage"),
                Stat(true, "Other cards", "Still offered"),
            };
        }
    }
}
