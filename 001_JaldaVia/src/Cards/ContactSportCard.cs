/*
 * Describes the velocity swap card with a red theme and text only; it sets no gun values and adds
 * no pick hook.
 */
using ModdingUtils.RoundsEffects;
using UnboundLib;
using UnboundLib.Cards;
using UnityEngine;
using JaldaVia.Core;
using JaldaVia.Runtime;

namespace JaldaVia.Cards
{
    public class ContactSportCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon { get { return Weapon.ContactSport; } }
        protected override string Art { get { return "contact"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.DestructiveRed; } }

        protected override string GetDescription()
        {
            return "Bumping into an opponent swaps your speeds. Rush them to launch them.";
        }

        protected override CardInfoStat[] GetStats()
        {
            // "Stop dead" is passed false, which puts it with the other downside lines such as
            // "Twin dies" on the twin card.
            return new CardInfoStat[]
            {
                Stat(true, "On contact", "Swap velocity"),
                Stat(false, "You", "Stop dead"),
            };
        }
    }
}
