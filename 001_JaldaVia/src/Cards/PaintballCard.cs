/*
 * Declares the Paintball card and overrides Setup to change three gun stats. It also gives
 * TelletixCard its weapon, green theme, art, text and stat rows.
 */
using JaldaVia.Core;
using JaldaVia.Runtime;
using UnityEngine;

namespace JaldaVia.Cards
{
    public class PaintballCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon { get { return Weapon.Paintball; } }
        protected override string Art { get { return "paintball"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.PoisonGreen; } }

        protected override string GetDescription()
        {
            return "Rapid paintball gun. Hits turn enemies your colour; your shots curve to them.";
        }

        /// <summary>
        /// The rows mirror the Setup values by hand. Damage 0.55 is shown as −45% (1 − 0.55) and
        /// ammo 4 as +4, so editing one side means editing the other.
        /// </summary>
        protected override CardInfoStat[] GetStats()
        {
            return new CardInfoStat[]
            {
                Stat(true, "Fire rate", "+120%"),
                Stat(true, "Ammo", "+4"),
                Stat(false, "Damage", "-45%")
            };
        }

        /// <summary>
        /// This runs inside SetupCard after gravity has been set to 1. The three assignments here
        /// then become this card's gun stats.
        /// </summary>
        protected override void Setup(Gun gun)
        {
            gun.damage = 0.55f;
            gun.attackSpeed = 0.45f;
            gun.ammo = 4;
        }
    }
}
