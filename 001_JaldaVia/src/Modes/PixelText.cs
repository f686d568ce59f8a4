/*
 * Draws a short upper-case string as sprites, one glyph per character, with a dark shadow copy of
 * each glyph behind it. Set is the only entry point: it rebuilds the glyph sprites only when the
 * text changes, then lays the characters out centred on a point. Rebuild grows the two parallel
 * renderer lists as needed but never shrinks them. Hide switches every renderer off but keeps the
 * text, so a later Set with the same string needs no rebuild.
 */
using System.Collections.Generic;
using JaldaVia.Runtime;
using UnityEngine;

namespace JaldaVia.Modes
{
    /// <summary>
    ///     A tiny sprite text object: one glyph sprite per character, each with a dark copy
    ///     offset down/right as a drop shadow.
    /// </summary>
    internal sealed class PixelText
    {
        private readonly Transform _root;
        private readonly int _order;
        /// <summary>
        /// Foreground and shadow renderers are kept in step: index i of each list belongs to the
        /// same character.
        /// </summary>
        private readonly List<SpriteRenderer> _fg = new List<SpriteRenderer>();
        private readonly List<SpriteRenderer> _bg = new List<SpriteRenderer>();
        /// <summary>
        /// Holds the last upper-cased text, so unchanged text skips Rebuild.
        /// </summary>
        private string _text = string.Empty;

        internal PixelText(Transform parent, int order)
        {
            _root = new GameObject("CGC_Text").transform;
            _root.SetParent(parent, false);
            _order = order;
        }

        internal float Width(float px)
        {
            // Each character takes 6 units, and the gap after the last one is dropped. For
            // example, "AB" at px 2 gives (12 - 1) * 2 = 22.
            return _text.Length == 0 ? 0f : (_text.Length * 6 - 1) * px;
        }

        internal void Set(string text, Color color, Vector2 centerTop, float px, float alpha)
        {
            // Upper-casing happens before the comparison, so "ab" and "AB" count as the same text.
            text = (text ?? string.Empty).ToUpperInvariant();
            if (text != _text) Rebuild(text);
            var left = centerTop.x - Width(px) * 0.5f;
            var shadow = px * 0.6f;
            for (var i = 0; i < _fg.Count; i++)
            {
                var fg = _fg[i];
                var bg = _bg[i];
                // A null sprite marks a spare renderer past the text length, or a character with
                // no glyph. Both are hidden.
                if (fg.sprite == null)
                {
                    fg.enabled = false;
                    bg.enabled = false;
                    continue;
                }

                // Alpha at or below 0.01 hides the glyph and its shadow instead of drawing them
                // fully transparent.
                fg.enabled = alpha > 0.01f;
                bg.enabled = fg.enabled;
                var pos = new Vector3(left + i * 6 * px, centerTop.y, 0f);
                fg.transform.position = pos;
                // The shadow sits 0.6 px right and 0.6 px down from its glyph.
                bg.transform.position = pos + new Vector3(shadow, -shadow, 0f);
                fg.transform.localScale = new Vector3(px, px, 1f);
                bg.transform.localScale = new Vector3(px, px, 1f);
                fg.color = new Color(color.r, color.g, color.b, color.a * alpha);
                bg.color = new Color(0f, 0f, 0f, 0.55f * alpha);
            }
        }

        internal void Hide()
        {
            foreach (var r in _fg) r.enabled = false;
            foreach (var r in _bg) r.enabled = false;
        }

        private void Rebuild(string text)
        {
            _text = text;
            // Shadows are created first, and each glyph gets an order one above its shadow's.
            while (_fg.Count < text.Length)
            {
                var bg = Fx.MakeSprite("CGC_Glyph", null, Color.black, _order);
                bg.transform.SetParent(_root, false);
                var fg = Fx.MakeSprite("CGC_Glyph", null, Color.white, _order + 1);
                fg.transform.SetParent(_root, false);
                _bg.Add(bg);
                _fg.Add(fg);
            }

            for (var i = 0; i < _fg.Count; i++)
            {
                // Renderers past the new text length get a null sprite, which Set then disables.
                var sprite = i < text.Length ? PixelFont.Glyph(text[i]) : null;
                _fg[i].sprite = sprite;
                _bg[i].sprite = sprite;
            }
        }
    }
}
