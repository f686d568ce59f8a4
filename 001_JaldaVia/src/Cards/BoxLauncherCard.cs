/*
 * Defines the crate card with display data only; it overrides neither Setup nor OnAddCard.
 */
using JaldaVia.Core;
using UnboundLib.Cards;

namespace JaldaVia.Cards
{
    public class BoxLauncherCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon { get { return Weapon.BoxLauncher; } }
        protected override string Art { get { return "box"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.FirepowerYellow; } }

        protected override string GetDescription()
        {
            return "Fire crates that land as solid cover.";
        }

        protected override CardInfoStat[] GetStats()
        {
            // The "Slow" fire rate is text only. Setup is not overridden, so this class leaves
            // every gun value as the base class sets it.
            return new CardInfoStat[]
            {
                Stat(true, "Crate hit", "100%"),
                Stat(true, "Knockback", "Huge"),
                Stat(false, "Fire rate", "Slow"),
            };
        }
    }
}
