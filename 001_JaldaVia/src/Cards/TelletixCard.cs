/*
 * Base class for the mod's weapon cards. Each subclass supplies only a Weapon value, an art key, a
 * theme and its text. The title and rarity are found by scanning Rules.Cards for the first entry
 * with the same Weapon. SetupCard lets every card stack and sets the gun's gravity to 1 before
 * calling the subclass's Setup hook. Adding or removing the card invalidates Loadout, and adding
 * also sets up the player's GunController and magazine.
 */
using UnityEngine;
using UnboundLib.Cards;
using ModdingUtils.Utils;

using JaldaVia.Core;
using JaldaVia.Runtime;

namespace JaldaVia.Cards
{
    public abstract class TelletixCard : CustomCard
    {
        protected internal abstract Weapon Weapon { get; }
        protected abstract string Art { get; }
        protected abstract CardThemeColor.CardThemeColorType Theme { get; }

        /// <summary>
        /// Returns the Name of the first Rules.Cards entry whose Weapon matches, so a duplicate
        /// entry later in the list is never used. With no match, the enum name is returned instead,
        /// for example "Harpoon".
        /// </summary>
        protected override string GetTitle()
        {
            foreach (Card card in Rules.Cards)
                if (card.Weapon == Weapon)
                    return card.Name;
            return Weapon.ToString();
        }

        /// <summary>
        /// Maps the first matching entry's Tier to a rarity: VeryRare goes to VeryRare.Value,
        /// Common and Uncommon map directly, and any other tier becomes Rare. If no entry matches,
        /// the result is also Rare.
        /// </summary>
        protected override CardInfo.Rarity GetRarity()
        {
            foreach (Card card in Rules.Cards)
            {
                if (card.Weapon != Weapon) continue;
                if (card.Tier == Tier.VeryRare) return VeryRare.Value;
                if (card.Tier == Tier.Common) return CardInfo.Rarity.Common;
                if (card.Tier == Tier.Uncommon) return CardInfo.Rarity.Uncommon;
                return CardInfo.Rarity.Rare;
            }
            return CardInfo.Rarity.Rare;
        }

        protected override GameObject GetCardArt()
        {
            return CardArt.Create(Art);
        }

        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return Theme;
        }

        public override string GetModName()
        {
            return "Ratpack";
        }

        /// <summary>
        /// Every card can be picked more than once. Gravity is set before Setup runs, so a subclass
        /// override can replace it.
        /// </summary>
        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            cardInfo.allowMultiple = true;
            if (gun != null) gun.gravity = 1f;
            Setup(gun);
        }

        protected virtual void Setup(Gun gun) { }

        /// <summary>
        /// After the Loadout invalidation, GunController.Ensure and Loadout.EnforceMagazine are run
        /// for the player who gained the card.
        /// </summary>
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            Loadout.Invalidate();
            GunController.Ensure(player);
            Loadout.EnforceMagazine(player);
        }

        /// <summary>
        /// Removal only invalidates Loadout; the controller and magazine steps are not repeated
        /// here.
        /// </summary>
        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            Loadout.Invalidate();
        }

        /// <summary>
        /// Helper the subclasses use for their stat rows. The amount string is kept as written, and
        /// the simple-amount field is left as notAssigned.
        /// </summary>
        internal static CardInfoStat Stat(bool positive, string stat, string amount)
        {
            return new CardInfoStat
            {
                positive = positive,
                stat = stat,
                amount = amount,
                simepleAmount = CardInfoStat.SimpleAmount.notAssigned
            };
        }
    }
}
