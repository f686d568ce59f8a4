/*
 * Plays a one-shot spawn effect. Open places a new object, attaches this component and plays a
 * sound; Init builds three child sprites, all starting invisible. Update runs a 0.95-second
 * timeline: the sprites grow and fade in over 0.6 s, collapse over 0.35 s, a burst of light and
 * sparks fires once just after the peak, and the object then destroys itself.
 */
using UnityEngine;
using JaldaVia.Runtime;

namespace JaldaVia.Modes
{
    // A spawn rift: a dark core, a glow and a spinning ring that open and then collapse.
    internal sealed class Portal : MonoBehaviour
    {
        SpriteRenderer _ring, _glow, _core;
        float _t, _life;
        Color _c;
        bool _boss, _popped;

        internal static void Open(Vector2 at, Color c, bool boss)
        {
            var go = new GameObject("CGC_Portal");
            go.transform.position = at;
            var p = go.AddComponent<Portal>();
            p.Init(c, boss);
            Sfx.Play(Sfx.Portal, boss ? 0.75f : 0.5f);
        }

        void Init(Color c, bool boss)
        {
            _c = c; _boss = boss;
            // Equals the grow phase plus the collapse phase, 0.6 + 0.35.
            _life = 0.95000005f;

            // The glow draws at order 6, beneath the ring and core, which share order 7.
            _glow = Fx.MakeSprite("CGC_PortalGlow", Fx.Glow, new Color(c.r, c.g, c.b, 0f), 6);
            _glow.transform.SetParent(transform, false);
            _ring = Fx.MakeSprite("CGC_PortalRing", Fx.Ring, new Color(c.r, c.g, c.b, 0f), 7);
            _ring.transform.SetParent(transform, false);
            _core = Fx.MakeSprite("CGC_PortalCore", Fx.Disc, new Color(0.05f, 0.03f, 0.08f, 0f), 7);
            _core.transform.SetParent(transform, false);
        }

        void Update()
        {
            // Uses unscaled time so the timeline advances even when time is slowed, falling back
            // to scaled time on frames where the unscaled delta is zero.
            _t += Time.unscaledDeltaTime > 0f ? Time.unscaledDeltaTime : Time.deltaTime;
            float open = Mathf.Clamp01(_t / 0.6f);                       // grow in
            float shut = Mathf.Clamp01((_t - 0.6f) / 0.35f);             // collapse out
            // Non-boss trace: t = 0 gives 2.8 * 0.2 = 0.56, t = 0.6 gives 2.8, t = 0.95 gives 0; a
            // boss peaks at 4.5.
            float size = (_boss ? 4.5f : 2.8f) * (0.2f + 0.8f * open) * (1f - shut);

            _ring.transform.localScale = new Vector3(size, size, 1f);
            // Spin uses scaled time, so the ring stops turning while time is paused even though
            // size and fade go on.
            _ring.transform.Rotate(0f, 0f, 360f * Time.deltaTime);
            _core.transform.localScale = new Vector3(size * 0.7f, size * 0.7f, 1f);
            _glow.transform.localScale = new Vector3(size * 2.2f, size * 2.2f, 1f);

            float a = open * (1f - shut);
            _ring.color = new Color(_c.r, _c.g, _c.b, 0.9f * a);
            _core.color = new Color(0.05f, 0.03f, 0.08f, 0.85f * a);
            _glow.color = new Color(_c.r, _c.g, _c.b, 0.40f * a);

            // Only true on frames between 0.6 s and about 0.635 s, where shut is still below 0.1;
            // _popped keeps it to one burst, and a frame that steps past that window fires none.
            if (_t > 0.6f && shut < 0.1f && !_popped)
            {
                _popped = true;
                Fx.Burst(transform.position, _boss ? 5f : 3f, new Color(_c.r, _c.g, _c.b, 0.9f));
                int n = _boss ? 10 : 5;
                for (int i = 0; i < n; i++)
                {
                    float ang = Random.Range(0f, Mathf.PI * 2f);
                    // A random angle becomes a unit direction, sending each spark outward from the
                    // centre.
                    Spark.Emit(transform.position, new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)), _c);
                }
            }

            // Destroying this object also removes the three child sprites parented to it in Init.
            if (_t >= _life) Destroy(gameObject);
        }
    }
}
