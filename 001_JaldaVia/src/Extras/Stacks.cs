/*
 * Combines a player's held cards into one Weapon bit-flag and turns duplicate copies into damage
 * and speed multipliers. WeaponOf resolves one card: it reads the flag from a TelletixCard
 * component if the card has one, otherwise it looks up the card name in a lazily built table. Each
 * result is stored by the card's instance ID. Of ORs these flags per player and keeps them in
 * Loadout.Cache, which is cleared every frame. Count and ExtraCopies count duplicates, and Damage
 * and Scale turn those counts into multipliers. PlungeFix applies the same per-card scale to
 * Plunge and tracks, for each local player, when the Plunge cooldown ends.
 */
using System;
using System.Collections.Generic;
using JaldaVia.Cards;
using JaldaVia.Core;
using JaldaVia.Runtime;
using HarmonyLib;
using UnityEngine;

namespace JaldaVia.Extras
{
    // Resolves the weapon flags a player's cards carry and the bonuses that
    // duplicate copies of a card give.
    internal static class Stacks
    {
        /// <summary>
        /// Each added flag is its own single bit, so it can be ORed into a player's combined flag
        /// in Of and tested with &amp; in ExtraCopies.
        /// </summary>
        internal const Weapon SpringLoaded = (Weapon)562949953421312L;   // 2^49
        internal const Weapon Slipstream = (Weapon)1125899906842624L;   // 2^50
        internal const Weapon RubberSoul = (Weapon)2251799813685248L;  // 2^51
        internal const Weapon Redline = (Weapon)4503599627370496L;  // 2^52

        internal const Weapon WildMagic = (Weapon)9007199254740992L; // 2^53
        internal const string WildMagicName = "Wild Magic";

        internal const Weapon Polymorph = (Weapon)18014398509481984L;  // 2^54
        internal const Weapon DimensionDoor = (Weapon)36028797018963968L;  // 2^55
        internal const Weapon MirrorImage = (Weapon)72057594037927936L;  // 2^56
        internal const Weapon AnimateObjects = (Weapon)144115188075855872L;  // 2^57
        internal const Weapon OttoDance = (Weapon)288230376151711744L;  // 2^58
        internal const Weapon SummonChair = (Weapon)576460752303423488L;  // 2^59

        internal const string RubberSoulName = "Rubber Soul";
        internal const string RedlineName = "Redline";
        internal const string SpringLoadedName = "Spring Loaded";
        internal const string SlipstreamName = "Slipstream";

        /// <summary>
        /// For example, ExtraCopies returning 2 gives a scale of 1 + 0.20 * 2 = 1.4 before boosts
        /// and Wild Magic are applied.
        /// </summary>
        internal const float DamagePerExtraCopy = 0.20f;
        /// <summary>
        /// Three copies of one card give 1 + 0.25 * (3 - 1) = 1.5 in Scale.
        /// </summary>
        internal const float SpeedPerExtraCopy = 0.25f;

        static Dictionary<string, Weapon> _byName;

        // Per-frame cache of ExtraCopies, keyed by player ID.
        static readonly System.Collections.Generic.Dictionary<int, int>
            ExtraCache = new System.Collections.Generic.Dictionary<int, int>();
        /// <summary>
        /// Starts at -1 so the first call clears ExtraCache before it is used.
        /// </summary>
        static int _extraFrame = -1;

        static Dictionary<string, Weapon> ByName
        {
            get
            {
                if (_byName == null)
                {
                    // The lookup ignores case, so "redline" and "Redline" hit the same key. The
                    // entries added after the Rules.Cards loop overwrite any card with the same
                    // name.
                    var map = new Dictionary<string, Weapon>(StringComparer.OrdinalIgnoreCase);
                    foreach (var card in Rules.Cards) map[card.Name] = card.Weapon;
                    map[SpringLoadedName] = SpringLoaded;
                    map[SlipstreamName] = Slipstream;
                    map[RubberSoulName] = RubberSoul;
                    map[RedlineName] = Redline;
                    map[WildMagicName] = WildMagic;
                    map["Polymorph"] = Polymorph;
                    map["Dimension Door"] = DimensionDoor;
                    map["Mirror Image"] = MirrorImage;
                    map["Animate Objects"] = AnimateObjects;
                    map["Otto's Irresistible Dance"] = OttoDance;
                    map["Summon Chair"] = SummonChair;
                    _byName = map;
                }
                return _byName;
            }
        }

