/*
 * Defines the wall slide card with display data only: weapon value, "movingday" art key, white
 * theme and two stat lines.
 */
using JaldaVia.Core;
using UnboundLib.Cards;
using ModdingUtils.RoundsEffects;

namespace JaldaVia.Cards
{
    public class MovingDayCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon { get { return Weapon.MovingDay; } }
        protected override string Art { get { return "movingday"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.TechWhite; } }

        protected override string GetDescription()
        {
            return "Block against a wall to slide along it and around the next corner.";
        }

        protected override CardInfoStat[] GetStats()
        {
            // Both lines are passed true; neither gives a number, so there is no timing or
            // distance here to keep in line with the runtime.
            return new CardInfoStat[]
            {
                Stat(true, "Wall slide", "On block"),
                Stat(true, "Ceilings", "Yes"),
            };
        }
    }
}
