/*
 * Describes the terrain throwing card with a weapon value, an art key, the yellow theme and text;
 * the class reads no input and changes no gun values.
 */
using System.Linq;
using ModdingUtils.RoundsEffects;
using UnboundLib;
using UnboundLib.Cards;
using UnityEngine;
using JaldaVia.Core;
using JaldaVia.Runtime;

namespace JaldaVia.Cards
{
    public class CatapultCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon { get { return Weapon.Catapult; } }
        protected override string Art { get { return "catapult"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.FirepowerYellow; } }

        protected override string GetDescription()
        {
            // The S key here and the 0.9s hold in the stats are display text only, not timers or
            // input handled in this class.
            return "Hold S beside loose terrain to wind up, then fling it away from you.";
        }

        protected override CardInfoStat[] GetStats()
        {
            return new CardInfoStat[]
            {
                Stat(true, "Throw", "Hold S 0.9s"),
                Stat(false, "Needs", "Movable terrain"),
            };
        }
    }
}
