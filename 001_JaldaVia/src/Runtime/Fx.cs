/*
 * Builds simple sprites in code the first time each is asked for, caches them in static fields,
 * and uses them for short-lived effects: lines, paths, lightning and impact bursts. Each generated
 * sprite is one world unit across, so a transform's scale is its size in world units; MakeSprite
 * creates the object, and PlaceLine or a position sets where it goes. FadeOut then runs each
 * effect for its lifetime. Magazine keeps at most one thrown magazine per player. It simulates the
 * magazine with gravity and raycasts, and on the owner's instance checks each frame whether it was
 * caught or the reload ended. The outcome is sent by RPC to Perks, and End tears the magazine down
 * and plays the catch effects.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace JaldaVia.Runtime
{
    // Drawn effects for the perks. These are plain shapes made on demand, so nothing
    // has to live in the mod bundle or be a prefab.
    internal static class Fx
    {
        /// <summary>
        /// Base sorting order for all effects; lines draw at Sorting + 1 and bursts at Sorting + 2,
        /// so bursts sit over lines and the magazine body over its glow.
        /// </summary>
        internal const int Sorting = 5;

        /// <summary>
        /// Each cache is filled the first time its property is read and reused after that; Unity's
        /// null check also treats a destroyed sprite as null, so it would be rebuilt.
        /// </summary>
        private static Sprite _pixel;
        private static Sprite _disc;
        private static Sprite _ring;
        private static Sprite _saw;
        private static Sprite _glow;
        private static Sprite _softLine;

        internal static Sprite Pixel
        {
            get
            {
                if (_pixel != null) return _pixel;
                // A 4x4 white texture at 4 pixels per unit makes a sprite exactly one unit square
                // with a centred pivot, so callers set localScale directly in world units and tint
                // it through SpriteRenderer.color.
                Texture2D t = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                Color[] px = new Color[16];
                for (int i = 0; i < px.Length; i++) px[i] = Color.white;
                t.SetPixels(px);
                t.Apply();
                UnityEngine.Object.DontDestroyOnLoad(t);
                _pixel = Sprite.Create(t, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 4f);
                return _pixel;
            }
        }

        internal static Sprite Disc
        {
            // Solid out to 0.75 of the radius, then alpha falls linearly to 0 at the edge; at d =
            // 0.875 alpha is 0.5.
            get { return _disc != null ? _disc : _disc = MakeRadial(64, false); }
        }

        internal static Sprite Ring
        {
            // A hollow band that peaks at 0.9 of the radius: at d = 0.8 the rising ramp gives 0.5
            // and the falling ramp clamps to 1, so alpha is 0.5; at or inside 0.7, and at or
            // beyond 1, it is clear.
            get { return _ring != null ? _ring : _ring = MakeRadial(96, true); }
        }

        internal static Sprite Glow
        {
            get
            {
                if (_glow != null) return _glow;
                const int S = 64;
                Texture2D t = new Texture2D(S, S, TextureFormat.RGBA32, false);
                // c is the pixel centre, 31.5 for 64 pixels, so dx and dy run from -1 to 1 across
                // the texture.
                float c = (S - 1) * 0.5f;
                for (int y = 0; y < S; y++)
                    for (int x = 0; x < S; x++) {
                        float dx = (x - c) / c, dy = (y - c) / c;
                        // Clamping d to 1 makes the corners outside the inscribed circle fully
                        // transparent; at d = 0.5 alpha is 0.25.
                        float d = Mathf.Clamp01(Mathf.Sqrt(dx * dx + dy * dy));
                        // Soft falloff, strongest right at the middle.
                        float a = (1f - d) * (1f - d);
                        t.SetPixel(x, y, new Color(1, 1, 1, a));
                    }
                t.Apply();
                UnityEngine.Object.DontDestroyOnLoad(t);
                // Setting pixels per unit equal to the width keeps the sprite one unit across.
                _glow = Sprite.Create(t, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), S);
                return _glow;
            }
        }

        // A line drawn on its side, with its edges faded rather than square.
        internal static Sprite SoftLine
        {
            get
            {
                if (_softLine != null) return _softLine;
                const int W = 32, H = 32;
                Texture2D t = new Texture2D(W, H, TextureFormat.RGBA32, false);
                for (int y = 0; y < H; y++) {
                    // Alpha depends only on the row: across is 0 on the middle row and 1 on the
                    // top and bottom rows (y = 0 gives |-15.5 / 15.5| = 1). So the bright band
                    // runs along x, the axis PlaceLine stretches to the line's length.
                    float across = Mathf.Abs((y - (H - 1) * 0.5f) / ((H - 1) * 0.5f));
                    float a = (1f - across) * (1f - across);
                    for (int x = 0; x < W; x++) t.SetPixel(x, y, new Color(1, 1, 1, a));
                }
                t.Apply();
                UnityEngine.Object.DontDestroyOnLoad(t);
                _softLine = Sprite.Create(t, new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f), W);
                return _softLine;
            }
        }

        internal static Sprite Saw
        {
            get
            {
                if (_saw != null) return _saw;
                const int S = 64;
                Texture2D t = new Texture2D(S, S, TextureFormat.RGBA32, false);
                float c = (S - 1) * 0.5f;
                for (int y = 0; y < S; y++)
                    for (int x = 0; x < S; x++) {
                        float dx = (x - c) / c, dy = (y - c) / c;
                        float d = Mathf.Sqrt(dx * dx + dy * dy);
                        // The angle drives the teeth: |sin(6 * ang)| peaks twelve times per full
                        // turn, so the rim swings between 0.78 and 0.98 of the radius in twelve
                        // teeth.
                        float ang = Mathf.Atan2(dy, dx);
                        // Teeth around the rim, a hole in the middle.
                        float rim = 0.78f + 0.20f * Mathf.Abs(Mathf.Sin(ang * 6));
                        Color col = Color.clear;
                        // The hub inside 0.18 is opaque dark grey, and pixels beyond the rim keep
                        // Color.clear.
                        if (d < 0.18f) col = new Color(0.25f, 0.25f, 0.28f, 1f);
                        else if (d < rim) col = new Color(0.85f, 0.87f, 0.9f, 1f);
                        t.SetPixel(x, y, col);
                    }
                t.Apply();
                UnityEngine.Object.DontDestroyOnLoad(t);
                _saw = Sprite.Create(t, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), S);
                return _saw;
            }
        }

        /// <summary>
        /// Shared builder for Disc and Ring. s is both the texture size in pixels and the pixels
        /// per unit, so the result is one unit across at any resolution; hollow picks a band
        /// instead of a filled disc.
        /// </summary>
        private static Sprite MakeRadial(int s, bool hollow)
        {
            Texture2D t = new Texture2D(s, s, TextureFormat.RGBA32, false);
            float c = (s - 1) * 0.5f;
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++) {
                    float dx = (x - c) / c, dy = (y - c) / c;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    float a;
                    if (d > 1f) a = 0f;
                    else if (hollow) a = Mathf.InverseLerp(0.7f, 0.9f, d) * Mathf.InverseLerp(1f, 0.9f, d);
                    else a = Mathf.InverseLerp(1f, 0.75f, d);
                    t.SetPixel(x, y, new Color(1, 1, 1, a));
                }
            t.Apply();
            UnityEngine.Object.DontDestroyOnLoad(t);
            return Sprite.Create(t, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f), s);
        }

        /// <summary>
        /// Creates a new root GameObject at the origin with only a SpriteRenderer; the caller
        /// positions it and handles its lifetime, as FlashLine and Burst do by adding FadeOut.
        /// </summary>
        internal static SpriteRenderer MakeSprite(string name, Sprite sprite, Color color, int order)
        {
            GameObject go = new GameObject(name);
            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
            sr.color = color;
            sr.sortingOrder = order;
            return sr;
        }

        /// <summary>
        /// Stretches a one-unit sprite between two points: it is centred at the midpoint, rotated
        /// to the segment's angle, and scaled to the length on x and to width on y. For a = (0,0)
        /// and b = (3,4) it sits at (1.5, 2), turned about 53.13 degrees, 5 units long. The 0.01
        /// floor keeps the x scale above zero when a equals b.
        /// </summary>
        internal static void PlaceLine(SpriteRenderer sr, Vector2 a, Vector2 b, float width)
        {
            Vector2 d = b - a;
            float len = d.magnitude;
            Transform t = sr.transform;
            t.position = new Vector3((a.x + b.x) * 0.5f, (a.y + b.y) * 0.5f, 0f);
            t.rotation = Quaternion.Euler(0, 0, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
            t.localScale = new Vector3(Mathf.Max(0.01f, len), width, 1f);
        }

        internal static void FlashLine(Vector2 a, Vector2 b, float width, Color color, float life)
        {
            SpriteRenderer sr = MakeSprite("CGC_Line", Pixel, color, Sorting + 1);
            PlaceLine(sr, a, b, width);
            sr.gameObject.AddComponent<FadeOut>().Init(life);
        }

        internal static void FlashPath(System.Collections.Generic.IList<Vector2> points, float width, Color color, float life)
        {
            // Draws one segment for each consecutive pair, so n points give n - 1 lines, and fewer
            // than two points draw nothing.
            for (int i = 0; i + 1 < points.Count; i++) FlashLine(points[i], points[i + 1], width, color, life);
        }

        internal static void Lightning(Vector2 a, Vector2 b, float life)
        {
            GameObject go = new GameObject("CGC_Zap");
            // The lifetime is floored at 0.2 seconds.
            go.AddComponent<Zap>().Init(a, b, Mathf.Max(0.2f, life));
            Sfx.Play(Sfx.ZapSound, 0.55f);
            // Three sparks at each end, each aimed toward the opposite end; if a equals b the
            // direction normalizes to zero.
            for (int i = 0; i < 3; i++) {
                Spark.Emit(b, (a - b).normalized, new Color(0.7f, 0.95f, 1f, 1f));
                Spark.Emit(a, (b - a).normalized, new Color(0.7f, 0.95f, 1f, 1f));
            }
        }

        // A burst that expands and fades, for an impact.
        internal static void Burst(Vector2 at, float radius, Color color)
        {
            // The Ring sprite is one unit wide, so GrowTo is given the diameter, radius * 2; the
            // burst lasts 0.35 seconds.
            SpriteRenderer sr = MakeSprite("CGC_Burst", Ring, color, Sorting + 2);
            sr.transform.position = at;
            FadeOut f = sr.gameObject.AddComponent<FadeOut>();
            f.Init(0.35f);
            f.GrowTo = radius * 2f;
        }
    }

    // A magazine thrown out while reloading; catching it finishes the reload.
    internal sealed class Magazine : MonoBehaviour
    {
        /// <summary>
        /// Holds one live magazine per player ID. Throw replaces any existing entry, and End and
        /// ClearAll remove entries and destroy their objects.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, Magazine> ByOwner =
            new System.Collections.Generic.Dictionary<int, Magazine>();

        private Player _owner;
        private Vector2 _vel;
        /// <summary>
        /// _resting stops the physics step, and _born stamps the throw time for the catch delay and
        /// the spin.
        /// </summary>
        private bool _resting;
        private float _born;
        private SpriteRenderer _body, _glow;

        // Close enough to count as caught. Generous, because the player is moving too.
        internal const float CatchRange = 1.3f;

        /// <summary>
        /// Destroying the previous magazine first keeps the one-per-player rule, and a null owner
        /// does nothing. The new object gets a glow child and a body child, then is registered
        /// under the owner's ID.
        /// </summary>
        internal static void Throw(Player owner, Vector2 at, Vector2 vel)
        {
            if (owner == null) return;
            Magazine prev;
            if (ByOwner.TryGetValue(owner.playerID, out prev) && prev != null) {
                UnityEngine.Object.Destroy(prev.gameObject);
            }
            GameObject go = new GameObject("CGC_Magazine");
            go.transform.position = at;
            Magazine m = go.AddComponent<Magazine>();
            m._owner = owner;
            m._vel = vel;
            m._born = Time.time;

            // The magazine itself, wreathed in light so it cannot be missed flying through the arena.
            m._glow = Fx.MakeSprite("glow", Fx.Glow, new Color(1f, 0.85f, 0.3f, 0.55f), Fx.Sorting + 1);
            m._glow.transform.SetParent(go.transform, false);
            // The Glow and Pixel sprites are one unit wide, so the glow is 1.6 units across and
            // the body 0.32 by 0.6 units.
            m._glow.transform.localScale = Vector3.one * 1.6f;

            m._body = Fx.MakeSprite("mag", Fx.Pixel, new Color(1f, 0.92f, 0.55f, 1f), Fx.Sorting + 2);
            m._body.transform.SetParent(go.transform, false);
            m._body.transform.localScale = new Vector3(0.32f, 0.6f, 1f);

            ByOwner[owner.playerID] = m;
            Sfx.Play(Sfx.MagEject, 0.55f);
        }

        /// <summary>
        /// Removes the entry before destroying the object, so a second End for the same player
        /// returns without effect. With caught set, it also plays the burst, sparks and catch sound
        /// at the magazine's position.
        /// </summary>
        internal static void End(int pid, bool caught)
        {
            Magazine m;
            if (!ByOwner.TryGetValue(pid, out m) || m == null) return;
            ByOwner.Remove(pid);
            // A catch is a moment, a pop against whatever missed it falling to the ground.
            if (caught) {
                Fx.Burst(m.transform.position, 1f, new Color(1f, 0.9f, 0.4f, 1f));
                Perks.Sparks(m.transform.position, Vector2.up, new Color(1f, 0.9f, 0.5f, 1f),
                    180f, 3f, 8f, 8, 0.35f, 0.06f, 10f);
                Sfx.Play(Sfx.MagCatch, 0.65f);
            }
            UnityEngine.Object.Destroy(m.gameObject);
        }

        internal static void ClearAll()
        {
            // Unity's null check skips magazines that are already destroyed. The dictionary is
            // emptied after the loop, since changing it during enumeration would throw.
            foreach (Magazine m in ByOwner.Values) if (m != null) UnityEngine.Object.Destroy(m.gameObject);
            ByOwner.Clear();
        }

        private void Update()
        {
            if (!_resting) {
                // Gravity of 35 units per second squared, applied before the step.
                _vel += Vector2.down * 35f * Time.deltaTime;
                Vector2 from = transform.position;
                Vector2 step = _vel * Time.deltaTime;
                // The ray covers this frame's step plus 0.3 units, so the magazine stops short of
                // a surface instead of passing into it. Hits on players are ignored, so it flies
                // through them.
                RaycastHit2D hit = Physics2D.Raycast(from, step.normalized, step.magnitude + 0.3f, Util.GroundMask);
                if (hit && hit.collider != null && Util.PlayerFromCollider(hit.collider) == null) {
                    transform.position = hit.point + hit.normal * 0.3f;
                    // A soft landing stops it for scrambling to; otherwise it tumbles off and away.
                    if (hit.normal.y > 0.6f && _vel.magnitude < 6f) {
                        _resting = true;
                        _vel = Vector2.zero;
                    } else {
                        // A bounce reflects about the surface normal and keeps 35% of the speed:
                        // falling at (0,-10) onto a floor is too fast to rest and becomes (0,
                        // 3.5), and a later, slower landing settles.
                        _vel = Vector2.Reflect(_vel, hit.normal) * 0.35f;
                    }
                } else {
                    transform.position = from + step;
                }
            }

            // Glow pulses; the plate spins while in flight and stands on edge once landed.
            if (_glow != null) {
                // pulse swings between 0 and 1 at 10 radians per second, so alpha runs from 0.35
                // to 0.70; the spin is 720 degrees a second, two turns.
                float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 10f);
                _glow.color = new Color(1f, 0.85f, 0.3f, 0.35f + 0.35f * pulse);
            }
            if (_body != null) {
                _body.transform.localRotation = _resting
                    ? Quaternion.Euler(0, 0, 90f)
                    : Quaternion.Euler(0, 0, (Time.time - _born) * 720f);
            }

            // Only the owner's own instance decides the outcome; the other copies just fly and
            // wait for RPCA_MagEnd.
            if (_owner == null || !Util.IsMine(_owner)) return;
            Gun g = Util.GunOf(_owner);
            if (g == null || !Util.Alive(_owner) || !g.isReloading) {
                // Tell everyone it is over: a clone player has no Update of its own, and would otherwise
                // leave the magazine frozen in flight while the real owner reloaded.
                UnboundLib.NetworkingManager.RPC(typeof(Perks), "RPCA_MagEnd", _owner.playerID, false);
                // Disabling stops Update, so the RPC is sent once while the object waits to be
                // destroyed.
                enabled = false;
                return;
            }
            // Catches are ignored for 0.35 seconds after the throw, so a magazine thrown within
            // CatchRange of its owner is not caught in its first frames.
            if (Time.time - _born < 0.35f) return;
            if (((Vector2)_owner.transform.position - (Vector2)transform.position).magnitude <= CatchRange) {
                // The reload is completed locally before the result is broadcast to everyone.
                FinishReload(g);
                UnboundLib.NetworkingManager.RPC(typeof(Perks), "RPCA_MagEnd", _owner.playerID, true);
                enabled = false;
            }
        }

        private static MethodInfo _reload;
        private static bool _resolved;

        private static void FinishReload(Gun gun)
        {
            JaldaVia.Presentation.Visuals.CompleteCardReload(gun);
        }
    }
}
