/*
 * Registers a card validation function with ModdingUtils once, and separately decides whether a
 * card's effect scales with its numbers. Cards named in the rules are decided by their weapon
 * flags. Other cards are read by reflection: fields on their stat, block and gun components are
 * compared with tables of default values. Each decision is cached under the card's object name and
 * card name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace JaldaVia.Runtime
{
    // Decides which cards scale with their numbers, and registers a card validation hook.
    internal static class HammerFilter
    {
        // Weapons whose effect is the weapon itself rather than a number.
        internal const JaldaVia.Core.Weapon GunOnly =
            JaldaVia.Core.Weapon.Laser | JaldaVia.Core.Weapon.Sawblade |
            JaldaVia.Core.Weapon.SplitterPods | JaldaVia.Core.Weapon.Railgun |
            JaldaVia.Core.Weapon.ChargeCannon | JaldaVia.Core.Weapon.BoxLauncher |
            JaldaVia.Core.Weapon.Shockwave | JaldaVia.Core.Weapon.Bipolar |
            JaldaVia.Core.Weapon.BlackHoleRound | JaldaVia.Core.Weapon.Pickpocket |
            JaldaVia.Core.Weapon.ReloadRelay | JaldaVia.Core.Weapon.HotPotato |
            JaldaVia.Core.Weapon.BulletRider | JaldaVia.Core.Weapon.Paintball |
            JaldaVia.Core.Weapon.BlackPowder | JaldaVia.Core.Weapon.WreckingBall |
            JaldaVia.Core.Weapon.LastWord | JaldaVia.Core.Weapon.VacuumChamber |
            JaldaVia.Core.Weapon.Katana;

        /// <summary>
        /// Guards Register so the validation function is added at most once; it stays false if the
        /// call throws, so a later Register tries again.
        /// </summary>
        private static bool _registered;

        internal static void Register()
        {
            if (_registered) return;
            // A failure here only logs a warning and leaves _registered false.
            try {
                ModdingUtils.Utils.Cards.instance.AddCardValidationFunction(new Func<Player, CardInfo, bool>(Allowed));
                _registered = true;
            } catch (Exception e) {
                Plugin.Warn("Hammer card filter unavailable: " + e.Message);
            }
        }

        internal static bool Allowed(Player p, CardInfo card)
        {
            return true;
        }

        // Gun fields whose change scales the card's number.
        private static readonly string[] Scaling =
        {
            "damage", "bulletDamageMultiplier", "attackSpeed", "attackSpeedMultiplier", "knockback"
        };

        /// <summary>
        /// Default value for each gun field. A field counts as changed only when the card's value
        /// has the same boxed type and differs. Every Scaling name is a key here, which the lookup
        /// in Decide relies on.
        /// </summary>
        private static readonly Dictionary<string, object> GunDefaults = new Dictionary<string, object>
        {
            {"damage", 1f}, {"reloadTime", 1f}, {"reloadTimeAdd", 0f}, {"recoilMuiltiplier", 1f},
            {"knockback", 1f}, {"attackSpeed", 1f}, {"projectileSpeed", 1f},
            {"projectielSimulatonSpeed", 1f}, {"gravity", 1f}, {"damageAfterDistanceMultiplier", 1f},
            {"bulletDamageMultiplier", 1f}, {"multiplySpread", 1f},
            {"ammo", 0}, {"ammoReg", 0f}, {"size", 0f}, {"numberOfProjectiles", 1}, {"bursts", 0},
            {"reflects", 0}, {"smartBounce", 0}, {"bulletPortal", 0}, {"randomBounces", 0},
            {"timeBetweenBullets", 0f}, {"projectileSize", 0f}, {"speedMOnBounce", 1f},
            {"dmgMOnBounce", 1f}, {"drag", 0f}, {"spread", 0f}, {"evenSpread", 0f},
            {"percentageDamage", 0f}, {"cos", 0f}, {"slow", 0f}, {"chargeNumberOfProjectilesTo", 0f},
            {"destroyBulletAfter", 0f}, {"unblockable", false}, {"ignoreWalls", false},
            {"useCharge", false}, {"waveMovement", false}, {"teleport", false},
            {"explodeNearEnemyRange", 0f}, {"explodeNearEnemyDamage", 0f}, {"attackSpeedMultiplier", 1f}
        };

        /// <summary>
        /// Defaults for CharacterStatModifiers fields, compared the same way.
        /// </summary>
        private static readonly Dictionary<string, object> StatDefaults = new Dictionary<string, object>
        {
            {"sizeMultiplier", 1f}, {"health", 1f}, {"movementSpeed", 1f}, {"jump", 1f},
            {"gravity", 1f}, {"slow", 0f}, {"secondsToTakeDamageOver", 0f}, {"numberOfJumps", 0},
            {"regen", 0f}, {"lifeSteal", 0f}, {"respawns", 0}, {"tasteOfBloodSpeed", 1f},
            {"rageSpeed", 1f}, {"attackSpeedMultiplier", 1f}
        };

        /// <summary>
        /// Defaults for Block fields, compared the same way.
        /// </summary>
        private static readonly Dictionary<string, object> BlockDefaults = new Dictionary<string, object>
        {
            {"cdMultiplier", 1f}, {"cdAdd", 0f}, {"forceToAdd", 0f}, {"forceToAddUp", 0f},
            {"autoBlock", false}, {"additionalBlocks", 0}, {"healing", 0f}
        };

        /// <summary>
        /// Returns true as soon as any listed field differs from its default.
        /// </summary>
        private static bool Differs(object target, Dictionary<string, object> defaults)
        {
            foreach (KeyValuePair<string, object> f in defaults) {
                if (Differs(target, f.Key, f.Value)) return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the field by reflection, public or private. A missing field, or a type mismatch
        /// such as an int default against a float field, counts as unchanged. Floats use a 0.0001
        /// tolerance: damage of 1.5 against a default of 1 differs by 0.5 and counts.
        /// </summary>
        private static bool Differs(object target, string name, object def)
        {
            FieldInfo fi = target.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic |
                                                           BindingFlags.Instance);
            if (fi == null) return false;
            object v = fi.GetValue(target);
            if (v is float && def is float) return Mathf.Abs((float)v - (float)def) > 0.0001f;
            if (v is int && def is int) return (int)v != (int)def;
            if (v is bool && def is bool) return (bool)v != (bool)def;
            return false;
        }

        /// <summary>
        /// Holds decisions keyed by object name and card name; an entry is reused for every later
        /// Scales call with that key.
        /// </summary>
        private static readonly Dictionary<string, bool> Cache = new Dictionary<string, bool>();

        internal static bool Scales(CardInfo card)
        {
            // Unity's null check gives an empty prefix when the card has no game object, so the
            // key is then "|" followed by the card name.
            string key = (card.gameObject != null ? card.gameObject.name : string.Empty) + "|" + card.cardName;
            bool v;
            if (Cache.TryGetValue(key, out v)) return v;
            v = Decide(card);
            Cache[key] = v;
            return v;
        }

        /// <summary>
        /// Checks in order: rule cards decide by weapon. A changed stat or block field, or added
        /// objects, means the card scales, and a card with no Gun scales. On the Gun, a changed
        /// Scaling field means it scales; any other changed field or spawned objects means it does
        /// not; an untouched gun scales.
        /// </summary>
        private static bool Decide(CardInfo card)
        {
            // Intrinsic weapons do what the rules name says, independent of the card's numbers.
            foreach (JaldaVia.Core.Card c in JaldaVia.Core.Rules.Cards) {
                if (!string.Equals(c.Name, card.cardName, StringComparison.OrdinalIgnoreCase)) continue;
                // The first case-insensitive name match decides: a weapon carrying any GunOnly
                // flag returns false.
                return (c.Weapon & GunOnly) == 0;
            }

            GameObject go = card.gameObject;
            if (go == null) return true;

            CharacterStatModifiers stats = go.GetComponent<CharacterStatModifiers>();
            if (stats != null) {
                if (Differs(stats, StatDefaults) || stats.AddObjectToPlayer != null ||
                    HasItems(stats, "objectsAddedToPlayer")) {
                    return true;
                }
            }

            Block block = go.GetComponent<Block>();
            if (block != null) {
                if (Differs(block, BlockDefaults) || HasItems(block, "objectsToSpawn")) {
                    return true;
                }
            }

            Gun gun = go.GetComponent<Gun>();
            if (gun == null) return true;

            foreach (string f in Scaling) {
                if (Differs(gun, f, GunDefaults[f])) return true;
            }

            // Reached only when no Scaling field changed, so any remaining difference is a gun
            // effect that does not scale.
            foreach (KeyValuePair<string, object> f in GunDefaults) {
                if (Differs(gun, f.Key, f.Value)) return false;
            }
            // A spawned projectile is its own effect even on an otherwise-inert gun.
            if (HasItems(gun, "objectsToSpawn")) return false;
            return true;
        }

        /// <summary>
        /// True only when the field holds a non-empty ICollection; a missing field, a null value or
        /// a non-collection gives false.
        /// </summary>
        private static bool HasItems(object target, string name)
        {
            FieldInfo fi = target.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic |
                                                           BindingFlags.Instance);
            if (fi == null) return false;
            ICollection c = fi.GetValue(target) as ICollection;
            return c != null && c.Count > 0;
        }
    }
}
