/*
 * Describes the slick trail card in the green theme with display data only; it sets no gun values
 * and adds no pick hook.
 */
using ModdingUtils.RoundsEffects;
using UnboundLib;
using UnboundLib.Cards;
using UnityEngine;
using JaldaVia.Core;
using JaldaVia.Runtime;

namespace JaldaVia.Cards
{
    public class FrictionlessCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon { get { return Weapon.Frictionless; } }
        protected override string Art { get { return "frictionless"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.PoisonGreen; } }

        protected override string GetDescription()
        {
            // The 3s trail length appears only in the "Slick trail" stat; this sentence gives no
            // duration.
            return "Your footsteps leave slick ground. Anyone on it keeps sliding.";
        }

        protected override CardInfoStat[] GetStats()
        {
            return new CardInfoStat[]
            {
                Stat(true, "Slick trail", "3s"),
                Stat(false, "Grip", "None"),
            };
        }
    }
}
