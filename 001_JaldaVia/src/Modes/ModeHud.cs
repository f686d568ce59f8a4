/*
 * A single HUD component that shows the stage readout and a separate banner, laid out around the
 * camera. The static ShowWave, ShowBoss, Hide, Flash and Banner calls only write fields on the one
 * instance, which Ensure creates on first use. LateUpdate reads those fields every frame and
 * positions the text and sprite parts itself. Other code reads the current state through the
 * static getters. The banner has its own timing and is drawn whatever the mode, so it can outlast
 * a Hide.
 */
namespace JaldaVia.Modes
{
    using System.Collections.Generic;
    using JaldaVia.Runtime;
    using UnityEngine;

    /// <summary>
    /// The stage readout. One component, laid out from the camera every frame,
    /// so it needs no canvas and no font asset: <see cref="PixelText"/> draws the words.
    ///
    /// <para>Order of the block, top to bottom: title, then the boss bar with its index mark
    /// (bosses only), then the objective count, then the row of enemy icons, then the overtime
    /// line. A banner sits below the middle of the screen when something just happened. A strip
    /// with nothing to say takes no room.</para>
    /// </summary>
    internal sealed class ModeHud : MonoBehaviour
    {
        /// <summary>
        /// Base sorting order for all parts: bar back at Order, trail at +1, fill, text and pips at
        /// +2, edge at +3 and banner at +4, so the banner draws over everything and the fill over
        /// its trail.
        /// </summary>
        internal const int Order = 300;
        /// <summary>
        /// The one live HUD: set by Ensure, and cleared in OnDestroy only when the destroyed
        /// component is this one.
        /// </summary>
        private static ModeHud _instance;

        /// <summary>
        /// None hides the whole stage block, but the banner still draws.
        /// </summary>
        private Kind _kind;
        private string _titleText = string.Empty;
        private Color _titleColor = Color.white;
        private string _cornerText = string.Empty;
        private string _subText = string.Empty;

        // bar (boss only)
        private Color _barColor = Color.white;
        /// <summary>
        /// Current boss fraction, clamped to 0..1; _trail lags behind it to show recent damage.
        /// </summary>
        private float _frac = 1f;
        private float _trail = 1f;

        // objective
        private int _remaining = -1;

        // banner
        private string _bannerText = string.Empty;
        private Color _bannerColor = Color.white;
        /// <summary>
        /// Set to 1 by Flash and decays at 2.5 per second, so it lasts 0.4 s; it tints the title
        /// and the bar fill toward white.
        /// </summary>
        private float _flash;
        /// <summary>
        /// Banner times use unscaled time, so the banner keeps its timing when Time.timeScale
        /// changes.
        /// </summary>
        private float _bannerUntil;
        private float _bannerStart;

        // icons
        private readonly List<SpriteRenderer> _pips = new List<SpriteRenderer>();
        private readonly List<Color> _pipColors = new List<Color>();
        /// <summary>
        /// Pips are indexed spent, then alive, then pending. With 5 colours and 2 pending, the
        /// total is 7; with 3 alive, pips 0–1 are spent, 2–4 alive and 5–6 waiting. The last alive
        /// entries of the caller's list are therefore treated as the living ones.
        /// </summary>
        private int _pipAlive;
        private int _pipTotal;
        private int _pipPending;

        private PixelText _title;
        private PixelText _sub;
        private PixelText _corner;
        private PixelText _banner;
        private PixelText _count;
        private SpriteRenderer _barBack;
        private SpriteRenderer _barTrail;
        private SpriteRenderer _barFill;
        private SpriteRenderer _barEdge;
        private bool _overtime;

        /// <summary>
        /// Read-only views for other code, giving neutral values when no HUD exists.
        /// </summary>
        internal static bool Visible => _instance != null && _instance._kind != Kind.None;
        internal static string TitleText => _instance == null ? string.Empty : _instance._titleText;
        internal static float BarFraction => _instance == null ? 0f : _instance._frac;
        internal static int PipsAlive => _instance == null ? 0 : _instance._pipAlive;
        internal static int PipsPending => _instance == null ? 0 : _instance._pipPending;
        internal static int Remaining => _instance == null ? -1 : _instance._remaining;
        internal static string CountText => _instance == null ? string.Empty : _instance.CountLabel();
        internal static bool Overtime => _instance != null && _instance._overtime;

