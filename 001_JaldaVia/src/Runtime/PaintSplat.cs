/*
 * Draws and recycles paint splats left where a paintball lands off a player. Spawn creates a
 * GameObject and calls Build, which fills it with a centred core disc, extra random discs and one
 * or two drip lines. Spawn then adds the splat to a shared list capped at MaxSplats, destroying
 * the oldest first. Update fades each splat's sprites in its last FadeTime seconds and destroys it
 * at Life. OnDestroy takes a splat off the list, and ClearAll destroys every listed splat at once.
 */
using System.Collections.Generic;
using UnityEngine;
using JaldaVia.Presentation;

namespace JaldaVia.Runtime
{
    /// <summary>
    /// A splat of paint where a paintball lands: a few blobs and drips in the
    /// painter's colour. After a while the splat fades out and frees itself.
    /// </summary>
    internal sealed class PaintSplat : MonoBehaviour
    {
        private const float Life = 7f;
        private const float FadeTime = 2.5f;
        private const int MaxSplats = 160;

        private static readonly List<PaintSplat> All = new List<PaintSplat>();

        /// <summary>
        /// _blobs and _alpha are parallel lists: index i of _alpha holds the starting alpha of
        /// sprite i, so fading scales from that value and never compounds on the sprite's current
        /// alpha.
        /// </summary>
        private readonly List<SpriteRenderer> _blobs = new List<SpriteRenderer>();
        private readonly List<float> _alpha = new List<float>();
        private float _born;

        internal static void Spawn(Vector2 at, Vector2 normal, Color colour, float size)
        {
            var go = new GameObject("CGC_PaintSplat");
            go.transform.position = new Vector3(at.x, at.y, 0f);
            var splat = go.AddComponent<PaintSplat>();
            splat.Build(at, normal, colour, size);
            All.Add(splat);
            while (All.Count > MaxSplats)
            {
                var old = All[0];
                // Removed from the list before Destroy, so its later OnDestroy finds nothing to
                // remove.
                All.RemoveAt(0);
                if (old != null) Destroy(old.gameObject);
            }
        }

        private void Build(Vector2 at, Vector2 normal, Color colour, float size)
        {
            _born = Time.time;
            if (normal.sqrMagnitude < 0.01f) normal = Vector2.up;
            // The normal turned 90 degrees, the direction along the surface that blobs spread
            // over.
            var along = new Vector2(-normal.y, normal.x);

            // Integer Random.Range excludes its upper bound, so this gives 5 to 8 blobs, and index
            // 0 is the core.
            var blobs = 5 + UnityEngine.Random.Range(0, 4);
            for (var i = 0; i < blobs; i++)
            {
                var core = i == 0;
                var offset = core ? 0f : UnityEngine.Random.Range(-0.9f, 0.9f) * size;
                var lift = core ? 0f : UnityEngine.Random.Range(-0.15f, 0.35f) * size;
                var radius = core ? size * 0.9f : UnityEngine.Random.Range(0.18f, 0.5f) * size;
                var pos = at + along * offset + normal * (0.02f + lift * 0.3f);
                var alpha = core ? 0.95f : UnityEngine.Random.Range(0.6f, 0.9f);
                var tint = new Color(colour.r * UnityEngine.Random.Range(0.85f, 1.05f),
                    colour.g * UnityEngine.Random.Range(0.85f, 1.05f),
                    colour.b * UnityEngine.Random.Range(0.85f, 1.05f), alpha);
                var sr = Fx.MakeSprite("CGC_PaintBlob", Fx.Disc, tint, 2);
                sr.transform.SetParent(transform, false);
                sr.transform.position = pos;
                sr.transform.localScale = new Vector3(radius * UnityEngine.Random.Range(0.8f, 1.3f),
                    radius * UnityEngine.Random.Range(0.7f, 1.1f), 1f);
                _blobs.Add(sr);
                _alpha.Add(alpha);
            }

            // One or two drips, each hanging straight down in world space whatever the normal.
            var drips = UnityEngine.Random.Range(1, 3);
            for (var i = 0; i < drips; i++)
            {
                var offset = UnityEngine.Random.Range(-0.4f, 0.4f) * size;
                var length = UnityEngine.Random.Range(0.25f, 0.7f) * size;
                var sr = Fx.MakeSprite("CGC_PaintDrip", Fx.Pixel,
                    new Color(colour.r, colour.g, colour.b, 0.8f), 2);
                sr.transform.SetParent(transform, false);
                var top = at + along * offset;
                Fx.PlaceLine(sr, top, top + Vector2.down * length, 0.07f * size);
                _blobs.Add(sr);
                _alpha.Add(0.8f);
            }
        }

        private void Update()
        {
            var age = Time.time - _born;
            if (age > Life)
            {
                Destroy(gameObject);
                return;
            }
            // Stays 1 until the last FadeTime seconds, then falls linearly: at age 5.75, (7 -
            // 5.75) / 2.5 = 0.5.
            var fade = Mathf.Clamp01((Life - age) / FadeTime);
            for (var i = 0; i < _blobs.Count; i++)
            {
                var sr = _blobs[i];
                if (sr == null) continue;
                var c = sr.color;
                sr.color = new Color(c.r, c.g, c.b, _alpha[i] * fade);
            }
        }

        internal static void ClearAll()
        {
            // Walks a copy, then empties the list, so each splat's later OnDestroy removal finds
            // nothing.
            foreach (var splat in All.ToArray())
                if (splat != null) Destroy(splat.gameObject);
            All.Clear();
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }
    }
}
