/*
 * Adds a "Very Rare" card rarity through RarityLib, looked up by reflection so the mod runs
 * without it. Register adds the rarity with its weight and colours. Value finds the rarity
 * RarityLib assigned to that name and caches it. If RarityLib is missing or returns Common, Value
 * stays Rare.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace JaldaVia
{
    internal static class VeryRare
    {
        internal const string Name = "Very Rare";
        /// <summary>
        /// This relative weight is passed to RarityLib's AddRarity along with the name.
        /// </summary>
        internal const float Weight = 0.04f;

        /// <summary>
        /// Value returns this while RarityLib is absent or before a successful lookup.
        /// </summary>
        private static CardInfo.Rarity _value = CardInfo.Rarity.Rare; // fallback until RarityLib registers
        private static bool _resolved;

        internal static CardInfo.Rarity Value
        {
            get
            {
                if (_resolved) return _value;
                try
                {
                    Type t = AccessTools.TypeByName("RarityLib.Utils.RarityUtils");
                    MethodInfo m = t == null ? null : AccessTools.Method(t, "GetRarity", new Type[] { typeof(string) });
                    if (m != null)
                    {
                        var r = (CardInfo.Rarity)m.Invoke(null, new object[] { Name });
                        // A Common result is treated as "not registered", so the Rare fallback is
                        // kept.
                        if (r != CardInfo.Rarity.Common) _value = r;
                    }
                    // Set even when the method was not found, so a missing RarityLib is checked
                    // only once. Only an exception leaves this false, and the next read tries the
                    // lookup again.
                    _resolved = true;
                }
                catch { }
                return _value;
            }
        }

        internal static void Register()
        {
            try
            {
                Type t = AccessTools.TypeByName("RarityLib.Utils.RarityUtils");
                MethodInfo m = t == null ? null : AccessTools.Method(t, "AddRarity",
                    new Type[] { typeof(string), typeof(float), typeof(Color), typeof(Color) });
                if (m == null)
                {
                    Plugin.Warn("RarityLib not found; Very Rare cards fall back to Rare.");
                    return;
                }
                // The two colours are passed after the weight, in the order AddRarity's signature
                // lists them.
                m.Invoke(null, new object[] { Name, Weight, new Color(1f, 0.45f, 0.05f), new Color(0.55f, 0.25f, 0.05f) });
            }
            catch (Exception e) { Plugin.Warn("Could not register Very Rare: " + e.Message); }
        }
    }
}
