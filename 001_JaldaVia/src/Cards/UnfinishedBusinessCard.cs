/*
 * Describes the after-death ram card with display data only, in the pink theme.
 */
using JaldaVia.Core;
using UnboundLib.Cards;

namespace JaldaVia.Cards
{
    public class UnfinishedBusinessCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon { get { return Weapon.UnfinishedBusiness; } }
        protected override string Art { get { return "unfinished"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.MagicPink; } }

        protected override string GetDescription()
        {
            return "When you die, take over a piece of the arena and ram someone.";
        }

        protected override CardInfoStat[] GetStats()
        {
            // The 4s duration and 100% ram damage are both passed true and are text only.
            return new CardInfoStat[]
            {
                Stat(true, "After death", "4s"),
                Stat(true, "Ram", "100% dmg"),
            };
        }
    }
}
