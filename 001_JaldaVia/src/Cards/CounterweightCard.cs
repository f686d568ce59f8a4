/*
 * Defines the knockback storing card with display data only, in the white tech theme.
 */
using ModdingUtils.RoundsEffects;
using UnboundLib;
using UnboundLib.Cards;
using UnityEngine;
using JaldaVia.Core;
using JaldaVia.Runtime;

namespace JaldaVia.Cards
{
    public class CounterweightCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon { get { return Weapon.Counterweight; } }
        protected override string Art { get { return "counterweight"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.TechWhite; } }

        protected override string GetDescription()
        {
            return "Soak up knockback and let it out as a bigger jump.";
        }

        protected override CardInfoStat[] GetStats()
        {
            // The -40% knockback and the jump of up to 2x are display strings; this class changes
            // no stat that would produce them.
            return new CardInfoStat[]
            {
                Stat(true, "Knockback", "-40%"),
                Stat(true, "Next jump", "Up to 2x"),
                Stat(false, "Speed", "Slower while stored"),
            };
        }
    }
}
