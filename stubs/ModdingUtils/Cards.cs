// Stand-in for ModdingUtils' card utilities (giving, taking and vetting cards), so the plug-ins run without it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnboundLib.Cards;

namespace ModdingUtils.Utils
{
    public class Cards
    {
        public static readonly Cards instance = new Cards();
        readonly List<Func<Player, CardInfo, bool>> _validators = new List<Func<Player, CardInfo, bool>>();

        /// <summary>Every card the game knows (its card list, built cards included).</summary>
        public static List<CardInfo> all => CardChoice.instance != null && CardChoice.instance.cards != null ? CardChoice.instance.cards.Where(c => c != null).ToList() : new List<CardInfo>();

        internal void ResetAll() => _validators.Clear();

        public void AddCardValidationFunction(Func<Player, CardInfo, bool> function) { if (function != null) _validators.Add(function); }

        /// <summary>False when the player already holds a card that forbids copies, or any validation function says no.</summary>
        public bool PlayerIsAllowedCard(Player player, CardInfo card)
        {
            if (player == null || card == null) return false;
            if (!card.allowMultiple && player.data != null && player.data.currentCards.Any(c => c != null && SameCard(c, card))) return false;
            foreach (var f in _validators.ToArray())
                if (!f(player, card)) return false;
            return true;
        }

        static bool SameCard(CardInfo a, CardInfo b) => a == b || a.cardName == b.cardName;

        /// <summary>Gives the card: its stats go onto the player, it joins the player's cards (and card bar), and its CustomCard's OnAddCard runs.</summary>
        public void AddCardToPlayer(Player player, CardInfo card, bool reassign = false, string twoLetterCode = "", float forceDisplay = 0f, float forceDisplayDelay = 0f, bool addToCardBar = true)
        {
            if (player == null) throw new ArgumentNullException(nameof(player));
            if (card == null) throw new ArgumentNullException(nameof(card));
            Apply(player, card);
            if (addToCardBar && CardBarHandler.instance != null) CardBarHandler.instance.AddCard(player.playerID, card);
        }

        static void Apply(Player player, CardInfo card)
        {
            var stats = card.GetComponent<ApplyCardStats>();
            if (stats != null) stats.ApplyStats(player);
            player.data.currentCards.Add(card);
            var custom = card.GetComponent<CustomCard>();
            if (custom != null) custom.Notify(player, true);
        }

        /// <summary>Takes the card in slot idx (as a coroutine): the player's stats are rebuilt from the cards left.</summary>
        public IEnumerator RemoveCardFromPlayer(Player player, int idx, bool editCardBar = true)
        {
            Check(player, idx);
            return Rebuild(player, idx, null, editCardBar);
        }

        /// <summary>Puts newCard in slot idx instead of the card there (as a coroutine).</summary>
        public IEnumerator ReplaceCard(Player player, int idx, CardInfo newCard, string twoLetterCode = "", float forceDisplay = 0f, float forceDisplayDelay = 0f, bool editCardBar = true)
        {
            Check(player, idx);
            if (newCard == null) throw new ArgumentNullException(nameof(newCard));
            return Rebuild(player, idx, newCard, editCardBar);
        }


        static void Check(Player player, int idx)
        {
            if (player == null || player.data == null) throw new ArgumentNullException(nameof(player));
            if (idx < 0 || idx >= player.data.currentCards.Count) throw new ArgumentOutOfRangeException(nameof(idx), "Player " + player.playerID + " holds " + player.data.currentCards.Count + " cards");
        }

        /// <summary>
        /// Every card comes off (OnRemoveCard, last first), the player's stats go back to base, and the kept cards
        /// (slot idx dropped or swapped for replacement; idx -1 drops all) are given again in order.
        /// </summary>
        static IEnumerator Rebuild(Player player, int idx, CardInfo replacement, bool editCardBar)
        {
            List<CardInfo> held = player.data.currentCards.ToList();
            if (idx >= held.Count) yield break;
            var kept = new List<CardInfo>();
            for (int i = 0; i < held.Count; i++)
            {
                if (idx < 0) break;
                if (i != idx) kept.Add(held[i]);
                else if (replacement != null) kept.Add(replacement);
            }
            for (int i = held.Count - 1; i >= 0; i--)
            {
                var custom = held[i] != null ? held[i].GetComponent<CustomCard>() : null;
                if (custom != null) custom.Notify(player, false);
            }
            player.data.currentCards.Clear();
            player.FullReset();
            foreach (var c in kept)
                if (c != null) Apply(player, c);
            if (editCardBar && CardBarHandler.instance != null)
            {
                CardBarHandler.instance.ResetCardBards();
                foreach (Player p in PlayerManager.instance != null ? PlayerManager.instance.players : new List<Player> { player })
                    foreach (var c in p.data.currentCards) CardBarHandler.instance.AddCard(p.playerID, c);
            }
            yield return null;
        }
    }
}
