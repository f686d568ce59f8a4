/*
 * Declares the Bullet Rider card for TelletixCard with a yellow theme, "rider" art and two
 * positive stat rows. It does no gun setup, so only the base class's gravity and multiple-copies
 * settings apply.
 */
using JaldaVia.Core;
using UnityEngine;

namespace JaldaVia.Cards
{
    public class BulletRiderCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon { get { return Weapon.BulletRider; } }
        protected override string Art { get { return "rider"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.FirepowerYellow; } }

        protected override string GetDescription()
        {
            return "Hold jump while firing to ride your first bullet. Let go to jump off.";
        }

        /// <summary>
        /// Both rows pass true, so the card shows them as positive. They are literal text that
        /// nothing computes from gun values.
        /// </summary>
        protected override CardInfoStat[] GetStats()
        {
            return new CardInfoStat[]
            {
                Stat(true, "Ride", "Your bullet"),
                Stat(true, "Dismount", "Keeps momentum")
            };
        }
    }
}
