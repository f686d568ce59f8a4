/*
 * Gives the Spring Loaded card its title, uncommon rarity, blue theme, art key, description and
 * stat rows, and marks it with a unique Weapon bit. The charge and jump handling is not part of
 * this class.
 */
using JaldaVia.Core;
using JaldaVia.Runtime;
using UnboundLib.Cards;
using UnityEngine;

namespace JaldaVia.Cards
{
    // Stand still, hold S, then let go: the next jump goes much higher. A full
    // second of charge gives +90% jump power.
    public class SpringLoadedCard : TelletixCard
    {
        internal static CardInfo Card;
        /// <summary>
        /// Bit 49 is the first bit after Katana at bit 48, and it is the lowest bit any card in
        /// this set uses.
        /// </summary>
        protected internal override Weapon Weapon { get { return (Weapon)(1L << 49); } }
        protected override string Art { get { return "springloaded"; } }
        protected override CardThemeColor.CardThemeColorType Theme
        { get { return CardThemeColor.CardThemeColorType.DefensiveBlue; } }
        protected override string GetTitle() { return "Spring Loaded"; }
        protected override CardInfo.Rarity GetRarity() { return CardInfo.Rarity.Uncommon; }
        protected override string GetDescription()
        { return "Stand on the ground and hold S to wind up, then jump. A full second gives +90% jump power."; }
        protected override CardInfoStat[] GetStats()
        {
            // Text for the card face only. The +90%, the one second of charge and the per-copy
            // bonus are not derived here and must match the real tuning by hand.
            return new[]
            {
                Stat(true, "Charged jump", "+90% at full charge"),
                Stat(true, "Charge", "Hold S for 1s"),
                Stat(true, "Extra copies", "+25% charge bonus")
            };
        }
    }
}
