// Stand-in for RarityLib's rarity registry, so the plug-ins run without it.
using System.Collections.Generic;
using UnityEngine;

namespace RarityLib.Utils
{
    public class Rarity
    {
        public string name;
        public float relativeRarity;
        public Color color, colorOff;
        public CardInfo.Rarity value;
    }

    public static class RarityUtils
    {
        /// <summary>Every rarity by its enum value: the game's three, then the added ones (new enum values beyond the game's).</summary>
        public static readonly Dictionary<int, Rarity> Rarities = new Dictionary<int, Rarity>
        {
            [0] = new Rarity { name = "Common", relativeRarity = 1f, value = CardInfo.Rarity.Common },
            [1] = new Rarity { name = "Uncommon", relativeRarity = 0.4f, value = CardInfo.Rarity.Uncommon },
            [2] = new Rarity { name = "Rare", relativeRarity = 0.1f, value = CardInfo.Rarity.Rare },
        };

        /// <summary>Registers a rarity (or returns the one of that name) and gives its enum value.</summary>
        public static int AddRarity(string name, float relativeRarity, Color color, Color colorOff)
        {
            foreach (var r in Rarities.Values)
                if (r.name == name) return (int)r.value;
            int id = Rarities.Count;
            Rarities[id] = new Rarity { name = name, relativeRarity = relativeRarity, color = color, colorOff = colorOff, value = (CardInfo.Rarity)id };
            return id;
        }

        /// <summary>The enum value of a rarity by name; Common when none has that name.</summary>
        public static CardInfo.Rarity GetRarity(string name)
        {
            foreach (var r in Rarities.Values)
                if (r.name == name) return r.value;
            return CardInfo.Rarity.Common;
        }

        public static Rarity GetRarityData(CardInfo.Rarity rarity) => Rarities.TryGetValue((int)rarity, out var r) ? r : null;
    }
}
