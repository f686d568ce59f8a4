/*
 * Defines only the card metadata for Redline (title, uncommon rarity, red theme, art key,
 * description and stat rows) and its Weapon bit. The meter logic described above the class does
 * not live in this class.
 */
using JaldaVia.Core;
using JaldaVia.Runtime;
using UnboundLib.Cards;
using UnityEngine;

namespace JaldaVia.Cards
{
    // Moving flat out builds a damage meter, up to +50% of your weapon's
    // damage. Stop and it winds down.
    public class RedlineCard : TelletixCard
    {
        /// <summary>
        /// Static holder for this card's CardInfo; it is never set inside this class.
        /// </summary>
        internal static CardInfo Card;
        /// <summary>
        /// Bit 52 is above the named Weapon range of bits 0 to 48, and no other card here reuses
        /// it.
        /// </summary>
        protected internal override Weapon Weapon { get { return (Weapon)(1L << 52); } }
        protected override string Art { get { return "redline"; } }
        protected override CardThemeColor.CardThemeColorType Theme
        { get { return CardThemeColor.CardThemeColorType.DestructiveRed; } }
        protected override string GetTitle() { return "Redline"; }
        protected override CardInfo.Rarity GetRarity() { return CardInfo.Rarity.Uncommon; }
        protected override string GetDescription()
        { return "Moving quickly builds weapon damage. Standing still gradually drains it."; }
        protected override CardInfoStat[] GetStats()
        {
            // Text shown to players; the +50% cap and 6 second drain are not read from here by any
            // shown code.
            return new[]
            {
                Stat(true, "Damage at full meter", "+50%"),
                Stat(false, "Standing still", "Drains in 6s"),
                Stat(true, "Extra copies", "+25% bonus each")
            };
        }
    }
}
