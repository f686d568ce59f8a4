using System.Collections.Generic;
using UnityEngine;

namespace JaldaVia.Runtime
{
    /// <summary>Solid, ground-coloured structure that grows out of the ground and crumbles away. Lives on
    /// the Default layer so bullets, grapples, players and ground rays all treat it as terrain.</summary>
    internal sealed class TempWall : MonoBehaviour
    {
        /// <summary>
        /// Registry of every wall still standing, kept in sync by OnDestroy, so ClearAll can remove
        /// them all.
        /// </summary>
        private static readonly List<TempWall> Live = new List<TempWall>();

        private BoxCollider2D _col;
        private SpriteRenderer _fill;
        private SpriteRenderer _edge;
        private Vector2 _size;
        private float _born;
        private float _life;
        private bool _gone;

        /// <summary>Builds a wall geometrically: 'center' is its middle, and it stands along the normal
        /// of 'size' (width along the surface). 'angle' is its rotation.</summary>
        internal static void Build(Player owner, Vector2 center, Vector2 size, float angle, float life)
        {
            GameObject go = new GameObject("CGC_TempWall");
            go.layer = 0; // Default: registers as ground for rays, grapples and player push-outs
            go.transform.position = center;
            go.transform.rotation = Quaternion.Euler(0f, 0f, angle);
            TempWall w = go.AddComponent<TempWall>();
            w.Init(owner, size, life);
        }

        internal static void ClearAll()
        {
            // Loop over a copy because OnDestroy removes entries from Live.
            TempWall[] walls = Live.ToArray();
            foreach (TempWall w in walls)
            {
                if (w != null)
                {
                    Destroy(w.gameObject);
                }
            }
            // Destroy is deferred to the end of the frame, so the list is cleared here rather than
            // left to OnDestroy.
            Live.Clear();
        }

        private void Init(Player owner, Vector2 size, float life)
        {
            _size = size;
            _life = life;
            _born = Time.time;

            Color pc = owner != null ? Util.ColourOf(owner) : Color.white;
            _edge = Fx.MakeSprite("edge", Fx.Pixel, new Color(pc.r, pc.g, pc.b, 0.85f), 4);
            _edge.transform.SetParent(transform, false);
            _fill = Fx.MakeSprite("fill", Fx.Pixel, new Color(0.2f, 0.21f, 0.26f, 1f), 5);
            _fill.transform.SetParent(transform, false);
            _col = gameObject.AddComponent<BoxCollider2D>();
            _col.size = size;
            TempWall.Live.Add(this);

            // Slabs rise with a thud; bridges get their own tone and a flash along their length.
            bool bridge = size.x > size.y * 2f;
            Sfx.Play(bridge ? Sfx.BridgeBuild : Sfx.SlabRise, 0.6f);
            if (bridge)
            {
                Fx.FlashLine((Vector2)transform.position - (Vector2)(transform.rotation * new Vector3(size.x * 0.5f, 0f, 0f)),
                    (Vector2)transform.position + (Vector2)(transform.rotation * new Vector3(size.x * 0.5f, 0f, 0f)),
                    0.9f, new Color(pc.r, pc.g, pc.b, 0.7f), 0.3f);
            }
            Perks.Sparks(transform.position, Vector2.up, new Color(0.7f, 0.7f, 0.75f, 1f),
                160f, 3f, 9f, 8, 0.4f, 0.1f, 25f);
            // Only the sprites grow. The collider has its full size from the first frame.
            Place(0.01f);
        }

        private void Place(float grow)
        {
            // Grows upward from the ground: the box's middle stays fixed, only its height rises
            _fill.transform.localScale = new Vector3(_size.x, _size.y * grow, 1f);
            // The edge is 0.12 larger in each dimension, leaving a 0.06 rim on every side.
            _edge.transform.localScale = new Vector3(_size.x + 0.12f, _size.y * grow + 0.12f, 1f);
        }

        private void Update()
        {
            if (_gone)
            {
                return;
            }
            float e = Time.time - _born;
            // Reaches full height after 0.12 s.
            Place(Mathf.Clamp01(e / 0.12f));
            // Fades over the last 0.3 s. Example: with life 3, fading starts at 2.7 s and alpha is
            // 0.5 at 2.85 s.
            if (e >= _life - 0.3f)
            {
                float fade = Mathf.Clamp01((_life - e) / 0.3f);
                _fill.color = new Color(0.2f, 0.21f, 0.26f, fade);
                _edge.color = new Color(_edge.color.r, _edge.color.g, _edge.color.b, 0.85f * fade);
            }
            if (e >= _life)
            {
                // Guards against repeated dust and sound before the deferred Destroy takes effect.
                _gone = true;
                // Crumbles into dust
                Perks.Sparks(transform.position, Vector2.up, new Color(0.55f, 0.55f, 0.6f, 1f),
                    180f, 3f, 8f, 10, 0.5f, 0.1f, 30f);
                Sfx.Play(Sfx.BoxCrumble, 0.4f);
                Destroy(gameObject);
            }
        }

        private void OnDestroy()
        {
            TempWall.Live.Remove(this);
        }
    }
}
