/*
 * Finds sound events carried by the loaded cards so that effects with no card of their own can
 * reuse them. FromCards and Explosion each call Scan first. Scan runs at most once: it fills a
 * case-insensitive map from card name to sound, and it picks one explosion sound. FirstSound
 * decides which sound stands for a card by walking the card and the objects it spawns. Later calls
 * only read the cached map and the explosion field.
 */
using System;
using System.Collections.Generic;
using JaldaVia.Core;
using Sonigon;
using UnityEngine;

namespace JaldaVia.Runtime
{
    /// <summary>
    /// The game's own sounds, borrowed off their cards.
    /// </summary>
    internal static class GameSounds
    {
        /// <summary>
        /// A key is added only after FirstSound returned a sound for that card, so every stored
        /// value is non-null.
        /// </summary>
        private static readonly Dictionary<string, SoundEvent> ByCard
            = new Dictionary<string, SoundEvent>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set before any searching starts, so the scan runs once even if it finds nothing; all
        /// errors are caught inside Scan, and a failed scan is not retried.
        /// </summary>
        private static bool _scanned;
        /// <summary>
        /// Stays null if no explosion with a damage sound was found; because of _scanned, later
        /// calls do not search again.
        /// </summary>
        private static SoundEvent _explosion;

        /// <summary>First of the listed cards' sounds that exists, for effects
        /// without a card of their own.</summary>
        internal static SoundEvent FromCards(string[] names)
        {
            // Scan runs before the null check, so even a call with null names starts the one-time
            // scan.
            Scan();
            if (names == null)
            {
                return null;
            }
            // Names are tried in order. For {"A", "B"} where only B has a stored sound, B's sound
            // is returned. A null entry in names throws, because the dictionary lookup does not
            // accept a null key.
            foreach (string n in names)
            {
                SoundEvent s;
                if (ByCard.TryGetValue(n, out s) && s != null)
                {
                    return s;
                }
            }
            return null;
        }

        internal static SoundEvent Explosion()
        {
            Scan();
            return _explosion;
        }

        /// <summary>
        /// Once, on first use rather than at boot.
        /// </summary>
        private static void Scan()
        {
            if (_scanned)
            {
                return;
            }
            _scanned = true;
            var found = new List<string>();
            // Starts empty so that, if the search throws, the loops below see no cards and the map
            // stays empty.
            CardInfo[] all = new CardInfo[0];
            try
            {
                // FindObjectsOfTypeAll also returns inactive objects and loaded assets, so card
                // prefabs that were never spawned are searched too.
                all = Resources.FindObjectsOfTypeAll<CardInfo>();
            }
            catch (Exception e)
            {
                Plugin.Warn("Game sound scan: " + e.Message);
            }
            foreach (CardInfo card in all)
            {
                // Each card has its own try block, so a card that throws is skipped and the rest
                // are still scanned.
                try
                {
                    // For duplicate names, the first card whose sound was found keeps the name. A
                    // same-named card with no sound never claims the key, so a later duplicate
                    // that does have a sound can still fill it.
                    if (card == null || string.IsNullOrEmpty(card.cardName)
                        || ByCard.ContainsKey(card.cardName))
                    {
                        continue;
                    }
                    SoundEvent s = FirstSound(card);
                    if (s == null)
                    {
                        continue;
                    }
                    ByCard[card.cardName] = s;
                    found.Add(card.cardName);
                }
                catch
                {
                }
            }
            // The explosion is taken from "Timed Detonation", on its effect
            // prefab, so it has to be dug up there.
            try
            {
                // Matches a substring of the name, ignoring case, so any card whose name contains
                // the phrase qualifies.
                foreach (CardInfo card in all)
                {
                    if (card == null || card.cardName == null
                        || card.cardName.IndexOf("Timed Detonation",
                            StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }
                    Gun g = card.GetComponent<Gun>();
                    if (g == null || g.objectsToSpawn == null)
                    {
                        continue;
                    }
                    foreach (ObjectsToSpawn o in g.objectsToSpawn)
                    {
                        // Once a sound is found, the remaining spawn entries are skipped. The
                        // break below only leaves the innermost loop.
                        if (o == null || o.effect == null || _explosion != null)
                        {
                            continue;
                        }
                        // Passing true includes inactive children of the effect prefab in the
                        // search.
                        foreach (Explosion blast in o.effect
                            .GetComponentsInChildren<Explosion>(true))
                        {
                            if (blast != null && blast.soundDamage != null)
                            {
                                _explosion = blast.soundDamage;
                                break;
                            }
                        }
                    }
                }
                // And failing that, any explosion at all in the game.
                if (_explosion == null)
                {
                    // Fallback: takes the first loaded Explosion with a damage sound, in whatever
                    // order the engine returns them.
                    foreach (Explosion blast in Resources.FindObjectsOfTypeAll<Explosion>())
                    {
                        if (blast != null && blast.soundDamage != null)
                        {
                            _explosion = blast.soundDamage;
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Warn("Game sound scan: " + e.Message);
            }
            // Example output with no card sounds but an explosion found: "Game sounds found on
            // cards: none (+ explosion)".
            Plugin.Log("Game sounds found on cards: "
                + (found.Count == 0 ? "none" : string.Join(", ", found.ToArray()))
                + (_explosion == null ? string.Empty : " (+ explosion)"));
        }

        /// <summary>
        /// A card's first sound: its core first, then what it puts on the
        /// player or on the world.
        /// </summary>
        private static SoundEvent FirstSound(CardInfo card)
        {
            // Roots are searched in the order they are added: the card itself, the gun's spawn
            // effects, the block's spawns, then the object added to the player. The first root
            // that has a sound wins.
            var roots = new List<GameObject> { card.gameObject };
            // Each source has its own try block, so a failure in one only drops that source.
            try
            {
                Gun gun = card.GetComponent<Gun>();
                if (gun != null && gun.objectsToSpawn != null)
                {
                    foreach (ObjectsToSpawn o in gun.objectsToSpawn)
                    {
                        if (o != null && o.effect != null)
                        {
                            roots.Add(o.effect);
                        }
                    }
                }
            }
            catch
            {
            }
            try
            {
                Block block = card.GetComponent<Block>();
                if (block != null && block.objectsToSpawn != null)
                {
                    foreach (GameObject o in block.objectsToSpawn)
                    {
                        if (o != null)
                        {
                            roots.Add(o);
                        }
                    }
                }
            }
            catch
            {
            }
            try
            {
                CharacterStatModifiers stats = card.GetComponent<CharacterStatModifiers>();
                if (stats != null && stats.AddObjectToPlayer != null)
                {
                    roots.Add(stats.AddObjectToPlayer);
                }
            }
            catch
            {
            }
            foreach (GameObject root in roots)
            {
                // Within a root, sound players are checked in hierarchy order. For each player,
                // soundStart is preferred over soundEnd, so a player with only an end sound still
                // wins over a later player's start sound.
                foreach (SoundImplementation.SoundUnityEventPlayer p
                    in root.GetComponentsInChildren<SoundImplementation.SoundUnityEventPlayer>(true))
                {
                    if (p == null)
                    {
                        continue;
                    }
                    if (p.soundStart != null)
                    {
                        return p.soundStart;
                    }
                    if (p.soundEnd != null)
                    {
                        return p.soundEnd;
                    }
                }
            }
            return null;
        }
    }
}
