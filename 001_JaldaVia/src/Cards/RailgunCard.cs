/*
 * Defines the piercing ray card with display data only, in the white tech theme.
 */
using ModdingUtils.RoundsEffects;
using UnboundLib;
using UnboundLib.Cards;
using UnityEngine;
using JaldaVia.Core;
using JaldaVia.Runtime;

namespace JaldaVia.Cards
{
    public class RailgunCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon { get { return Weapon.Railgun; } }
        protected override string Art { get { return "railgun"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.TechWhite; } }

        protected override string GetDescription()
        {
            // "More ammo, faster wind-up" gives no formula; the only wind-up figure here is the 1s
            // in the stats.
            return "Wind up and fire a ray that pierces everyone. More ammo, faster wind-up.";
        }

        protected override CardInfoStat[] GetStats()
        {
            // 200% damage and piercing all players are shown as upsides, and the 1s wind-up as the
            // cost.
            return new CardInfoStat[]
            {
                Stat(true, "Damage", "200%"),
                Stat(true, "Pierce", "All players"),
                Stat(false, "Wind-up", "1s"),
            };
        }
    }
}
