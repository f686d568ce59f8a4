/*
 * Holds the presentation data for the Mirror Image card: title, rare rarity, blue theme, art key,
 * description and stat rows. It also assigns the card a distinct Weapon flag, and it contains no
 * behaviour for the copies themselves.
 */
using JaldaVia.Core;
using JaldaVia.Runtime;
using UnboundLib.Cards;
using UnityEngine;

namespace JaldaVia.Cards
{
    public class MirrorImageCard : TelletixCard
    {
        internal static CardInfo Card;

        /// <summary>
        /// Bit 56 is one of the unnamed bits above Katana (bit 48); no other card here uses it.
        /// </summary>
        protected internal override Weapon Weapon { get { return (Weapon)(1L << 56); } }
        protected override string Art { get { return "mirrorimage"; } }
        protected override CardThemeColor.CardThemeColorType Theme
        { get { return CardThemeColor.CardThemeColorType.DefensiveBlue; } }

        protected override string GetTitle() { return "Mirror Image"; }
        protected override CardInfo.Rarity GetRarity() { return CardInfo.Rarity.Rare; }
        protected override string GetDescription()
        {
            // The string is built from two literals; the second begins with a space so the
            // sentences stay apart.
            return "Three copies of you join every battle. They run and jump on their own and fire harmless shots."
                + " One hit kills each. They die if you do.";
        }

        protected override CardInfoStat[] GetStats()
        {
            // Purely descriptive rows. The count of three copies and the +1 per extra copy are not
            // enforced in this class.
            return new[]
            {
                Stat(true, "Copies of you", "3"),
                Stat(false, "Shots", "Harmless"),
                Stat(true, "Extra copies", "+1 copy")
            };
        }
    }
}
