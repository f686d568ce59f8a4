/*
 * Replaces a bullet's look with a ball of paint in the owner's colour, a small shine and a trail
 * of seven fading discs. Init builds these sprites and hides the bullet's own art. LateUpdate
 * moves them onto the bullet each frame and records its path, and OnDestroy removes them with the
 * component. Everything is hidden while the bullet's scale is near zero.
 */
using JaldaVia.Core;
using UnboundLib;
using UnityEngine;

namespace JaldaVia.Runtime
{
    internal sealed class PaintRound : MonoBehaviour
    {
        private const int TrailLength = 7;
        /// <summary>
        /// Sampled every 0.02 s, the seven slots hold up to 0.14 s of path.
        /// </summary>
        private const float TrailStep = 0.02f;

        private SpriteRenderer _ball;
        private SpriteRenderer _shine;
        private SpriteRenderer[] _trail;
        private Vector3[] _history;
        /// <summary>
        /// Samples recorded so far, at most TrailLength. Slots beyond it are not drawn, so unset
        /// positions never show.
        /// </summary>
        private int _count;
        private float _nextSample;
        private Color _colour;

        internal void Init(Player owner)
        {
            _colour = Util.ColourOf(owner);
            _ball = Fx.MakeSprite("CGC_PaintRound", Fx.Disc, new Color(_colour.r, _colour.g, _colour.b, 1f), 7);
            _ball.transform.localScale = Vector3.one * 0.42f;
            _shine = Fx.MakeSprite("CGC_PaintRound", Fx.Disc, new Color(1f, 1f, 1f, 0.75f), 8);
            _shine.transform.localScale = Vector3.one * 0.13f;
            _trail = new SpriteRenderer[TrailLength];
            _history = new Vector3[TrailLength];
            for (int i = 0; i < TrailLength; i++)
            {
                _trail[i] = Fx.MakeSprite("CGC_PaintTrail", Fx.Disc, new Color(_colour.r, _colour.g, _colour.b, 0f), 6);
                // Trail discs start invisible and unsized until LateUpdate has samples for them.
                _trail[i].transform.localScale = Vector3.zero;
            }

            // The bullet art would otherwise show through the paint.
            try
            {
                SpriteRenderer[] renderers = GetComponentsInChildren<SpriteRenderer>(true);
                foreach (SpriteRenderer r in renderers)
                {
                    // Skips a renderer on the bullet's own object and hides every other one
                    // beneath it.
                    if (r != null && r.gameObject != gameObject)
                    {
                        r.enabled = false;
                    }
                }
            }
            catch
            {
                // Disabling the art is cosmetic.
            }
        }

        private void LateUpdate()
        {
            // A scale length below 0.01 counts as gone.
            bool gone = transform.localScale.sqrMagnitude < 0.0001f;
            Vector3 here = transform.position;

            if (_ball != null)
            {
                _ball.enabled = !gone;
                _ball.transform.position = here;
                // Width and height swing 8% in opposite directions at 40 radians a second, keeping
                // the area unchanged.
                float squash = 1f + 0.08f * Mathf.Sin(Time.time * 40f);
                _ball.transform.localScale = new Vector3(0.42f * squash, 0.42f / squash, 1f);
            }
            if (_shine != null)
            {
                _shine.enabled = !gone;
                _shine.transform.position = here + new Vector3(0.08f, 0.09f, 0f);
            }

            if (_trail == null)
            {
                return;
            }

            if (!gone && Time.time >= _nextSample)
            {
                _nextSample = Time.time + TrailStep;
                // The shift keeps the newest sample first: slot 0 is the latest position, and the
                // oldest falls off the end.
                for (int i = TrailLength - 1; i > 0; i--)
                {
                    _history[i] = _history[i - 1];
                }
                _history[0] = here;
                if (_count < TrailLength)
                {
                    _count++;
                }
            }

            for (int i = 0; i < TrailLength; i++)
            {
                SpriteRenderer smear = _trail[i];
                if (smear == null)
                {
                    continue;
                }
                bool on = !gone && i < _count;
                smear.enabled = on;
                if (!on)
                {
                    continue;
                }
                // Slot 0 gets size 0.875, scale about 0.31 and alpha 0.58; slot 6 gets 0.125,
                // scale about 0.11 and alpha 0.17.
                float size = 1f - (i + 1) / (float)(TrailLength + 1);
                smear.transform.position = _history[i];
                smear.transform.localScale = Vector3.one * (0.08f + 0.26f * size);
                smear.color = new Color(_colour.r, _colour.g, _colour.b, 0.1f + 0.55f * size);
            }
        }

        /// <summary>
        /// Removes the ball, shine and trail sprites along with this component.
        /// </summary>
        private void OnDestroy()
        {
            if (_ball != null)
            {
                Destroy(_ball.gameObject);
            }
            if (_shine != null)
            {
                Destroy(_shine.gameObject);
            }
            if (_trail != null)
            {
                foreach (SpriteRenderer smear in _trail)
                {
                    if (smear != null)
                    {
                        Destroy(smear.gameObject);
                    }
                }
            }
        }
    }
}
