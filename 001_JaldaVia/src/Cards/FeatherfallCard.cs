/*
 * Defines the glide card with display data only: weapon value, art key, blue theme and three stat
 * lines that restate the controls.
 */
using ModdingUtils.RoundsEffects;
using UnboundLib;
using UnboundLib.Cards;
using UnityEngine;
using JaldaVia.Core;
using JaldaVia.Runtime;

namespace JaldaVia.Cards
{
    public class FeatherfallCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon { get { return Weapon.Featherfall; } }
        protected override string Art { get { return "featherfall"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.DefensiveBlue; } }

        protected override string GetDescription()
        {
            // Every control named here (jump, A, D, S) is descriptive text; this class reads no
            // input.
            return "Hold jump in the air to glide. Steer with A and D; let go or hold S to drop.";
        }

        protected override CardInfoStat[] GetStats()
        {
            return new CardInfoStat[]
            {
                Stat(true, "Glide", "Hold jump in the air"),
                Stat(true, "Steer", "A / D"),
                Stat(false, "Drop", "Let go or hold S"),
            };
        }
    }
}
