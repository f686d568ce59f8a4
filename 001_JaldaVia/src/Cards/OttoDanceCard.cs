/*
 * Describes the Otto's Irresistible Dance card for display, covering its title, uncommon rarity,
 * pink theme, art key, description and stat rows. It also maps the card to its own Weapon flag
 * bit. The disco ball effect itself is not coded in this class.
 */
using JaldaVia.Core;
using JaldaVia.Runtime;
using UnboundLib;
using UnboundLib.Cards;
using UnityEngine;

namespace JaldaVia.Cards
{
    public class OttoDanceCard : TelletixCard
    {
        internal static CardInfo Card;
        /// <summary>
        /// Bit 58 carries no name in Weapon and is unique among this set's cards, which use bits 49
        /// to 59.
        /// </summary>
        protected internal override Weapon Weapon { get { return (Weapon)(1L << 58); } }
        protected override string Art { get { return "ottodance"; } }
        protected override CardThemeColor.CardThemeColorType Theme
        { get { return CardThemeColor.CardThemeColorType.MagicPink; } }
        protected override string GetTitle() { return "Otto's Irresistible Dance"; }
        protected override CardInfo.Rarity GetRarity() { return CardInfo.Rarity.Uncommon; }
        protected override string GetDescription()
        { return "Your last bullet hangs a disco ball where it lands for 4 seconds. Opponents in its light dance: little hops and a wobbling aim. Their blocks shorten it."; }
        protected override CardInfoStat[] GetStats()
        {
            // Static text only; the 4 second duration, the 1.5 second block penalty and the 25%
            // scaling shown here must be kept in step by hand with wherever the effect is tuned.
            return new[]
            {
                Stat(true, "Last bullet", "Disco ball, 4s"),
                Stat(false, "Their block", "-1.5s"),
                Stat(true, "Extra copies", "+25% duration")
            };
        }
    }
}
