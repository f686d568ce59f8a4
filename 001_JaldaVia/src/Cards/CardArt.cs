using System.Collections.Generic;
using UnityEngine;

namespace JaldaVia.Cards
{
    /// <summary>
    /// The cards' art objects. No art ships with the mod, so each is a blank placeholder that
    /// fills its frame, made once per key and kept across scene loads.
    /// </summary>
    internal static class CardArt
    {
        private static readonly Dictionary<string, GameObject> Made = new Dictionary<string, GameObject>();

        internal static GameObject Create(string key)
        {
            if (Made.TryGetValue(key, out GameObject art) && art != null) return art;
            art = new GameObject("CGC_Art_" + key, typeof(RectTransform));
            UnityEngine.Object.DontDestroyOnLoad(art);
            RectTransform rt = art.GetComponent<RectTransform>();
            // Anchors 0..1 with zero offsets stretch it over its parent.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            Made[key] = art;
            return art;
        }
    }
}
