/*
 * Describes the miss-scaling last round card with display data only, in the red theme.
 */
using ModdingUtils.RoundsEffects;
using UnboundLib;
using UnboundLib.Cards;
using UnityEngine;
using JaldaVia.Core;
using JaldaVia.Runtime;

namespace JaldaVia.Cards
{
    public class LastWordCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon { get { return Weapon.LastWord; } }
        protected override string Art { get { return "lastword"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.DestructiveRed; } }

        protected override string GetDescription()
        {
            return "Your last round hits harder for every shot you missed.";
        }

        protected override CardInfoStat[] GetStats()
        {
            // The 40% per miss is plain text. Read at face value, three misses would read as
            // +120%, but nothing in this class counts misses or resets them on a hit.
            return new CardInfoStat[]
            {
                Stat(true, "Per miss", "+40% dmg"),
                Stat(false, "Resets", "On a hit"),
            };
        }
    }
}
