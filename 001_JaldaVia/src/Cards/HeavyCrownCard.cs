/*
 * Defines the crown card, given to whoever has the most health, with display data only in the
 * yellow theme; no stats are changed here.
 */
using ModdingUtils.RoundsEffects;
using UnboundLib;
using UnboundLib.Cards;
using UnityEngine;
using JaldaVia.Core;
using JaldaVia.Runtime;

namespace JaldaVia.Cards
{
    public class HeavyCrownCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon { get { return Weapon.HeavyCrown; } }
        /// <summary>
        /// The art key is "crown", not the full class name.
        /// </summary>
        protected override string Art { get { return "crown"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.FirepowerYellow; } }

        protected override string GetDescription()
        {
            return "Whoever has the most health wears a heavy crown.";
        }

        protected override CardInfoStat[] GetStats()
        {
            // One upside (-50% knockback) and two costs (-20% speed, -25% jump); all three values
            // are text only.
            return new CardInfoStat[]
            {
                Stat(true, "Knockback", "-50%"),
                Stat(false, "Speed", "-20%"),
                Stat(false, "Jump", "-25%"),
            };
        }
    }
}
