/*
 * Defines the wind tunnel card with display data only: weapon value, "vacuum" art key, white theme
 * and three stat lines.
 */
using ModdingUtils.RoundsEffects;
using UnboundLib;
using UnboundLib.Cards;
using UnityEngine;
using JaldaVia.Core;
using JaldaVia.Runtime;

namespace JaldaVia.Cards
{
    public class VacuumChamberCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon { get { return Weapon.VacuumChamber; } }
        protected override string Art { get { return "vacuum"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.TechWhite; } }

        protected override string GetDescription()
        {
            // The 5s given here is repeated in the "Lasts" stat, which is passed false, so the
            // limited lifetime is shown as the cost.
            return "Shots leave a wind tunnel for 5s. Step in to be carried at the bullet's speed; crates are dragged along too.";
        }

        protected override CardInfoStat[] GetStats()
        {
            // "Tunnel speed: Bullet speed" ties the carry speed to the shot rather than to a fixed
            // number, so no figure here needs to match the gun.
            return new CardInfoStat[]
            {
                Stat(true, "Tunnel speed", "Bullet speed"),
                Stat(true, "Pulls", "Crates and props"),
                Stat(false, "Lasts", "5s"),
            };
        }
    }
}