        /// <summary>
        /// Build runs right after AddComponent, before the first LateUpdate, which dereferences
        /// every part it creates.
        /// </summary>
        internal static ModeHud Ensure()
        {
            if (_instance != null) return _instance;
            var go = new GameObject("CGC_ModeHud");
            _instance = go.AddComponent<ModeHud>();
            _instance.Build();
            return _instance;
        }

        private enum Kind { None, Wave, Boss }

        private void Build()
        {
            _title = new PixelText(transform, Order + 2);
            _sub = new PixelText(transform, Order + 2);
            _corner = new PixelText(transform, Order + 2);
            _banner = new PixelText(transform, Order + 4);
            _count = new PixelText(transform, Order + 2);
            _barBack = Part(Order);
            _barTrail = Part(Order + 1);
            _barFill = Part(Order + 2);
            _barEdge = Part(Order + 3);
        }

        /// <summary>
        /// Each part starts clear; Bar later sets its position, size (through localScale) and
        /// colour.
        /// </summary>
        private SpriteRenderer Part(int order)
        {
            var r = Fx.MakeSprite("CGC_HudBar", Fx.Pixel, Color.clear, order);
            r.transform.SetParent(transform, false);
            return r;
        }

        // ----- data in --------------------------------------------------------------------------

        internal static void ShowWave(int wave, List<Color> enemies, int alive, int pending, int remaining, bool overtime, int best)
        {
            var hud = Ensure();
            hud._kind = Kind.Wave;
            hud._titleText = "WAVE " + wave;
            hud._titleColor = Color.white;
            // A best of zero or less leaves the corner text empty, so nothing is drawn there.
            hud._cornerText = best <= 0 ? string.Empty : "BEST " + best;
            hud._pipColors.Clear();
            if (enemies != null) hud._pipColors.AddRange(enemies);
            hud._pipPending = Mathf.Max(0, pending);
            // Pending enemies are appended as white placeholders after the given colours, so they
            // are always the last pips.
            for (int i = 0; i < hud._pipPending; i++) hud._pipColors.Add(Color.white);
            hud._pipAlive = alive;
            hud._pipTotal = hud._pipColors.Count;
            // A negative remaining count clamps to 0, which reads as CLEAR.
            hud._remaining = Mathf.Max(0, remaining);
            hud._overtime = overtime;
            hud._subText = overtime ? "OVERTIME" : string.Empty;
        }

        internal static void ShowBoss(string name, Color color, float frac, int index, int count,
            List<Color> minions, int minionsAlive, bool overtime)
        {
            var hud = Ensure();
            // The trail is reset when a different boss name arrives or the mode was not Boss, so
            // it never sweeps down from a previous boss's health.
            if (hud._kind != Kind.Boss || hud._titleText != name) hud._trail = frac;
            hud._kind = Kind.Boss;
            hud._titleText = name;
            hud._titleColor = color;
            hud._barColor = color;
            hud._frac = Mathf.Clamp01(frac);
            // For example, the second of three bosses shows 2/3.
            hud._cornerText = index + "/" + count;
            hud._pipColors.Clear();
            if (minions != null) hud._pipColors.AddRange(minions);
            // Bosses have no pending pips, so every minion pip is either spent or alive.
            hud._pipPending = 0;
            hud._pipAlive = minionsAlive;
            hud._pipTotal = hud._pipColors.Count;
            hud._remaining = -1;
            hud._overtime = overtime;
            hud._subText = overtime ? "OVERTIME" : string.Empty;
        }

        internal static void Hide()
        {
            if (_instance != null)
            {
                // The stored title, pips and count are kept; LateUpdate hides the block on the
                // next frame, and any banner still runs out its time.
                _instance._kind = Kind.None;
                _instance._remaining = -1;
            }
        }

        private string CountLabel()
        {
            // For example, 0 gives CLEAR, 1 gives 1 ENEMY LEFT, and 4 gives 4 ENEMIES LEFT.
            if (_remaining < 0) return string.Empty;
            if (_remaining == 0) return "CLEAR";
            return _remaining == 1 ? "1 ENEMY LEFT" : _remaining + " ENEMIES LEFT";
        }

        internal static void Flash()
        {
            // Unlike the other calls, this does not create the HUD.
            if (_instance != null) _instance._flash = 1f;
        }

