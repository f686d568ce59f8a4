/*
 * Adds, runs and removes per-player movement effects, and Set keeps at most one component of each
 * kind on a player. Begin runs once, after Set assigns the player and kind. It registers the
 * component in All, starts a looping audio source and builds the wing sprites or the one-off sound
 * and burst. Each frame, Update measures how far the object has moved and flaps the wings. While
 * the object is moving, Update also emits kind-specific sparks at a fixed interval. OnDestroy
 * removes the component from All and destroys the audio and sprite objects.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace JaldaVia.Runtime
{
    /// <summary>
    /// Movement fx on a player, one per kind. Kind 0 wings,
    /// 1 ice skates, 2 floor-ceiling boots.
    /// </summary>
    internal sealed class MoveFx : MonoBehaviour
    {
        internal enum Kind { Glide = 0, Skate = 1, Surface = 2 }

        /// <summary>
        /// Every live component, added in Begin and removed in OnDestroy, so ClearAll can reach
        /// effects on all players.
        /// </summary>
        internal static readonly List<MoveFx> All = new List<MoveFx>();

        private Player _p;
        internal int _kind;
        internal AudioSource _loop;
        private SpriteRenderer _a, _b;
        private float _next;
        private float _born;
        private Vector2 _last;

        /// <summary>
        /// Searches the player object and its children, inactive ones included; if several match,
        /// the last one found is the one destroyed. Turning on a kind already present, or off one
        /// that is absent, does nothing.
        /// </summary>
        internal static void Set(Player p, int kind, bool on)
        {
            MoveFx existing = null;
            foreach (MoveFx f in p.gameObject
                .GetComponentsInChildren<MoveFx>(true))
            {
                if (f._kind == kind) existing = f;
            }
            if (on && existing == null)
            {
                MoveFx m = p.gameObject.AddComponent<MoveFx>();
                m._p = p;
                m._kind = kind;
                m.Begin();
            }
            else if (!on && existing != null) Destroy(existing);
        }

        internal static void ClearAll()
        {
            // Iterates a copy because OnDestroy removes entries from All.
            foreach (MoveFx f in All.ToArray())
            {
                if (f != null) Destroy(f);
            }
            All.Clear();
        }

        private void Begin()
        {
            All.Add(this);
            _born = Time.time;
            _last = transform.position;
            AudioClip clip = _kind == (int)Kind.Glide ? Sfx.GlideLoop
                : _kind == (int)Kind.Skate ? Sfx.SkateLoop : Sfx.GlideLoop;
            // Audio failures are swallowed so the sprites still get built; _loop may then stay
            // null, which later checks allow for.
            try
            {
                _loop = Sfx.MakeSource(transform, "move");
                _loop.clip = clip;
                _loop.loop = true;
                _loop.volume = _kind == (int)Kind.Glide ? 0.1f : 0f;
                _loop.Play();
            }
            catch { }
            if (_kind == (int)Kind.Glide)
            {
                Color wc = new Color(1f, 1f, 1f, 0.8f);
                _a = Fx.MakeSprite("CGC_Wing", Fx.SoftLine, wc, 4);
                _b = Fx.MakeSprite("CGC_Wing", Fx.SoftLine, wc, 4);
                _a.transform.SetParent(transform, false);
                _b.transform.SetParent(transform, false);
            }
            if (_kind == (int)Kind.Surface)
            {
                Sfx.Play(Sfx.CeilingStick, 0.5f);
                Fx.Burst((Vector2)transform.position + Vector2.up * 0.9f,
                    1f, new Color(0.9f, 0.9f, 0.95f, 0.8f));
            }
            if (_kind == (int)Kind.Skate && _loop != null) _loop.volume = 0.05f;
        }

        private void Update()
        {
            if (_p == null)
            {
                Destroy(this);
                return;
            }
            Vector2 pos = transform.position;
            // Displacement since the previous frame; dividing by Time.deltaTime below turns it
            // into units per second.
            Vector2 vel = pos - _last;
            _last = pos;
            if (_kind == (int)Kind.Glide && _a != null)
            {
                float beat = Mathf.Sin((Time.time - _born) * 6f) * 0.12f;
                // The wings tilt with horizontal speed.
                float lean = Mathf.Clamp(
                    vel.x / Mathf.Max(0.0001f, Time.deltaTime)
                    / 13f, -1f, 1f) * 0.35f;
                // Example: moving right at 13 units per second gives a lean of 0.35, raising the
                // left tip and lowering the right by that much, on top of a shared beat of up to
                // 0.12.
                Fx.PlaceLine(_a, pos + new Vector2(-0.3f, 0.2f),
                    pos + new Vector2(-1.6f, 0.55f + beat + lean), 0.4f);
                Fx.PlaceLine(_b, pos + new Vector2(0.3f, 0.2f),
                    pos + new Vector2(1.6f, 0.55f + beat - lean), 0.4f);
            }
            // Skipped while the object moved under about 0.003 units this frame.
            if (Time.time < _next
                || vel.sqrMagnitude < 0.00001f) return;
            _next = Time.time + (_kind == (int)Kind.Glide ? 0.08f : 0.04f);
            if (_kind == (int)Kind.Glide) Perks.Sparks(pos + Vector2.down * 0.3f,
                -vel.normalized, new Color(1f, 1f, 1f, 0.7f), 30f, 1f, 3f, 1, 0.4f, 0.05f, -2f);
            if (_kind == (int)Kind.Skate)
            {
                Perks.Sparks(pos + Vector2.down * 0.9f, -vel.normalized
                    + Vector2.up * 0.5f, new Color(0.8f, 0.95f, 1f, 1f),
                    30f, 3f, 8f, 2, 0.25f, 0.05f, 15f);
                if (_loop != null)
                {
                    float sp = vel.magnitude
                        / Mathf.Max(0.0001f, Time.deltaTime);
                    // Eases 20% per frame toward a target that rises from 0 at 2 units per second
                    // to 0.35 at 32. At 17 units per second the target is 0.175, so one frame
                    // takes 0.05 to 0.075.
                    _loop.volume = Mathf.Lerp(_loop.volume,
                        Mathf.Clamp01((sp - 2f) / 30f) * 0.35f, 0.2f);
                    _loop.pitch = 0.9f
                        + Mathf.Clamp01(sp / 42f) * 0.35f;
                }
            }
            if (_kind == (int)Kind.Surface) Perks.Sparks(pos + Vector2.up * 0.9f,
                -vel.normalized + Vector2.down * 0.4f,
                new Color(0.85f, 0.85f, 0.9f, 1f), 30f, 2f, 6f, 1, 0.3f, 0.05f, 15f);
        }

        private void OnDestroy()
        {
            All.Remove(this);
            if (_loop != null) Destroy(_loop.gameObject);
            if (_a != null) Destroy(_a.gameObject);
            if (_b != null) Destroy(_b.gameObject);
        }
    }
}
