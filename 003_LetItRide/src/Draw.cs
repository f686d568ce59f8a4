/*
 * Builds and caches two white sprites at runtime, a 4x4 square and a 64x64 disc with a soft edge,
 * and uses them for keyed dots and lines, short-lived confetti and synthesized sound clips. Dot
 * and Line look up a renderer by key in a shared dictionary, creating it on first use and
 * re-enabling it on every later call, so callers can redraw by key each frame and hide groups of
 * keys with Off. Confetti pieces are separate objects kept in a list that Tick moves, fades and
 * destroys, so Tick must run every frame for them to animate and expire. Tone and Join generate
 * mono samples at 44100 Hz, and Play turns them into four cached clips played through one shared
 * audio source.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LetItRide
{
    // Everything the machine draws is a plain Unity sprite made from white
    // pixels at runtime. Beams use the same pixel as a stretched sprite.
    internal static class Draw
    {
        /// <summary>
        /// Null until Pixel is first read, then shared by every line and every confetti piece.
        /// </summary>
        private static Sprite _pixel;
        private static Sprite _disc;
        /// <summary>
        /// Renderers by caller key. Entries are never removed, so reusing a key later returns the
        /// same renderer, and Get replaces an entry whose object has been destroyed.
        /// </summary>
        private static readonly Dictionary<string, SpriteRenderer> Named = new Dictionary<string, SpriteRenderer>();

        internal static Sprite Pixel
        {
            get
            {
                if (_pixel == null)
                {
                    // A 4x4 texture at 4 pixels per unit makes a sprite exactly one world unit
                    // square, so localScale gives its size directly in units.
                    Texture2D tex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                    for (int i = 0; i < 4; i++)
                    {
                        for (int j = 0; j < 4; j++)
                        {
                            tex.SetPixel(j, i, Color.white);
                        }
                    }
                    tex.Apply();
                    UnityEngine.Object.DontDestroyOnLoad(tex);
                    _pixel = Sprite.Create(tex, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 4f);
                }
                return _pixel;
            }
        }

        // A round dot with a soft one-pixel edge, which a plain pixel cannot make.
        internal static float DiscAlpha(int x, int y, int size)
        {
            // Alpha is the distance from the pixel's centre inward to the circle's edge, clamped
            // to 0..1. With size 64, pixel (0,0) lies 44.5 from the middle, so it gets 0, and
            // pixel (63,32) lies about 31.5 out, so it gets about 0.5.
            float centre = size * 0.5f;
            float dx = x + 0.5f - centre;
            float dy = y + 0.5f - centre;
            float distance = (float)Math.Sqrt(dx * dx + dy * dy);
            float edge = centre - distance;
            if (edge <= 0f)
            {
                return 0f;
            }
            return edge >= 1f ? 1f : edge;
        }

        // 64 px, drawn at 64 pixels per unit.
        internal static Sprite Disc
        {
            get
            {
                if (_disc == null)
                {
                    // At 64 pixels per unit the disc is one unit across at scale 1, so Dot's scale
                    // is its diameter in world units.
                    const int size = 64;
                    Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
                    for (int y = 0; y < size; y++)
                    {
                        for (int x = 0; x < size; x++)
                        {
                            tex.SetPixel(x, y, new Color(1f, 1f, 1f, DiscAlpha(x, y, size)));
                        }
                    }
                    tex.Apply();
                    UnityEngine.Object.DontDestroyOnLoad(tex);
                    _disc = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), size);
                }
                return _disc;
            }
        }

        internal static SpriteRenderer MakeSprite(string name, Sprite sprite, Color color, int order)
        {
            GameObject go = new GameObject(name);
            SpriteRenderer renderer = go.AddComponent<SpriteRenderer>();
            renderer.sprite = sprite;
            renderer.color = color;
            renderer.sortingOrder = order;
            return renderer;
        }

        /// <summary>
        /// Reuses the renderer stored under key and builds one only when the key is new or its
        /// object was destroyed. Sprite and order take effect only at creation, while colour and
        /// enabled are reset on every call, which undoes an earlier Off.
        /// </summary>
        private static SpriteRenderer Get(string key, Sprite sprite, Color colour, int order)
        {
            SpriteRenderer renderer;
            if (!Named.TryGetValue(key, out renderer) || renderer == null)
            {
                // The LIR_ prefix only names the game object; the dictionary and Off use the bare
                // key.
                renderer = MakeSprite("LIR_" + key, sprite, colour, order);
                Named[key] = renderer;
            }
            renderer.enabled = true;
            renderer.color = colour;
            return renderer;
        }

        internal static void Dot(string key, Vector2 at, float scale, Color colour, int order)
        {
            Transform transform = Get(key, Disc, colour, order).transform;
            transform.position = new Vector3(at.x, at.y, 0f);
            transform.localScale = new Vector3(scale, scale, 1f);
        }

        internal static void Line(string key, Vector2 a, Vector2 b, float width, Color colour, int order)
        {
            Transform transform = Get(key, Pixel, colour, order).transform;
            Vector2 delta = b - a;
            // The one-unit pixel is placed at the midpoint, turned to the a-to-b angle and
            // stretched along its local x by the length. For a (0,0) and b (3,4) that gives
            // position (1.5,2), about 53.13 degrees and an x scale of 5.
            transform.position = new Vector3((a.x + b.x) * 0.5f, (a.y + b.y) * 0.5f, 0f);
            transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg);
            // The 0.01 floor keeps a line whose ends coincide from collapsing to zero scale.
            transform.localScale = new Vector3(Mathf.Max(0.01f, delta.magnitude), width, 1f);
        }

        /// <summary>
        /// Hides every keyed renderer whose key starts with prefix, compared ordinally, without
        /// destroying it. An empty prefix hides all of them, and a later Dot or Line with the same
        /// key shows it again.
        /// </summary>
        internal static void Off(string prefix)
        {
            foreach (KeyValuePair<string, SpriteRenderer> pair in Named)
            {
                if (pair.Value != null && pair.Key.StartsWith(prefix, StringComparison.Ordinal))
                {
                    pair.Value.enabled = false;
                }
            }
        }

        // ----- confetti -----

        private sealed class Piece
        {
            internal SpriteRenderer Sprite;
            internal Vector2 Pos;
            internal Vector2 Vel;
            internal float Life;
            internal float Spin;
            internal float Angle;
        }

        /// <summary>
        /// Live confetti. Confetti caps it at 200 and only Tick removes entries.
        /// </summary>
        private static readonly List<Piece> Pieces = new List<Piece>();

        internal static void Confetti(Vector2 at, int count, System.Random rng)
        {
            Color[] palette = new Color[]
            {
                new Color(1f, 0.3f, 0.4f, 1f),
                new Color(0.3f, 0.8f, 1f, 1f),
                new Color(1f, 0.9f, 0.2f, 1f),
                new Color(0.5f, 1f, 0.4f, 1f),
                new Color(0.9f, 0.4f, 1f, 1f),
            };
            // Stops once 200 pieces are live, so count is an upper bound and a burst may add fewer
            // pieces or none.
            for (int i = 0; i < count && Pieces.Count < 200; i++)
            {
                Piece piece = new Piece();
                double angle = rng.NextDouble() * Math.PI * 2.0;
                float speed = 5f + (float)rng.NextDouble() * 11f;
                piece.Pos = at;
                // Direction is uniform over a full circle at 5 to 16 units per second, with 6
                // added upward so the burst tends to rise before it falls.
                piece.Vel = new Vector2((float)Math.Cos(angle) * speed, (float)Math.Sin(angle) * speed + 6f);
                piece.Life = 1.1f + (float)rng.NextDouble() * 0.6f;
                piece.Spin = -400f + (float)rng.NextDouble() * 800f;
                // Colours cycle through the five palette entries by index. Each piece gets its own
                // game object, unlike the keyed sprites.
                piece.Sprite = MakeSprite("LIR_Confetti", Pixel, palette[i % palette.Length], 14);
                // On the one-unit pixel this gives a 0.22 by 0.11 unit rectangle.
                piece.Sprite.transform.localScale = new Vector3(0.22f, 0.11f, 1f);
                Pieces.Add(piece);
            }
        }

        internal static void Tick(float dt)
        {
            // Walks backwards so that RemoveAt does not skip the following piece.
            for (int i = Pieces.Count - 1; i >= 0; i--)
            {
                Piece piece = Pieces[i];
                piece.Life -= dt;
                // A piece whose sprite was destroyed elsewhere is also dropped from the list.
                if (piece.Life <= 0f || piece.Sprite == null)
                {
                    if (piece.Sprite != null)
                    {
                        UnityEngine.Object.Destroy(piece.Sprite.gameObject);
                    }
                    Pieces.RemoveAt(i);
                    continue;
                }
                // Horizontal speed loses 1.5 times dt of itself each step, and gravity takes 16
                // units per second squared from vertical speed. Plugin caps dt at 0.05, which
                // keeps the damping factor positive.
                piece.Vel = new Vector2(piece.Vel.x * (1f - 1.5f * dt), piece.Vel.y - 16f * dt);
                piece.Pos += piece.Vel * dt;
                piece.Angle += piece.Spin * dt;
                piece.Sprite.transform.position = new Vector3(piece.Pos.x, piece.Pos.y, 0f);
                piece.Sprite.transform.rotation = Quaternion.Euler(0f, 0f, piece.Angle);
                Color c = piece.Sprite.color;
                // Stays fully opaque until the last 0.4 seconds of life, then fades linearly; with
                // 0.2 seconds left, alpha is 0.5.
                piece.Sprite.color = new Color(c.r, c.g, c.b, Mathf.Clamp01(piece.Life / 0.4f));
            }
        }

        // ----- the sounds -----

        private const int Rate = 44100;
        /// <summary>
        /// Sound ids for Play; any other value plays the lose clip.
        /// </summary>
        internal const int Reel = 0, Pull = 1, Win = 2, Lose = 3;
        private static AudioSource _source;
        private static AudioClip _tick, _win, _lose, _pull;

        /// <summary>
        /// Produces seconds times 44100 samples, truncated, with a pitch that sweeps linearly from
        /// 'from' to 'to' Hz. Phase is added up per sample, not computed from time, so the sweep
        /// stays continuous. Square mode clips the sine to plus or minus 0.6, and each sample is
        /// scaled by level, a 4 ms linear fade-in and a 30 ms fade-out that keep the ends from
        /// clicking.
        /// </summary>
        internal static float[] Tone(float seconds, float from, float to, bool square, float level)
        {
            int n = (int)(Rate * seconds);
            float[] samples = new float[n];
            double phase = 0.0;
            for (int i = 0; i < n; i++)
            {
                float fraction = i / (float)n;
                double hz = from + (to - from) * fraction;
                phase += 2.0 * Math.PI * hz / Rate;
                float wave = (float)Math.Sin(phase);
                if (square)
                {
                    wave = wave > 0f ? 0.6f : -0.6f;
                }
                float attack = Math.Min(1f, i / (Rate * 0.004f));
                float release = Math.Min(1f, (n - i) / (Rate * 0.03f));
                samples[i] = wave * level * attack * release;
            }
            return samples;
        }

        /// <summary>
        /// Concatenates the arrays in argument order into one new array sized to their total
        /// length.
        /// </summary>
        internal static float[] Join(params float[][] parts)
        {
            int n = 0;
            for (int i = 0; i < parts.Length; i++) n += parts[i].Length;
            float[] joined = new float[n];
            int at = 0;
            for (int i = 0; i < parts.Length; i++)
            {
                Array.Copy(parts[i], 0, joined, at, parts[i].Length);
                at += parts[i].Length;
            }
            return joined;
        }

        internal static float[] WinJingle()
        {
            // Three 0.09 s sine notes followed by a longer and slightly louder final note, each
            // with its own fades.
            return Join(Tone(0.09f, 523f, 523f, false, 0.5f), Tone(0.09f, 659f, 659f, false, 0.5f),
                        Tone(0.09f, 784f, 784f, false, 0.5f), Tone(0.28f, 1047f, 1047f, false, 0.55f));
        }

        internal static float[] LoseBuzz()
        {
            // Two falling square-wave sweeps, 220 to 196 Hz and then 165 to 110 Hz.
            return Join(Tone(0.16f, 220f, 196f, true, 0.4f), Tone(0.3f, 165f, 110f, true, 0.4f));
        }

        private static AudioClip Clip(string name, float[] data)
        {
            // One channel, not streamed, at the same 44100 rate the samples were generated at.
            AudioClip clip = AudioClip.Create(name, data.Length, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>
        /// Creates the shared non-spatial source on first use and keeps it across scene loads;
        /// later calls return the same source.
        /// </summary>
        private static AudioSource Source()
        {
            if (_source != null)
            {
                return _source;
            }
            GameObject go = new GameObject("LIR_Audio");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _source = go.AddComponent<AudioSource>();
            _source.playOnAwake = false;
            _source.spatialBlend = 0f;
            _source.volume = 0.5f;
            // Play through the game's own SFX mixer group when it can be found.
            try
            {
                // Any exception in this lookup is swallowed, and the source keeps its default
                // output.
                var manager = SoundImplementation.SoundVolumeManager.Instance;
                if (manager != null && manager.audioMixer != null)
                {
                    var groups = manager.audioMixer.FindMatchingGroups("SFX");
                    if (groups != null && groups.Length > 0)
                    {
                        _source.outputAudioMixerGroup = groups[0];
                    }
                }
            }
            catch
            {
            }
            return _source;
        }

        /// <summary>
        /// The first call builds all four clips together, guarded by _tick alone, and every call
        /// plays the chosen clip as a one-shot so overlapping sounds do not cut each other off. A
        /// failure is logged as a warning instead of being thrown.
        /// </summary>
        internal static void Play(int which, float volume)
        {
            try
            {
                if (_tick == null)
                {
                    _tick = Clip("LIR_Tick", Tone(0.03f, 1500f, 1200f, true, 0.3f));
                    _pull = Clip("LIR_Pull", Tone(0.18f, 300f, 140f, false, 0.5f));
                    _win = Clip("LIR_Win", WinJingle());
                    _lose = Clip("LIR_Lose", LoseBuzz());
                }
                AudioClip clip = which == Win ? _win : which == Pull ? _pull : which == Reel ? _tick : _lose;
                Source().PlayOneShot(clip, volume);
            }
            catch (Exception e)
            {
                Plugin.Warn("Sound: " + e.Message);
            }
        }
    }
}