        /// <summary>Big text in the middle of the screen, fading in, holding, fading out.</summary>
        internal static void Banner(string text, Color color, float seconds)
        {
            var hud = Ensure();
            hud._bannerText = text;
            hud._bannerColor = color;
            // With seconds at zero or below, DrawBanner's check hides the banner at once.
            hud._bannerStart = Time.unscaledTime;
            hud._bannerUntil = Time.unscaledTime + seconds;
        }

        // ----- drawing --------------------------------------------------------------------------

        private void LateUpdate()
        {
            var cam = Enemies.Cam();
            if (cam == null) { HideAll(); return; }
            // The half height is at least 5 and the width uses an aspect of at least 1, so a tiny
            // or portrait camera still gets a usable layout.
            float hh = Mathf.Max(5f, cam.orthographicSize);
            float hw = hh * Mathf.Max(1f, cam.aspect);
            Vector2 c = cam.transform.position;
            // One layout unit is 1.1% of the half height; at orthographicSize 10, px is 0.11 and
            // the top sits 0.33 below the screen edge.
            float px = hh * 0.011f;
            float top = c.y + hh - px * 3f;
            // Falls back to scaled delta when the unscaled delta is zero.
            float dt = Time.unscaledDeltaTime > 0f ? Time.unscaledDeltaTime : Time.deltaTime;
            _flash = Mathf.Max(0f, _flash - dt * 2.5f);

            DrawBanner(c, hh, px);

            if (_kind == Kind.None)
            {
                HideHud();
                return;
            }

            // Title, then the boss bar with its index mark, then the objective count, then the
            // row of enemy icons, then the overtime line. Each strip takes its height out of the
            // block so the next one never sits on it, and a hidden strip takes no height at all.
            _title.Set(_titleText, Color.Lerp(_titleColor, Color.white, _flash), new Vector2(c.x, top), px * 1.6f, 1f);
            // Steps below the title by 7 units at its 1.6 scale plus a 2.5 unit gap; with px 0.11
            // that is about 1.51 lower.
            float y = top - 7f * px * 1.6f - px * 2.5f;

            if (_kind == Kind.Boss)
            {
                float barW = hw * 0.55f;
                float barH = px * 2.4f;
                // The trail drains at 0.35 per second while above the fill, so a hit from 0.8 to
                // 0.5 takes about 0.86 s to catch up. A heal snaps the trail straight up, so it
                // never sits below the fill.
                _trail = Mathf.MoveTowards(_trail, _frac, dt * (_trail > _frac ? 0.35f : 5f));
                if (_trail < _frac) _trail = _frac;
                // The dark back plate reaches 0.6 units past the bar on every side.
                Bar(_barBack, c.x - barW * 0.5f - px * 0.6f, y + px * 0.6f, barW + px * 1.2f, barH + px * 1.2f, new Color(0f, 0f, 0f, 0.7f));
                Bar(_barTrail, c.x - barW * 0.5f, y, barW * _trail, barH, new Color(1f, 1f, 1f, 0.75f));
                var fillC = Color.Lerp(_barColor, Color.white, _flash * 0.8f);
                Bar(_barFill, c.x - barW * 0.5f, y, barW * _frac, barH, new Color(fillC.r, fillC.g, fillC.b, 1f));
                // A thin shade along the bottom of the fill, as wide as the fill.
                Bar(_barEdge, c.x - barW * 0.5f, y - barH + px * 0.5f, barW * _frac, px * 0.5f, new Color(0f, 0f, 0f, 0.35f));
                _corner.Set(_cornerText, new Color(1f, 1f, 1f, 0.8f), new Vector2(c.x + barW * 0.5f + px * 10f, y + px * 0.5f), px, 1f);
                y -= barH + px * 3f;
            }
            else
            {
                HideBar();
                // In wave mode the corner sits at the top right instead, with zero alpha when it
                // is empty.
                _corner.Set(_cornerText, new Color(1f, 1f, 1f, 0.55f),
                    new Vector2(c.x + hw - px * 22f, c.y + hh - px * 3f), px, _cornerText.Length > 0 ? 1f : 0f);
            }

            var countText = CountLabel();
            if (countText.Length > 0)
            {
                // The count turns green at zero to mark the stage cleared.
                _count.Set(countText, _remaining == 0 ? new Color(0.55f, 1f, 0.55f, 1f) : new Color(1f, 1f, 1f, 0.9f),
                    new Vector2(c.x, y), px * 1.1f, 1f);
                y -= 7f * px * 1.1f + px * 2.5f;
            }
            else _count.Hide();

            // Runs even with no pips, so that leftover sprites from a larger earlier row are
            // disabled.
            DrawPips(c.x, y, px);
            if (_pipTotal > 0) y -= px * 5f;
            if (_subText.Length > 0)
            {
                // Alpha swings between 0.1 and 1.0, with a period of about 0.79 s.
                float blink = _overtime ? 0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 8f) : 1f;
                _sub.Set(_subText, new Color(1f, 0.3f, 0.25f, 1f), new Vector2(c.x, y), px * 1.1f, blink);
            }
            else _sub.Hide();
        }

