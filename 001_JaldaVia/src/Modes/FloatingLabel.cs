using UnityEngine;
using JaldaVia.Runtime;

namespace JaldaVia.Modes
{
    // Floating readouts in the pixel typeface the mode uses on its menu and HUD. They drift
    // up from a body and fade out.
    internal sealed class FloatingLabel : MonoBehaviour
    {
        const float Life = 2.2f;

        PixelText _text;
        Transform _follow;
        Color _color;
        float _born;
        string _label;
        int _row;

        internal static void Show(Player p, string text, Color color)
        {
            Show(p, text, color, 0);
        }

        const float Step = 0.8f;

        // Labels on the same body follow the same point; stacking by row keeps them readable.
        internal static void Show(Player p, string text, Color color, int row)
        {
            if (p == null) return;
            var go = new GameObject("CGC_FloatingLabel");
            var label = go.AddComponent<FloatingLabel>();
            label._follow = p.transform;
            label._color = color;
            label._born = Time.time;
            // Cleaned once here, not on every frame.
            label._label = Clean(text);
            label._row = row;
            label._text = new PixelText(go.transform, 310);
        }

        internal static string Clean(string s)
        {
            // The pixel face covers upper-case letters, digits and a few marks; anything else
            // becomes a space.
            var sb = new System.Text.StringBuilder();
            // Null becomes empty. Upper-casing matches the glyph table, which holds only capitals.
            string up = (s ?? string.Empty).ToUpperInvariant();
            for (int i = 0; i < up.Length; i++)
            {
                char c = up[i];
                // Space is kept even though the font has no glyph for it, so words stay apart.
                sb.Append(PixelFont.Has(c) || c == ' ' ? c : ' ');
            }
            return sb.ToString();
        }

        void LateUpdate()
        {
            float age = Time.time - _born;
            // A label dies after 2.2 s or as soon as its body is gone.
            if (age > Life || _follow == null) { Destroy(gameObject); return; }
            // Fades in over 0.15 s and out over the last 0.5 s. At age 1.0 the fade is 1, and at
            // 2.0 it is 0.4.
            float fade = Mathf.Clamp01(age / 0.15f) * Mathf.Clamp01((Life - age) / 0.5f);
            // Height is 2 units plus 0.8 per row plus 0.6 per second of age. Row 1 at age 1 sits
            // 3.4 units up.
            _text.Set(_label, _color, (Vector2)_follow.position + Vector2.up * (2f + _row * Step + age * 0.6f), 0.09f, fade);
        }
    }
}
