/*
 * Turns characters into 5 by 7 dot sprites for the mode's text. Glyph upper-cases a character,
 * looks up its row pattern, builds a point-filtered texture and sprite on first use, and keeps the
 * sprite in a static cache so later calls return it directly. Has answers the same lookup without
 * building anything; FloatingLabel.Clean uses it to replace characters without a pattern by
 * spaces. Lower-case input shares the upper-case glyph and cache entry.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JaldaVia.Modes
{
    // The mode's typeface: a five by seven dot matrix drawn with sprites.
    internal static class PixelFont
    {
        // Row-major strings, top row first. Each row is five characters, 0 dark, 1 lit.
        static readonly Dictionary<char, string> Rows = new Dictionary<char, string>
        {
            { 'A', "01110" + "10001" + "10001" + "11111" + "10001" + "10001" + "10001" },
            { 'B', "11110" + "10001" + "10001" + "11110" + "10001" + "10001" + "11110" },
            { 'C', "01110" + "10001" + "10000" + "10000" + "10000" + "10001" + "01110" },
            { 'D', "11110" + "10001" + "10001" + "10001" + "10001" + "10001" + "11110" },
            { 'E', "11111" + "10000" + "10000" + "11110" + "10000" + "10000" + "11111" },
            { 'F', "11111" + "10000" + "10000" + "11110" + "10000" + "10000" + "10000" },
            { 'G', "01110" + "10001" + "10000" + "10111" + "10001" + "10001" + "01111" },
            { 'H', "10001" + "10001" + "10001" + "11111" + "10001" + "10001" + "10001" },
            { 'I', "01110" + "00100" + "00100" + "00100" + "00100" + "00100" + "01110" },
            { 'J', "00111" + "00010" + "00010" + "00010" + "00010" + "10010" + "01100" },
            { 'K', "10001" + "10010" + "10100" + "11000" + "10100" + "10010" + "10001" },
            { 'L', "10000" + "10000" + "10000" + "10000" + "10000" + "10000" + "11111" },
            { 'M', "10001" + "11011" + "10101" + "10101" + "10001" + "10001" + "10001" },
            { 'N', "10001" + "10001" + "11001" + "10101" + "10011" + "10001" + "10001" },
            { 'O', "01110" + "10001" + "10001" + "10001" + "10001" + "10001" + "01110" },
            { 'P', "11110" + "10001" + "10001" + "11110" + "10000" + "10000" + "10000" },
            { 'Q', "01110" + "10001" + "10001" + "10001" + "10101" + "10010" + "01101" },
            { 'R', "11110" + "10001" + "10001" + "11110" + "10100" + "10010" + "10001" },
            { 'S', "01111" + "10000" + "10000" + "01110" + "00001" + "00001" + "11110" },
            { 'T', "11111" + "00100" + "00100" + "00100" + "00100" + "00100" + "00100" },
            { 'U', "10001" + "10001" + "10001" + "10001" + "10001" + "10001" + "01110" },
            { 'V', "10001" + "10001" + "10001" + "10001" + "10001" + "01010" + "00100" },
            { 'W', "10001" + "10001" + "10001" + "10101" + "10101" + "10101" + "01010" },
            { 'X', "10001" + "10001" + "01010" + "00100" + "01010" + "10001" + "10001" },
            { 'Y', "10001" + "10001" + "01010" + "00100" + "00100" + "00100" + "00100" },
            { 'Z', "11111" + "00001" + "00010" + "00100" + "01000" + "10000" + "11111" },
            { '0', "01110" + "10001" + "10011" + "10101" + "11001" + "10001" + "01110" },
            { '1', "00100" + "01100" + "00100" + "00100" + "00100" + "00100" + "01110" },
            { '2', "01110" + "10001" + "00001" + "00010" + "00100" + "01000" + "11111" },
            { '3', "11111" + "00010" + "00100" + "00010" + "00001" + "10001" + "01110" },
            { '4', "00010" + "00110" + "01010" + "10010" + "11111" + "00010" + "00010" },
            { '5', "11111" + "10000" + "11110" + "00001" + "00001" + "10001" + "01110" },
            { '6', "00110" + "01000" + "10000" + "11110" + "10001" + "10001" + "01110" },
            { '7', "11111" + "00001" + "00010" + "00100" + "01000" + "01000" + "01000" },
            { '8', "01110" + "10001" + "10001" + "01110" + "10001" + "10001" + "01110" },
            { '9', "01110" + "10001" + "10001" + "01111" + "00001" + "00010" + "01100" },
            { '/', "00001" + "00010" + "00010" + "00100" + "01000" + "01000" + "10000" },
            { '!', "00100" + "00100" + "00100" + "00100" + "00100" + "00000" + "00100" },
            { '-', "00000" + "00000" + "00000" + "11111" + "00000" + "00000" + "00000" },
            { '.', "00000" + "00000" + "00000" + "00000" + "00000" + "00110" + "00110" },
            { ':', "00000" + "00110" + "00110" + "00000" + "00110" + "00110" + "00000" },
            { '\'', "00100" + "00100" + "01000" + "00000" + "00000" + "00000" + "00000" },
            { '+', "00000" + "00100" + "00100" + "11111" + "00100" + "00100" + "00000" },
        };

        /// <summary>
        /// Keyed by the upper-cased character and never cleared, so each known character normally
        /// builds one texture for the life of the process.
        /// </summary>
        static readonly Dictionary<char, Sprite> Cache = new Dictionary<char, Sprite>();

        /// <summary>
        /// Returns null for any character without a pattern, space included, so callers must treat
        /// null as a blank cell.
        /// </summary>
        internal static Sprite Glyph(char c)
        {
            // Upper-casing before both lookup and caching makes 'a' and 'A' resolve to one entry
            // and one texture.
            c = char.ToUpperInvariant(c);
            Sprite cached;
            // The != null test uses Unity's object equality, so a cached sprite that has been
            // destroyed counts as missing and is rebuilt below.
            if (Cache.TryGetValue(c, out cached) && cached != null) return cached;
            string rows;
            // Anything the typeface does not know draws as nothing.
            if (!Rows.TryGetValue(c, out rows)) return null;

            // The size matches the patterns: five characters per row, seven rows; the false turns
            // off mipmaps.
            var tex = new Texture2D(5, 7, TextureFormat.RGBA32, false);
            // Point filtering keeps each dot a hard-edged square when the sprite is scaled up
            // instead of blurring it into its neighbours.
            tex.filterMode = FilterMode.Point;
            // Patterns run top row first but texture rows count up from the bottom, hence 6 - row:
            // pattern index row * 5 + col, so index 0 lands at pixel (0, 6) and index 34 at pixel
            // (4, 0). Unlit dots are fully transparent.
            for (int row = 0; row < 7; row++)
                for (int col = 0; col < 5; col++)
                    tex.SetPixel(col, 6 - row, rows[row * 5 + col] == '1' ? Color.white : Color.clear);
            // SetPixel only changes the CPU copy; Apply uploads it, and without it the sprite
            // would not show the pattern.
            tex.Apply();
            // Marked to survive scene loads, since the static cache that points at it outlives any
            // one scene.
            UnityEngine.Object.DontDestroyOnLoad(tex);

            // The (0, 1) pivot is the top-left corner, so the sprite's position marks where a
            // glyph starts and it hangs down from there; one pixel per unit makes a glyph 5 by 7
            // world units before any scaling.
            var s = Sprite.Create(tex, new Rect(0, 0, 5, 7), new Vector2(0f, 1f), 1f);
            // Indexer assignment, not Add, so a rebuilt glyph replaces a destroyed entry instead
            // of throwing on the existing key.
            Cache[c] = s;
            return s;
        }

        /// <summary>
        /// Upper-cases the same way as Glyph, so it is true exactly for the characters Glyph can
        /// draw.
        /// </summary>
        internal static bool Has(char c) { return Rows.ContainsKey(char.ToUpperInvariant(c)); }
    }
}
