/*
 * Spawns a self-destroying object that draws a text label above a player, rising and fading over
 * 2.2 seconds. Show creates the object and its PixelText, and Clean upper-cases the text and keeps
 * only characters that PixelFont.Has accepts. LateUpdate then repositions and redraws the label
 * each frame until it expires or the followed transform is gone.
 */
using System.Text;
using UnityEngine;

namespace LetItRide
{
    // The little word that rises over a player and fades, drawn in pixel text.
    internal sealed class FloatingLabel : MonoBehaviour
    {
        private const float Life = 2.2f;

        private PixelText _text;
        private Transform _follow;
        private Color _color;
        private float _born;
        private string _label;
        private int _row;

        internal static void Show(Player p, string text, Color color)
        {
            Show(p, text, color, 0);
        }

        /// <summary>
        /// Row stacks labels, each row sitting 0.8 units above the one below; a null player shows
        /// nothing.
        /// </summary>
        internal static void Show(Player p, string text, Color color, int row)
        {
            if (p == null)
            {
                return;
            }
            GameObject go = new GameObject("LIR_FloatingLabel");
            FloatingLabel label = go.AddComponent<FloatingLabel>();
            label._follow = p.transform;
            label._color = color;
            label._born = Time.time;
            label._label = Clean(text);
            label._row = row;
            label._text = new PixelText(go.transform, 310);
        }

        internal static string Clean(string s)
        {
            StringBuilder sb = new StringBuilder();
            string upper = (s ?? string.Empty).ToUpperInvariant();
            for (int i = 0; i < upper.Length; i++)
            {
                char c = upper[i];
                // Unsupported characters become spaces, so the label keeps its length.
                sb.Append(PixelFont.Has(c) || c == ' ' ? c : ' ');
            }
            return sb.ToString();
        }

        private void LateUpdate()
        {
            float age = Time.time - _born;
            if (age > Life || _follow == null)
            {
                Destroy(gameObject);
                return;
            }
            // Fades in over 0.15 s and out over the final 0.5 s; at age 1.0 alpha is 1, and at age
            // 2.0 it is 0.4.
            float alpha = Mathf.Clamp01(age / 0.15f) * Mathf.Clamp01((Life - age) / 0.5f);
            // Starts 2 units above the player plus the row offset and rises 0.6 units per second.
            Vector2 at = (Vector2)_follow.position + Vector2.up * (2.0f + _row * 0.8f + age * 0.6f);
            _text.Set(_label, _color, at, 0.09f, alpha);
        }
    }
}
