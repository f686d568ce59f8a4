/*
 * Describes the powder trail card with display data only: weapon value, art key, red theme,
 * description and stats, with no Setup or pick hook.
 */
using JaldaVia.Core;
using UnboundLib.Cards;
using ModdingUtils.RoundsEffects;

namespace JaldaVia.Cards
{
    public class BlackPowderCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon { get { return Weapon.BlackPowder; } }
        protected override string Art { get { return "powder"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.DestructiveRed; } }

        protected override string GetDescription()
        {
            // The 6s and 50% figures here and in the stats are plain text; no value in this class
            // produces them.
            return "Shots leave a 6s powder trail. Any other bullet through it sets it burning.";
        }

        protected override CardInfoStat[] GetStats()
        {
            // Entries passed false, such as "Hurts: You too", read as costs.
            return new CardInfoStat[]
            {
                Stat(true, "Burn", "50% blast"),
                Stat(true, "Stacks", "Bigger trail"),
                Stat(false, "Hurts", "You too"),
            };
        }
    }
}
