/*
 * Runs on a bullet and drops powder clouds along its path. Two glow sprites trail behind the
 * bullet, spark puffs come out at most every 0.04 s, and clouds are dropped at fixed spacing once
 * the bullet has moved a lead distance. Init must run first, because Update does nothing while the
 * owner is unset. Cloud and plume size grow with the owner's Black Powder count. OnDestroy removes
 * both sprite objects along with the bullet.
 */
using System;
using JaldaVia.Core;
using UnboundLib;
using UnityEngine;

namespace JaldaVia.Runtime
{
    /// <summary>
    /// Black Powder's trail: after a short lead, the bullet drops a powder
    /// cloud every <see cref="Spacing"/> along its path.
    /// </summary>
    internal sealed class PowderTrail : MonoBehaviour
    {
        /// <summary>
        /// World-unit distance between consecutive cloud drops.
        /// </summary>
        internal const float Spacing = 0.55f;
        /// <summary>
        /// Distance the bullet must move past its Init position before drops begin. Once reached,
        /// counting restarts from that point.
        /// </summary>
        internal const float Lead = 0.6f;
        internal int Stacks
        {
            get { return _stacks; }
        }
        private Player _owner;
        private int _stacks = 1;
        /// <summary>
        /// Start point before the lead is reached, then the last drop point. It advances by exactly
        /// Spacing per drop, so leftover distance carries into the next frame.
        /// </summary>
        private Vector2 _last;
        private bool _started;
        private SpriteRenderer _plume;
        private SpriteRenderer _core;
        private float _nextPuff;

        internal void Init(Player owner)
        {
            _owner = owner;
            _last = transform.position;
            // Held at 1 or more even when the owner has no Black Powder count, so the size and
            // spark-count formulas never get zero.
            _stacks = Mathf.Max(1, Loadout.Count(owner, Weapon.BlackPowder));
            float size = PowderCloud.SizeFor(_stacks);
            _plume = Fx.MakeSprite("CGC_PowderPlume", Fx.Glow,
                new Color(0.30f, 0.28f, 0.27f, 0.55f), 5);
            _plume.transform.localScale = Vector3.one * 1.3f * size;
            _core = Fx.MakeSprite("CGC_PowderPlume", Fx.Glow,
                new Color(1f, 0.6f, 0.20f, 0.35f), 6);
            _core.transform.localScale = Vector3.one * 0.45f * size;
        }

        private void Update()
        {
            if (_owner == null)
            {
                return;
            }
            // A bullet shrunk to nothing shows no plume.
            bool gone = transform.localScale.sqrMagnitude < 0.0001f;
            if (_plume != null)
            {
                _plume.enabled = !gone;
            }
            if (_core != null)
            {
                _core.enabled = !gone;
            }
            if (gone)
            {
                return;
            }
            Vector2 pos = transform.position;
            // Measured from the last drop point, not the last frame's position, so plume direction
            // and drop distance both use it.
            Vector2 step = pos - _last;
            if (_plume != null && step.sqrMagnitude > 0.0001f)
            {
                Vector2 dir = step.normalized;
                // The plume trails behind the bullet by a distance that grows with size; the core
                // always trails by a fixed 0.15.
                _plume.transform.position = pos - dir * 0.45f * PowderCloud.SizeFor(_stacks);
                _core.transform.position = pos - dir * 0.15f;
            }
            if (Time.time >= _nextPuff && step.sqrMagnitude > 0.0001f)
            {
                _nextPuff = Time.time + 0.04f;
                // The spark count is the stack count capped at 3.
                Perks.Sparks(pos, -step.normalized,
                    new Color(0.4f, 0.37f, 0.35f, 0.9f), 35f, 1f, 3f,
                    Math.Min(3, _stacks), 0.35f, 0.08f * PowderCloud.SizeFor(_stacks), -1f);
            }
            float dist = step.magnitude;
            if (!_started)
            {
                // The trail only starts after the lead distance.
                if (dist < Lead)
                {
                    return;
                }
                _started = true;
                _last = pos;
                return;
            }
            // Example: with _last 1.2 behind pos, clouds drop at 0.55 and 1.10 along the path.
            // _last stops at the second drop, leaving 0.10 to count toward the next frame.
            while (dist >= Spacing)
            {
                _last += (pos - _last) / dist * Spacing;
                dist -= Spacing;
                PowderCloud.Drop(_owner, _last, GetInstanceID(), _stacks);
            }
        }

        private void OnDestroy()
        {
            if (_plume != null)
            {
                UnityEngine.Object.Destroy(_plume.gameObject);
            }
            if (_core != null)
            {
                UnityEngine.Object.Destroy(_core.gameObject);
            }
        }
    }
}