        // Resolved flag per card instance, misses included.
        static readonly Dictionary<int, Weapon> ByCard = new Dictionary<int, Weapon>();

        internal static Weapon WeaponOf(CardInfo card)
        {
            if (card == null) return Weapon.None;
            int id = card.GetInstanceID();
            // A stored Weapon.None also counts as a hit, so cached misses return here too.
            if (ByCard.TryGetValue(id, out Weapon flag)) return flag;

            flag = Weapon.None;
            try
            {
                // The component's flag wins. The name lookup below runs only when there is no
                // component, the component reports None, or reading it throws.
                TelletixCard gimmick = card.GetComponent<TelletixCard>();
                if (gimmick != null) flag = gimmick.Weapon;
            }
            catch { flag = Weapon.None; }

            if (flag == Weapon.None)
            {
                string label = card.cardName;
                // A card with no name returns before anything is stored in ByCard.
                if (string.IsNullOrEmpty(label)) return Weapon.None;
                // TryGetValue leaves flag as None when the name is unknown.
                ByName.TryGetValue(label, out flag);
            }
            // Both answers are cached so a failed read is decided once, not
            // read again every frame for the rest of the life of the card.
            ByCard[id] = flag;
            return flag;
        }

        internal static Weapon Of(Player player)
        {
            if (player == null || player.data == null || player.data.currentCards == null)
                return Weapon.None;

            // Loadout.Cache is shared with Loadout and emptied on the first call in each new
            // frame, so a result holds only for the frame it was computed in.
            if (Loadout._cacheFrame != Time.frameCount) { Loadout.Cache.Clear(); Loadout._cacheFrame = Time.frameCount; }
            if (Loadout.Cache.TryGetValue(player.playerID, out Weapon hit)) return hit;

            Weapon flag = Weapon.None;
            List<CardInfo> held = player.data.currentCards;
            // Two copies of the same card OR to the same bits as one copy; ExtraCopies counts
            // those duplicates instead.
            for (int i = 0; i < held.Count; i++) flag |= WeaponOf(held[i]);

            // These bits are removed for listed players before the result is cached. The Count
            // check skips the Contains lookup when the set is empty.
            if (Images.Doomed.Count > 0 && Images.Doomed.Contains(player.playerID))
                flag &= ~(Weapon)2375680L;

            Loadout.Cache[player.playerID] = flag;
            return flag;
        }

        // Number of cards the player holds that resolve to exactly this flag.
        internal static int Count(Player player, Weapon card)
        {
            if (player == null || player.data == null || player.data.currentCards == null
                || card == Weapon.None) return 0;
            int copies = 0;
            List<CardInfo> held = player.data.currentCards;
            // This uses exact equality rather than a bit test, so only cards whose resolved flag
            // equals card are counted.
            for (int i = 0; i < held.Count; i++) if (WeaponOf(held[i]) == card) copies++;
            return copies;
        }

        // Cards past the first that share a flag already seen, over all of
        // the player's cards; cached per frame.
        internal static int ExtraCopies(Player player)
        {
            if (player == null || player.data == null || player.data.currentCards == null) return 0;
            if (_extraFrame != Time.frameCount) { ExtraCache.Clear(); _extraFrame = Time.frameCount; }
            if (ExtraCache.TryGetValue(player.playerID, out int hit)) return hit;

            int extra = 0;
            var seen = Weapon.None;
            var held = player.data.currentCards;
            for (int i = 0; i < held.Count; i++)
            {
                Weapon flag = WeaponOf(held[i]);
                if (flag == Weapon.None) continue;
                // Any shared bit counts as a duplicate. For example, cards resolving to A, A, B, A
                // give 2: the second and fourth A overlap seen, while the first A and B do not.
                if ((seen & flag) != 0) extra++;
                seen |= flag;
            }
            ExtraCache[player.playerID] = extra;
            return extra;
        }

