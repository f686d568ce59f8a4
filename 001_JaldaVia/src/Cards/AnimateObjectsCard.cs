/*
 * Supplies the display data for the Animate Objects card: its title, uncommon rarity, brown theme,
 * art key, description and three stat rows, plus a Weapon bit that tags it. The class holds no
 * gameplay logic of its own.
 */
using JaldaVia.Core;
using JaldaVia.Runtime;
using UnboundLib.Cards;
using UnityEngine;

namespace JaldaVia.Cards
{
    public class AnimateObjectsCard : TelletixCard
    {
        /// <summary>
        /// Static slot for this card's CardInfo; nothing in this class assigns it.
        /// </summary>
        internal static CardInfo Card;
        /// <summary>
        /// Bit 57 lies past Katana, the last named Weapon member at bit 48. Each card in this set
        /// uses a different bit from 49 to 59, so two cards never share a flag.
        /// </summary>
        protected internal override Weapon Weapon { get { return (Weapon)(1L << 57); } }
        protected override string Art { get { return "animateobjects"; } }
        protected override CardThemeColor.CardThemeColorType Theme
        { get { return CardThemeColor.CardThemeColorType.NatureBrown; } }
        protected override string GetTitle() { return "Animate Objects"; }
        protected override CardInfo.Rarity GetRarity() { return CardInfo.Rarity.Uncommon; }
        protected override string GetDescription()
        { return "Blocking brings up to three nearby loose objects to life for 6 seconds. They wobble, then hop at enemies. Crates appear if none are near."; }
        protected override CardInfoStat[] GetStats()
        {
            // Display text only; these numbers are not computed here.
            return new[]
            {
                Stat(true, "Objects", "Up to 3, 6s"),
                Stat(false, "Ram", "15% bullet damage"),
                Stat(true, "Extra copies", "+1 object")
            };
        }
    }
}
