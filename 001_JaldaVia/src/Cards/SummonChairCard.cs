/*
 * Holds the Summon Chair card's display data: title, uncommon rarity, brown theme, art key,
 * description and stat rows. It also sets the card's own Weapon bit. The chair drop and the bonk
 * are implemented outside this class.
 */
using JaldaVia.Core;
using JaldaVia.Runtime;
using UnboundLib.Cards;
using UnboundLib;
using UnityEngine;

namespace JaldaVia.Cards
{
    public class SummonChairCard : TelletixCard
    {
        internal static CardInfo Card;
        /// <summary>
        /// Bit 59 is the highest bit used by this set of cards and has no name in the Weapon enum.
        /// </summary>
        protected internal override Weapon Weapon { get { return (Weapon)(1L << 59); } }
        protected override string Art { get { return "summonchair"; } }
        protected override CardThemeColor.CardThemeColorType Theme
        { get { return CardThemeColor.CardThemeColorType.NatureBrown; } }
        protected override string GetTitle() { return "Summon Chair"; }
        protected override CardInfo.Rarity GetRarity() { return CardInfo.Rarity.Uncommon; }
        protected override string GetDescription()
        { return "Blocking drops a wooden chair above where you aim. A shadow warns of it. It bonks enemies and stays as an obstacle. Sometimes it is a folding chair."; }
        protected override CardInfoStat[] GetStats()
        {
            // Static strings; the 60% bonk, the 20% chance of a folding chair at 150% damage and
            // the 25% per copy are not computed in this class.
            return new[]
            {
                Stat(true, "Bonk", "60% bullet damage"),
                Stat(true, "Folding chair", "20%, 150% damage"),
                Stat(true, "Extra copies", "+25% damage")
            };
        }
    }
}
