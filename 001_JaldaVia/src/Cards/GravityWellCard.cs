/*
 * Defines the gravity well card: display data plus a Setup that sets the gun's reload time
 * addition.
 */
using ModdingUtils.RoundsEffects;
using UnboundLib;
using UnboundLib.Cards;
using UnityEngine;
using JaldaVia.Core;
using JaldaVia.Runtime;

namespace JaldaVia.Cards
{
    public class GravityWellCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon { get { return Weapon.GravityWell; } }
        protected override string Art { get { return "gravity"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.MagicPink; } }

        protected override string GetDescription()
        {
            return "Bullets open a gravity well where they land.";
        }

        protected override CardInfoStat[] GetStats()
        {
            return new CardInfoStat[]
            {
                Stat(true, "Pull", "0.5s"),
                Stat(true, "Burst", "50%"),
                Stat(false, "Ammo", "1"),
            };
        }

        protected override void Setup(Gun gun)
        {
            // Sets reloadTimeAdd to 0.5, the same value the shockwave card's Setup sets and lists
            // as "+0.5s"; this card's stats show no reload line.
            gun.reloadTimeAdd = 0.5f;
        }
    }
}
