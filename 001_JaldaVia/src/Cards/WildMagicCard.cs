/*
 * Declares the Wild Magic card's display data and Weapon bit, and overrides card removal so that
 * Extras.Wild.Unapply runs before the base removal. Rolling the dice and applying a form happen
 * outside this class. The order in OnRemoveCard matters because the base call runs after the form
 * has already been undone.
 */
using JaldaVia.Core;
using JaldaVia.Runtime;
using UnboundLib.Cards;
using UnboundLib;
using UnityEngine;

namespace JaldaVia.Cards
{
    public class WildMagicCard : TelletixCard
    {
        internal static CardInfo Card;
        /// <summary>
        /// Bit 53 is not a named Weapon member, and only this card uses it.
        /// </summary>
        protected internal override Weapon Weapon { get { return (Weapon)(1L << 53); } }
        protected override string Art { get { return "wildmagic"; } }
        protected override CardThemeColor.CardThemeColorType Theme
        { get { return CardThemeColor.CardThemeColorType.MagicPink; } }
        protected override string GetTitle() { return "Wild Magic"; }
        protected override CardInfo.Rarity GetRarity() { return CardInfo.Rarity.Rare; }
        protected override string GetDescription()
        { return "Two dice are rolled for you every round. The total decides what you become until the next roll."; }
        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // Removing cards resets the player's stats, so the form's stat changes are undone first.
            Extras.Wild.Unapply(player);
            // The base call must stay last; moving it above Unapply would reverse the order the
            // existing comment relies on.
            base.OnRemoveCard(player, gun, gunAmmo, data, health, gravity, block, characterStats);
        }
        protected override CardInfoStat[] GetStats()
        {
            // The displayed chances add up to 100% (25 + 50 + 25), but they are only text and do
            // not drive any roll here.
            return new[]
            {
                Stat(true, "Really good", "25%"),
                Stat(true, "Mixed", "50%"),
                Stat(false, "Bad", "25%")
            };
        }
    }
}
