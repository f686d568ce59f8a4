/*
 * Describes the chained wrecking ball card with display data only, in the red theme, with no Setup
 * or pick hook.
 */
using ModdingUtils.RoundsEffects;
using UnboundLib;
using UnboundLib.Cards;
using UnityEngine;
using JaldaVia.Core;
using JaldaVia.Runtime;

namespace JaldaVia.Cards
{
    public class WreckingBallCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon { get { return Weapon.WreckingBall; } }
        protected override string Art { get { return "wrecking"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.DestructiveRed; } }

        protected override string GetDescription()
        {
            // That the ball blocks shots is stated only here; the stats cover damage, the 1s fling
            // and the weight that drags you.
            return "Your gun is a wrecking ball on a chain. Fire to fling it out; it blocks shots.";
        }

        protected override CardInfoStat[] GetStats()
        {
            // Up to 300% damage and the 1s fling are shown as upsides, and the drag as the cost;
            // none of these is set in code here.
            return new CardInfoStat[]
            {
                Stat(true, "Damage", "Up to 300%"),
                Stat(true, "Fling", "1s"),
                Stat(false, "Weight", "Drags you"),
            };
        }
    }
}