        /// <summary>
        /// One square per enemy. Living ones are full colour and full size, ones still to come
        /// blink faintly in white, and spent ones shrink to a faint white square.
        /// </summary>
        private void DrawPips(float cx, float y, float px)
        {
            while (_pips.Count < _pipTotal) _pips.Add(Part(Order + 2));
            // With 7 pips and px 0.11, the row is 7×0.33 + 6×0.176, about 3.37 wide, centred on
            // cx.
            float cell = px * 3f;
            float gap = px * 1.6f;
            float width = _pipTotal * cell + Mathf.Max(0, _pipTotal - 1) * gap;
            int firstWaiting = _pipTotal - _pipPending;
            int firstAlive = firstWaiting - _pipAlive;
            for (int i = 0; i < _pips.Count; i++)
            {
                var r = _pips[i];
                if (i >= _pipTotal) { r.enabled = false; continue; }
                r.enabled = true;
                bool waiting = i >= firstWaiting;
                bool alive = !waiting && i >= firstAlive;
                var c = _pipColors[i];
                // Waiting pips pulse between 0.2 and 0.5 alpha; the phase offset by index makes
                // them ripple rather than blink together.
                float blink = 0.35f + 0.15f * Mathf.Sin(Time.unscaledTime * 4f + i);
                r.color = waiting ? new Color(1f, 1f, 1f, blink)
                    : alive ? new Color(c.r, c.g, c.b, 1f)
                    : new Color(1f, 1f, 1f, 0.18f);
                // Smaller squares are inset by half the size difference on both axes, so each
                // stays centred in its cell.
                float s = alive ? cell : waiting ? cell * 0.8f : cell * 0.6f;
                float left = cx - width * 0.5f + i * (cell + gap) + (cell - s) * 0.5f;
                Bar(r, left, y - (cell - s) * 0.5f, s, s, r.color);
            }
        }

        private void DrawBanner(Vector2 c, float hh, float px)
        {
            float now = Time.unscaledTime;
            if (now >= _bannerUntil || _bannerText.Length == 0) { _banner.Hide(); return; }
            // Fades in over 0.15 s and out over the last 0.4 s; a 2 s banner is fully opaque from
            // 0.15 to 1.6 s. Banners shorter than 0.55 s never reach full alpha.
            float a = Mathf.Clamp01((now - _bannerStart) / 0.15f) * Mathf.Clamp01((_bannerUntil - now) / 0.4f);
            // Sits 28% of the half height below the screen centre.
            _banner.Set(_bannerText, _bannerColor, new Vector2(c.x, c.y - hh * 0.28f), px * 1.3f, a);
        }

        private static void Bar(SpriteRenderer r, float left, float top, float width, float height, Color color)
        {
            // A zero width disables the part, while the scale is kept above zero.
            r.enabled = width > 0.0001f;
            // Converts the left and top edges the callers pass into the centre position the
            // transform needs.
            r.transform.position = new Vector3(left + width * 0.5f, top - height * 0.5f, 0f);
            r.transform.localScale = new Vector3(Mathf.Max(0.0001f, width), height, 1f);
            r.color = color;
        }

        private void HideBar()
        {
            _barBack.enabled = false; _barTrail.enabled = false; _barFill.enabled = false; _barEdge.enabled = false;
        }

        private void HideHud()
        {
            _title.Hide(); _sub.Hide(); _corner.Hide(); _count.Hide();
            HideBar();
            // Only the stage block's own icons go, never the banner: a wave can end an instant
            // before the banner does, and the announcement has to outlive the readout beneath it.
            foreach (var r in _pips) r.enabled = false;
        }

        private void HideAll()
        {
            // Used when there is no camera, so the banner goes as well.
            HideHud();
            _banner.Hide();
        }

        private void OnDestroy()
        {
            // Guards against a second component clearing the live instance.
            if (_instance == this) _instance = null;
        }
    }
}
