/*
 * Carries a player along a side wall at 16 units per second for up to 2.5 seconds, turning at
 * inside and outside corners instead of stopping. TryStart attaches the component and sends a
 * slide RPC with true; Update then writes the player's position directly each frame, and OnDestroy
 * sends the same RPC with false. One corner is allowed, after which the slide runs 0.2 s more; a
 * second corner ends it at once.
 */
using System.Collections.Generic;
using UnityEngine;
using UnboundLib;
using JaldaVia.Core;

namespace JaldaVia.Runtime
{
    // A slide that carries you around walls: corners redirect your heading instead of
    // hard-stopping. Implemented as a per-player MonoBehaviour that overrides movement each frame.
    internal sealed class WallSlide : MonoBehaviour
    {
        internal const float Speed = 16f;
        internal const float Radius = 0.85f;
        internal const float MaxTime = 2.5f;
        internal const float AfterCorner = 0.2f;

        private static readonly List<WallSlide> Live = new List<WallSlide>();
        private Player _p;
        private Vector2 _n;      // wall normal we are riding
        private Vector2 _t;      // travel heading (along the wall)
        private float _end;      // hard time cut
        private float _cornerAt = -1f;
        private float _nextSpark;
        private AudioSource _scrape;
        internal int Corners;

        /// <summary>
        /// Returns null if the player already slides or no side wall lies within 1.3 units; the
        /// left side is probed first, so with walls on both sides the left one wins.
        /// </summary>
        internal static WallSlide TryStart(Player p)
        {
            if (p == null || p.GetComponent<WallSlide>() != null) return null;
            Vector2 pos = p.transform.position;
            foreach (float sign in new[] { -1f, 1f })
            {
                var hit = Physics2D.Raycast(pos, new Vector2(sign, 0f), 1.3f, Util.GroundMask);
                if (!hit || hit.collider == null || Util.PlayerFromCollider(hit.collider) != null) continue;
                if (Mathf.Abs(hit.normal.x) < 0.6f) continue; // only side walls
                var s = p.gameObject.AddComponent<WallSlide>();
                s._p = p; s._n = hit.normal;
                // The heading is the normal turned a quarter turn and flipped to point up: a right
                // wall's normal (-1, 0) gives (0, -1), flipped to (0, 1), so every slide starts
                // upward.
                s._t = new Vector2(-hit.normal.y, hit.normal.x);
                if (s._t.y < 0) s._t = -s._t;
                s._end = Time.time + MaxTime;
                Live.Add(s);
                try
                {
                    s._scrape = Sfx.MakeSource(p.transform, "slide");
                    s._scrape.clip = Sfx.SlideLoop; s._scrape.loop = true; s._scrape.volume = 0.4f; s._scrape.Play();
                }
                catch { }
                Fx.Burst(hit.point, 0.8f, new Color(0.9f, 0.9f, 0.95f, 0.8f));
                NetworkingManager.RPC(typeof(Perks), "RPCA_Slide", p.playerID, true);
                return s;
            }
            return null;
        }

        internal static void ClearAll()
        {
            // Iterates a copy because each slide's OnDestroy also removes itself from Live.
            foreach (var s in Live.ToArray()) if (s != null) Destroy(s);
            Live.Clear();
        }

        private void OnDestroy()
        {
            Live.Remove(this);
            if (_scrape != null) Destroy(_scrape.gameObject);
            if (_p != null) NetworkingManager.RPC(typeof(Perks), "RPCA_Slide", _p.playerID, false);
        }

        private void Update()
        {
            if (_p == null || !Util.Alive(_p) || Time.time > _end) { Destroy(this); return; }
            if (Time.time >= _nextSpark)
            {
                _nextSpark = Time.time + 0.04f;
                Perks.Sparks((Vector2)_p.transform.position - _n * Radius, -_t + _n * 0.5f,
                    new Color(1f, 0.9f, 0.7f, 1f), 25f, 4f, 9f, 1, 0.2f, 0.05f, 20f);
            }
            float dt = Time.deltaTime;
            Vector2 pos = _p.transform.position;
            float step = Speed * dt;

            // If a wall lies ahead along travel, hug that new wall (inside corner).
            var ahead = Physics2D.Raycast(pos, _t, Radius + step, Util.GroundMask);
            // The probe reaches one radius plus this frame's step, so a wall ahead is met before
            // the player enters it.
            if (ahead && ahead.collider != null && Util.PlayerFromCollider(ahead.collider) == null)
            {
                if (Corners >= 1) { Destroy(this); return; }     // a third wall: stop
                // Inside corner: the old normal becomes the heading; sliding up a right wall
                // (normal (-1, 0)) into a ceiling (normal (0, -1)) turns the heading to (-1, 0),
                // along the ceiling.
                var prev = _n; _n = ahead.normal; _t = prev;
                pos = ahead.point + ahead.normal * Radius;
                Corner();
            }
            else
            {
                Vector2 np = pos + _t * step;
                var re = Physics2D.Raycast(np, -_n, 1.45f, Util.GroundMask);
                if (re && re.collider != null && Util.PlayerFromCollider(re.collider) == null)
                {
                    // Still following the same wall.
                    pos = re.point + re.normal * Radius;
                    _n = re.normal;
                    var t2 = new Vector2(-_n.y, _n.x);
                    // Of the two tangents to the new normal, the one nearer the current heading is
                    // kept, so direction does not flip on sloped surfaces.
                    _t = Vector2.Dot(t2, _t) >= 0 ? t2 : -t2;
                }
                else
                {
                    if (Corners >= 1) { Destroy(this); return; } // a third wall: stop
                    // Outside corner: the old heading becomes the normal and the reversed old
                    // normal the heading; leaving the top of a right wall (normal (-1, 0), heading
                    // (0, 1)) gives normal (0, 1) and heading (1, 0), nudging the player 0.255 up
                    // and 1.02 across.
                    var v = _n; var prev = _n = _t; _t = -v;     // outside corner
                    pos = np + prev * (Radius * 0.3f) + _t * (Radius * 1.2f);
                    Corner();
                }
            }
            _p.transform.position = new Vector3(pos.x, pos.y, _p.transform.position.z);
            Motion.Stop(_p);

            // _cornerAt starts at -1, so this only ends the slide 0.2 s after the first corner.
            if (_cornerAt > 0f && Time.time - _cornerAt >= AfterCorner) Destroy(this); // continued briefly, done
        }

        private void Corner()
        {
            Corners++;
            if (_cornerAt < 0f) _cornerAt = Time.time;
        }
    }
}
