/*
 * Defines the charging shot card with display data only: weapon value, art key, yellow theme,
 * description and three stat lines.
 */
using ModdingUtils.RoundsEffects;
using UnboundLib;
using UnboundLib.Cards;
using UnityEngine;
using JaldaVia.Core;
using JaldaVia.Runtime;

namespace JaldaVia.Cards
{
    public class ChargeCannonCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon { get { return Weapon.ChargeCannon; } }
        protected override string Art { get { return "charge"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.FirepowerYellow; } }

        protected override string GetDescription()
        {
            return "Hold to charge. Charging spends ammo on a bigger shot.";
        }

        protected override CardInfoStat[] GetStats()
        {
            // The per-ammo figures (+37.5% damage, +25% size) and the -40% move speed are text; no
            // code in this class applies them to the gun or to movement.
            return new CardInfoStat[]
            {
                Stat(true, "Per ammo", "+37.5% dmg"),
                Stat(true, "Size", "+25%/ammo"),
                Stat(false, "Move speed", "-40%"),
            };
        }
    }
}
