/*
 * Declares the Lightning Arc card and, unlike most cards here, overrides Setup to change a gun
 * stat. It also gives TelletixCard its weapon, white theme, art, text and two stat rows.
 */
using JaldaVia.Core;
using JaldaVia.Runtime;
using UnityEngine;

namespace JaldaVia.Cards
{
    public class LightningArcCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon { get { return Weapon.LightningArc; } }
        protected override string Art { get { return "lightning"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.TechWhite; } }

        protected override string GetDescription()
        {
            return "Hits arc to nearby enemies. Shots in walls become zap nodes.";
        }

        /// <summary>
        /// The "-40%" row matches the 0.6 damage set in Setup, but only by hand: 1 − 0.6 = 0.4. The
        /// "Arc" figure is not computed from anything shown.
        /// </summary>
        protected override CardInfoStat[] GetStats()
        {
            return new CardInfoStat[]
            {
                Stat(true, "Arc", "60%"),
                Stat(false, "Damage", "-40%")
            };
        }

        /// <summary>
        /// SetupCard calls this only after it has set gun.gravity to 1, so this override can change
        /// any gun value without being overwritten by the base class.
        /// </summary>
        protected override void Setup(Gun gun)
        {
            gun.damage = 0.6f;
        }
    }
}
