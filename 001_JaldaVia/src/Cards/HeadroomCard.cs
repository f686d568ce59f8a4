/*
 * Describes the wall and ceiling walking card with display data only, in the white tech theme.
 */
using ModdingUtils.RoundsEffects;
using UnboundLib;
using UnboundLib.Cards;
using UnityEngine;
using JaldaVia.Core;
using JaldaVia.Runtime;

namespace JaldaVia.Cards
{
    public class HeadroomCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon { get { return Weapon.Headroom; } }
        protected override string Art { get { return "headroom"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.TechWhite; } }

        protected override string GetDescription()
        {
            // The key mappings here and in the stats (W/S on walls, A/D on ceilings, fire or jump
            // to drop) are text that the runtime handling has to match.
            return "Walk on walls and ceilings. Jump into a ceiling or push into a wall to stick; firing lets go.";
        }

        protected override CardInfoStat[] GetStats()
        {
            // Both true lines name controls rather than numbers, and the one false line says how
            // the player lets go.
            return new CardInfoStat[]
            {
                Stat(true, "Walls", "W / S to climb"),
                Stat(true, "Ceilings", "A / D to run"),
                Stat(false, "Drop", "Fire or jump"),
            };
        }
    }
}
