/*
 * Describes the charge planting card with display data only: weapon value, "remote" art key,
 * yellow theme and two stat lines.
 */
using ModdingUtils.RoundsEffects;
using UnboundLib;
using UnboundLib.Cards;
using JaldaVia.Core;
using JaldaVia.Runtime;

namespace JaldaVia.Cards
{
    public class RemoteChargesCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon { get { return Weapon.RemoteCharges; } }
        protected override string Art { get { return "remote"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.FirepowerYellow; } }

        protected override string GetDescription()
        {
            return "Bullets plant charges. Block to detonate them.";
        }

        protected override CardInfoStat[] GetStats()
        {
            // The 125% blast and the limit of 4 charges are both passed true and are text only;
            // this class sets no gun values.
            return new CardInfoStat[]
            {
                Stat(true, "Blast", "125%"),
                Stat(true, "Charges", "4"),
            };
        }
    }
}