        // Scales outgoing damage by extra copies, boosts and Wild Magic.
        // Images and protected riders deal none; self-damage is left as is.
        internal static Vector2 Damage(Vector2 damage, HealthHandler victim, Player attacker)
        {
            try
            {
                // OnHurt runs before any early return, so it is called even when the attacker is
                // null or ends up dealing no damage.
                if (victim != null)
                    Wild.OnHurt(victim.GetComponent<Player>()
                                ?? victim.GetComponentInParent<Player>());
                if (attacker == null || victim == null) return damage;
                if (Images.IsImage(attacker))
                    return new Vector2(0f, 0f);
                if (RideSafe.Protects(victim, attacker))
                    return new Vector2(0f, 0f);
                // A hit on the attacker's own player returns the damage without any scaling.
                if ((victim.GetComponent<Player>() ?? victim.GetComponentInParent<Player>()) == attacker)
                    return damage;
                float scale = 1f + DamagePerExtraCopy * ExtraCopies(attacker);
                scale *= Boosts.Damage(attacker);
                scale *= Wild.DamageScale(attacker);
                // For example, one extra copy, a boost of 1.5 and a Wild scale of 1 give 1.2 * 1.5
                // = 1.8 on both components. When the scale is exactly 1, the input is returned
                // unchanged.
                return scale == 1f ? damage : damage * scale;
            }
            catch (Exception e) { Guard.Warn("Duplicate bonus", e); return damage; }
        }

        // Per-card speed scale: one step for each copy past the first.
        internal static float Scale(Player player, Weapon card)
        {
            // Max keeps zero or one copy at a scale of 1. Any exception falls back to no bonus.
            try { return 1f + SpeedPerExtraCopy * Math.Max(0, Count(player, card) - 1); }
            catch { return 1f; }
        }

        internal static float SkateScale(Player player) => Scale(player, Weapon.SkatingRink);

        internal static float TunnelSpeed(Runtime.Tunnels.Seg seg)
        {
            // The segment's speed grows with the Vacuum Chamber copies held by its owner.
            return seg.Speed * Scale(seg.Owner, Weapon.VacuumChamber);
        }
    }

    // -- Plunge cooldown ------------------------------------------------------
    static class PlungeFix
    {
        internal const float Cooldown = 8f;
        /// <summary>
        /// Holds the last cooling state per player ID. A ready event needs true here followed by
        /// false on the next tick.
        /// </summary>
        static readonly Dictionary<int, bool> Waiting = new Dictionary<int, bool>();

        // Plunge scales with its own extra copies.
        internal static float Scale(Plunge self) { return Stacks.Scale(self._p, Weapon.Plunge); }

        internal static void ResetCooldowns()
        {
            Waiting.Clear();
            foreach (var pair in Plunge.ByPlayer)
                if (pair.Value != null) pair.Value._endedAt = -99f;
        }

        // Fires once per local player when their 8s cooldown ends. The
        // cooldown is measured from Plunge._endedAt.
        internal static void Tick()
        {
            foreach (var pair in Plunge.ByPlayer)
            {
                Plunge plunge = pair.Value;
                if (plunge == null || plunge._p == null || !Util.IsMine(plunge._p)) continue;
                int id = plunge._p.playerID;

                // For example, a Plunge that ended at t = 10 is cooling through t = 18 inclusive.
                // The first tick after that sees was true and cooling false, and fires.
                bool cooling = !plunge._active && Time.time - plunge._endedAt <= Cooldown;
                Waiting.TryGetValue(id, out bool was);
                // The new state is stored before the check, so the burst fires only on the one
                // tick where cooling flips to false.
                Waiting[id] = cooling;

                // If the player is dead on that tick, no burst fires, and because Waiting is
                // already false it will not fire later either.
                if (was && !cooling && !plunge._active && Util.Alive(plunge._p))
                {
                    Controls.Trace("Plunge: ready again, player " + id);
                    Fx.Burst(plunge._p.transform.position, 0.9f, new Color(0.85f, 0.92f, 1f, 0.8f));
                }
            }
        }

        // Stops a Plunge that has no player or is not owned by this client.
        internal static void StopRemote(Plunge self)
        {
            if (self == null) return;
            // A Plunge with no player, or one owned by another client, is stopped here.
            if (self._p == null || !Util.IsMine(self._p)) self.Stop();
        }
    }

}
