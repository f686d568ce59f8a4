/*
 * Sets up the Slipstream card's presentation: title, rare rarity, blue theme, art key, description
 * and stat rows. It also gives the card a dedicated Weapon bit. The dash and the contact hits are
 * coded outside this class.
 */
using JaldaVia.Core;
using JaldaVia.Runtime;
using UnboundLib.Cards;
using UnityEngine;

namespace JaldaVia.Cards
{
    // Blocking throws you in the direction you are aiming, and you hit
    // anything you pass through on the way.
    public class SlipstreamCard : TelletixCard
    {
        internal static CardInfo Card;
        /// <summary>
        /// Bit 50 is past the named members of Weapon, and no other card in this set uses bit 50.
        /// </summary>
        protected internal override Weapon Weapon { get { return (Weapon)(1L << 50); } }
        protected override string Art { get { return "slipstream"; } }
        protected override CardThemeColor.CardThemeColorType Theme
        { get { return CardThemeColor.CardThemeColorType.DefensiveBlue; } }
        protected override string GetTitle() { return "Slipstream"; }
        protected override CardInfo.Rarity GetRarity() { return CardInfo.Rarity.Rare; }
        protected override string GetDescription()
        { return "Blocking dashes you hard the way you are aiming. Enemies you dash through are hit and thrown aside."; }
        protected override CardInfoStat[] GetStats()
        {
            // The three rows are descriptive text; the 60% damage and the 25% distance per copy
            // shown here are not applied by this class.
            return new[]
            {
                Stat(true, "Dash", "On block, towards aim"),
                Stat(true, "Dash through", "60% bullet damage"),
                Stat(true, "Extra copies", "+25% dash distance")
            };
        }
    }
}
