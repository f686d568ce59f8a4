// Stand-in for UnboundLib's custom card base and card builder, so the plug-ins run without it.
using System;
using System.Linq;
using UnityEngine;

namespace UnboundLib.Cards
{
    public abstract class CustomCard : MonoBehaviour
    {
        public CardInfo cardInfo;
        public Gun gun;
        public ApplyCardStats cardStats;
        public CharacterStatModifiers statModifiers;
        public Block block;

        protected abstract string GetTitle();
        protected abstract string GetDescription();
        protected abstract CardInfoStat[] GetStats();
        protected abstract CardInfo.Rarity GetRarity();
        protected abstract GameObject GetCardArt();
        protected abstract CardThemeColor.CardThemeColorType GetTheme();
        public virtual string GetModName() => "Modded";
        public virtual bool GetEnabled() => true;

        public virtual void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers) { }
        public virtual void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
            => SetupCard(cardInfo, gun, cardStats, statModifiers);
        public virtual void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) { }
        public virtual void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) { }
        public virtual void Callback() { }

        /// <summary>Calls OnAddCard / OnRemoveCard with the player's parts.</summary>
        internal void Notify(Player player, bool added)
        {
            CharacterData data = player.data;
            Gun g = data?.weaponHandler?.gun;
            GunAmmo ammo = g != null ? g.GetComponentInChildren<GunAmmo>() : null;
            HealthHandler health = data?.healthHandler;
            Gravity gravity = player.GetComponent<Gravity>();
            if (added) OnAddCard(player, g, ammo, data, health, gravity, data?.block, data?.stats);
            else OnRemoveCard(player, g, ammo, data, health, gravity, data?.block, data?.stats);
        }

        public static void BuildCard<T>() where T : CustomCard => BuildCard<T>(null);

        /// <summary>
        /// Builds the card: an inactive, kept GameObject holding CardInfo, the stat holders (Gun, ApplyCardStats,
        /// CharacterStatModifiers, Block) and T; fills CardInfo from T's overrides, runs SetupCard, adds the card to
        /// the game's card list (CardChoice.instance.cards) and hands the CardInfo to the callback.
        /// </summary>
        public static void BuildCard<T>(Action<CardInfo> callback) where T : CustomCard
        {
            // This stub starts from a new, empty object that holds only the components added
            // below. UnboundLib instead copies the game's template card, so the card visuals and
            // other parts of that template are missing here.
            var go = new GameObject("__" + typeof(T).Name);
            go.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(go);
            CardInfo info = go.AddComponent<CardInfo>();
            T card = go.AddComponent<T>();
            card.cardInfo = info;
            card.gun = go.AddComponent<Gun>();
            card.cardStats = go.AddComponent<ApplyCardStats>();
            card.statModifiers = go.AddComponent<CharacterStatModifiers>();
            card.block = go.AddComponent<Block>();

            info.cardName = card.GetTitle();
            go.name = "__" + card.GetModName() + "__" + info.cardName;
            info.cardDestription = card.GetDescription();
            info.rarity = card.GetRarity();
            info.colorTheme = card.GetTheme();
            info.cardStats = card.GetStats() ?? new CardInfoStat[0];
            info.cardArt = card.GetCardArt();
            info.sourceCard = info;
            card.SetupCard(info, card.gun, card.cardStats, card.statModifiers, card.block);

            if (card.GetEnabled() && CardChoice.instance != null)
            {
                CardInfo[] list = CardChoice.instance.cards ?? new CardInfo[0];
                if (!list.Contains(info)) CardChoice.instance.cards = list.Concat(new[] { info }).ToArray();
            }
            callback?.Invoke(info);
            card.Callback();
        }
    }
}
