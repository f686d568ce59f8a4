/*
 * On the authority, Tick pairs each living holder of the Handshake weapon with the first living
 * enemy in Range. At most once per Cooldown seconds per pair, it runs Trade to swap one random
 * card from each hand. The Trading set locks both players from the pick until the coroutine ends.
 * PairAt, keyed by the unordered pair, holds the last handshake time on every client, because
 * RPCA_Handshake stamps it too. RPCA_Handshake plays the effects everywhere and labels the card
 * each player received, while FlyingRound is a separate visual that arcs a round between two
 * transforms.
 */
namespace JaldaVia.Runtime
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using JaldaVia.Core;
    using HarmonyLib;
    using ModdingUtils.Utils;
    using UnboundLib;
    using UnboundLib.Networking;
    using UnityEngine;

    public static class Handshake
    {
        internal const float Range = 1.3f;
        internal const float Cooldown = 3f;
        internal const float SwapDelay = 0.15f;
        /// <summary>
        /// Count of trades finished by Trade, raised once per trade.
        /// </summary>
        internal static int Swaps;

        /// <summary>
        /// Time of the last handshake per unordered pair, keyed by Perks.Pair of the lower then the
        /// higher player id.
        /// </summary>
        private static readonly Dictionary<long, float> PairAt = new Dictionary<long, float>();
        private static readonly System.Random Rng = new System.Random();

        // Players in the middle of a card swap: double-handling one of those is how the old crash happened.
        private static readonly HashSet<int> Trading = new HashSet<int>();

        internal static void Tick()
        {
            // Only the authority picks and runs trades; other clients learn of them through
            // RPCA_Handshake.
            if (PlayerManager.instance == null || !Util.IsAuthority())
            {
                return;
            }

            foreach (Player a in PlayerManager.instance.players)
            {
                // Mirror twins and players already mid-trade can neither start a handshake nor be
                // picked for one.
                if (a == null || !Util.Alive(a) || Bipolar.IsTwin(a) || Trading.Contains(a.playerID) || !Loadout.Has(a, Weapon.Handshake))
                {
                    continue;
                }

                foreach (Player b in PlayerManager.instance.players)
                {
                    if (b == null || b == a || !Util.Alive(b) || Bipolar.IsTwin(b) || Trading.Contains(b.playerID) || !Util.IsEnemy(a, b))
                    {
                        continue;
                    }

                    if (((Vector2)b.transform.position - (Vector2)a.transform.position).magnitude > Range)
                    {
                        continue;
                    }

                    // Sorting the ids gives the same key whichever player is a, so the pair shares
                    // one cooldown.
                    long key = Perks.Pair(Math.Min(a.playerID, b.playerID), Math.Max(a.playerID, b.playerID));
                    if (PairAt.TryGetValue(key, out float last) && Time.time - last < Cooldown)
                    {
                        continue;
                    }

                    // The cooldown is stamped before the hands are checked, so a pair with nothing
                    // to trade still waits Cooldown seconds before the next try.
                    PairAt[key] = Time.time;
                    List<CardInfo> aCards = Tradeable(a);
                    List<CardInfo> bCards = Tradeable(b);
                    if (aCards.Count == 0 || bCards.Count == 0)
                    {
                        // Empty card names make RPCA_Handshake play the effects without any
                        // labels.
                        NetworkingManager.RPC(typeof(Handshake), nameof(RPCA_Handshake), a.playerID, b.playerID, string.Empty, string.Empty);
                        continue;
                    }

                    CardInfo fromA = aCards[Rng.Next(aCards.Count)];
                    CardInfo fromB = bCards[Rng.Next(bCards.Count)];
                    // Both players are locked before the coroutine starts, so the rest of this
                    // loop and later ticks skip them until Trade releases them.
                    Trading.Add(a.playerID);
                    Trading.Add(b.playerID);
                    Runner.Run(Trade(a, b, fromA, fromB));
                    // Leaving the inner loop caps player a at one new trade per tick.
                    break;
                }
            }
        }

        /// <summary>Handshake itself stays put, so the pair keep the card.</summary>
        internal static List<CardInfo> Tradeable(Player p)
        {
            List<CardInfo> result = new List<CardInfo>();
            if (p == null || p.data == null || p.data.currentCards == null)
            {
                return result;
            }

            foreach (CardInfo c in p.data.currentCards)
            {
                if (c != null && !string.Equals(c.cardName, "Handshake", StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(c);
                }
            }

            return result;
        }

        private static IEnumerator Trade(Player a, Player b, CardInfo fromA, CardInfo fromB)
        {
            ModdingUtils.Utils.Cards cards = ModdingUtils.Utils.Cards.instance;
            // The picks are looked up again because the hands may have changed between the pick
            // and this point.
            int slotA = IndexOf(a, fromA);
            int slotB = IndexOf(b, fromB);
            if (slotA < 0 || slotB < 0)
            {
                // A player's hand changed under us - never replace the wrong slot.
                Plugin.Warn("Handshake: card not found on a player; trade skipped.");
                Trading.Remove(a.playerID);
                Trading.Remove(b.playerID);
                yield break;
            }

            IEnumerator first = null;
            IEnumerator second = null;
            try
            {
                // Both enumerators are created before either runs; each player's slot receives the
                // card the other player gave.
                first = cards.ReplaceCard(a, slotA, fromB, string.Empty, 0f, 0f, true);
                second = cards.ReplaceCard(b, slotB, fromA, string.Empty, 0f, 0f, true);
            }
            catch (Exception e)
            {
                // ReplaceCard throws while stats are resetting mid-round; skip rather than kill the round.
                Plugin.Warn("Handshake trade: " + e.Message);
            }

            // If ReplaceCard threw, the enumerator is null and is skipped, but the coroutine still
            // goes on to the broadcast and the unlocks below.
            if (first != null)
            {
                yield return first;
            }

            if (second != null)
            {
                yield return second;
            }

            Swaps++;
            // Broadcasts both card names so every client can show who received what.
            NetworkingManager.RPC(typeof(Handshake), nameof(RPCA_Handshake), a.playerID, b.playerID, fromA.cardName, fromB.cardName);
            // Unlocks both players, so Tick can pair them again once the cooldown has passed.
            Trading.Remove(a.playerID);
            Trading.Remove(b.playerID);
            Loadout.Invalidate();
            Plugin.Log("Handshake: player " + a.playerID + " gave " + fromA.cardName + " for " + fromB.cardName + " from player " + b.playerID);
        }

        private static int IndexOf(Player p, CardInfo card)
        {
            // -1 means no usable slot, and Trade then skips the swap.
            if (p == null || p.data == null || p.data.currentCards == null || card == null)
            {
                return -1;
            }

            // An exact reference match is preferred; the name comparison below runs only when none
            // exists and takes the first slot with that name.
            for (int i = 0; i < p.data.currentCards.Count; i++)
            {
                if (p.data.currentCards[i] == card)
                {
                    return i;
                }
            }

            // the card can have been re-instantiated between the pick and the swap
            for (int i = 0; i < p.data.currentCards.Count; i++)
            {
                CardInfo c = p.data.currentCards[i];
                if (c != null && string.Equals(c.cardName, card.cardName, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }

        [UnboundRPC]
        public static void RPCA_Handshake(int aId, int bId, string gave, string took)
        {
            Player a = Util.PlayerById(aId);
            Player b = Util.PlayerById(bId);
            if (a == null || b == null)
            {
                return;
            }

            // Each client stamps the pair as well, so the cooldown table is kept on every client,
            // not only on the authority.
            long key = Perks.Pair(Math.Min(aId, bId), Math.Max(aId, bId));
            PairAt[key] = Time.time;
            Vector2 mid = ((Vector2)a.transform.position + (Vector2)b.transform.position) * 0.5f;
            Fx.Burst(mid, 1.5f, new Color(1f, 0.85f, 0.4f, 1f));
            Perks.Sparks(mid, Vector2.up, new Color(1f, 0.9f, 0.5f, 1f), 180f, 3f, 7f, 10, 0.4f, 0.06f, 5f);
            Sfx.Play(Sfx.HandshakeSound, 0.65f);
            if (!string.IsNullOrEmpty(gave) && !string.IsNullOrEmpty(took))
            {
                // a is shown the name of the card b gave, in b's colour, and b the reverse; both
                // names must be present.
                Modes.FloatingLabel.Show(a, "+" + took, Util.ColourOf(b));
                Modes.FloatingLabel.Show(b, "+" + gave, Util.ColourOf(a));
            }
        }

        internal static void RestoreAll()
        {
            // Drops every cooldown and lock, so any pair may trade right away afterwards.
            PairAt.Clear();
            Trading.Clear();
        }
    }

    /// <summary>
    /// A spinning round that arcs from one transform onto another and bursts on arrival.
    /// </summary>
    internal sealed class FlyingRound : MonoBehaviour
    {
        /// <summary>
        /// Both ends are read again every frame, so the round follows targets that move during the
        /// flight.
        /// </summary>
        private Transform _from;
        private Transform _to;
        private float _born;
        private SpriteRenderer _round;
        private SpriteRenderer _glow;

        internal const float FlightTime = 0.22f;
        private const float Arc = 1.2f;

        internal static void Send(Transform from, Transform to)
        {
            if (from == null || to == null)
            {
                return;
            }

            // The glow and round sprites are children of this object, so destroying it in Update
            // removes them too.
            GameObject go = new GameObject("CGC_FlyingRound");
            go.transform.position = from.position;
            FlyingRound fly = go.AddComponent<FlyingRound>();
            fly._from = from;
            fly._to = to;
            fly._born = Time.time;
            fly._glow = Fx.MakeSprite("glow", Fx.Glow, new Color(1f, 0.85f, 0.35f, 0.6f), 7);
            fly._glow.transform.SetParent(go.transform, false);
            fly._glow.transform.localScale = Vector3.one * 0.9f;
            fly._round = Fx.MakeSprite("round", Fx.Pixel, new Color(1f, 0.9f, 0.55f, 1f), 8);
            fly._round.transform.SetParent(go.transform, false);
            fly._round.transform.localScale = new Vector3(0.3f, 0.12f, 1f);
        }

        private void Update()
        {
            // If either end is destroyed mid-flight, the round vanishes without a burst.
            if (this._from == null || this._to == null)
            {
                Destroy(this.gameObject);
                return;
            }

            // t runs from 0 to 1 over FlightTime; the path is the straight line between the ends,
            // lifted by Arc times sin(t pi), so at t = 0.5 it sits 1.2 above the midpoint.
            float t = Mathf.Clamp01((Time.time - this._born) / FlightTime);
            Vector2 a = this._from.position;
            Vector2 b = this._to.position;
            Vector2 pos = a + ((b - a) * t) + (Vector2.up * (Mathf.Sin(t * Mathf.PI) * Arc));
            this.transform.position = pos;
            // The round turns 900 degrees, two and a half spins, over the flight.
            this._round.transform.localRotation = Quaternion.Euler(0f, 0f, t * 900f);
            // The burst and removal happen on the first frame where t reaches 1, at the target's
            // position on that frame.
            if (t >= 1f)
            {
                Fx.Burst(b, 0.7f, new Color(1f, 0.9f, 0.5f, 0.9f));
                Destroy(this.gameObject);
            }
        }
    }
}
