/*
 * Lets a player crouch beside or on a movable object to charge it and then hurl it. One component
 * per player is kept in a static map keyed by playerID. On the owning client, Update runs Drive,
 * which starts a charge, fills it over ChargeTime and calls Throw. Drive broadcasts each change
 * through RPCA_Catapult with state 1 (start), 2 (throw) or 0 (stop). Remote takes the same state
 * codes to play the creak, burst and twang, and on other peers it times the charge from its own
 * clock. Draw shows a ring, glow and tether whose size and colour follow the charge.
 */
using System.Collections.Generic;
using UnityEngine;
using UnboundLib;
using JaldaVia.Core;

namespace JaldaVia.Runtime
{
    /// <summary>Catapult throw-object: hold Crouch near a movable object to charge a throw.</summary>
    internal sealed class Catapult : MonoBehaviour
    {
        /// <summary>
        /// Seconds from the start of a charge to a full charge; both the owner path and the remote
        /// path divide elapsed time by it.
        /// </summary>
        internal const float ChargeTime = 0.9f;
        internal const float Reach = 2.6f;
        /// <summary>
        /// Force range for networked objects; Throw only runs once the clamped charge reaches 1, so
        /// the lerp there yields MaxThrow.
        /// </summary>
        internal const float MinThrow = 9000f;
        internal const float MaxThrow = 22000f;
        /// <summary>
        /// Horizontal speed taken off the thrower against the throw direction.
        /// </summary>
        internal const float Recoil = 9f;
        /// <summary>
        /// One entry per player ID; OnDestroy removes an entry only while it still points at the
        /// dying component.
        /// </summary>
        private static readonly Dictionary<int, Catapult> ByPlayer = new Dictionary<int, Catapult>();
        private Player _p;
        private bool _charging;
        private bool _remote;
        /// <summary>
        /// Latch set by a throw and cleared on releasing Crouch, so holding Crouch after a throw
        /// cannot start a new charge.
        /// </summary>
        private bool _fired;
        private float _charge;
        private float _start;
        private Collider2D _target;
        private SpriteRenderer _ring, _grip, _tether;
        private AudioSource _creak;

        /// <summary>
        /// True for a local charge or for a charge announced by another peer.
        /// </summary>
        internal bool Charging { get { return _charging || _remote; } }
        internal float Charge { get { return _charge; } }

        /// <summary>
        /// Adds a component when none is mapped or the mapped one was destroyed, since Unity's ==
        /// null is true for destroyed objects.
        /// </summary>
        internal static void Ensure(Player p)
        {
            Catapult c;
            if (!ByPlayer.TryGetValue(p.playerID, out c) || c == null)
            {
                c = p.gameObject.AddComponent<Catapult>();
                c._p = p;
                ByPlayer[p.playerID] = c;
            }
        }

        internal static Catapult Of(Player p)
        {
            Catapult c;
            return p == null || !ByPlayer.TryGetValue(p.playerID, out c) ? null : c;
        }

        /// <summary>
        /// Reports only a local charge, not the remote flag.
        /// </summary>
        internal static bool Busy(Player p)
        {
            Catapult c = Of(p);
            return c != null && c._charging;
        }

        /// <summary>
        /// Resets charge state without sending any RPC; _fired and the creak source keep their
        /// values.
        /// </summary>
        internal static void ClearAll()
        {
            foreach (Catapult c in ByPlayer.Values)
                if (c != null) { c._charging = c._remote = false; c._charge = 0f; c._target = null; }
        }

        /// <summary>
        /// Players never count; anything with a NetworkPhysicsObject above it counts whatever its
        /// body type; otherwise a dynamic Rigidbody2D is needed.
        /// </summary>
        internal static bool Movable(Collider2D col)
        {
            if (col == null || Util.PlayerFromCollider(col) != null) return false;
            if (col.GetComponentInParent<NetworkPhysicsObject>() != null) return true;
            Rigidbody2D r = col.attachedRigidbody;
            return r != null && r.bodyType == RigidbodyType2D.Dynamic;
        }

        internal static Collider2D FindTarget(Player p)
        {
            Vector2 o = p.transform.position;
            // Prefer the object underfoot.
            RaycastHit2D down = Movement.Ground(p, Movement.GroundReach(p) + 0.3f);
            if (down && Movable(down.collider)) return down.collider;
            Collider2D best = null;
            // Candidates must lie strictly closer than Reach, measured to the collider's transform
            // position rather than its nearest edge; e.g. a crate centred 2 units right and 2 up
            // is 2.83 away and is skipped even if the 5.2-wide capsule catches it.
            float bestD = Reach;
            Collider2D[] hits = null;
            // If the overlap query throws, hits stays null and no target is returned.
            try { hits = Physics2D.OverlapCapsuleAll(o, new Vector2(5.2f, 5.2f), CapsuleDirection2D.Vertical, 0f); }
            catch { }
            if (hits == null) return null;
            for (int i = 0; i < hits.Length; i++)
            {
                Collider2D col = hits[i];
                if (!Movable(col)) continue;
                float d = ((Vector2)col.transform.position - o).magnitude;
                if (d < bestD) { best = col; bestD = d; }
            }
            return best;
        }

        /// <summary>
        /// Removes itself once the player is gone or the loadout no longer holds the Catapult
        /// weapon.
        /// </summary>
        private void Update()
        {
            if (_p == null)
            {
                Object.Destroy(this);
                return;
            }
            if (!Loadout.Has(_p, Weapon.Catapult))
            {
                Object.Destroy(this);
                return;
            }
            if (Util.IsMine(_p)) Drive();
            else
            {
                // Other peers estimate the charge from the time Remote(1) arrived.
                if (_remote) _charge = Mathf.Clamp01((Time.time - _start) / ChargeTime);
            }
            Draw();
        }

        /// <summary>
        /// Owner-side state machine: not crouching cancels, crouching on the ground near a target
        /// starts a charge, and a full charge throws.
        /// </summary>
        private void Drive()
        {
            if (!Util.Alive(_p))
            {
                if (_charging) Stop(false);
                return;
            }
            bool crouch = Movement.Crouching(_p);
            bool grounded = Movement.Ground(_p, Movement.GroundReach(_p) + 0.3f);
            // Releasing Crouch is the only step that clears the post-throw latch.
            if (!crouch) _fired = false;
            if (!crouch)
            {
                if (_charging) Stop(false);
                return;
            }
            if (!_charging)
            {
                // A new charge needs the latch clear, ground beneath and no active Plunge.
                if (_fired || !grounded || Plunge.Active(_p)) return;
                Collider2D target = FindTarget(_p);
                if (target == null) return;
                _charging = true;
                _target = target;
                Controls.Trace("Catapult: charging on " + target.name + " for player " + _p.playerID);
                _start = Time.time;
                _charge = 0f;
                NetworkingManager.RPC(typeof(Movement), "RPCA_Catapult", _p.playerID, 1, 0f);
                return;
            }
            // Losing the target object or leaving the ground mid-charge cancels the charge and
            // tells the other peers.
            if (_target == null || !grounded)
            {
                Stop(false);
                return;
            }
            // E.g. 0.45 s into the charge gives 0.5; at 0.9 s it clamps to 1 and throws.
            _charge = Mathf.Clamp01((Time.time - _start) / ChargeTime);
            if (_charge >= 1f) Throw();
        }

        /// <summary>Throws along the horizontal gap away from us, a little upward; toward our aim side if we are directly under the target.</summary>
        internal Vector2 ThrowDirection(Vector2 me, Vector2 target)
        {
            Vector2 gap = target - me;
            // Within 0.3 units horizontally, the sign of the aim's x picks the side, and an aim x
            // of exactly 0 counts as right.
            float side = Mathf.Abs(gap.x) > 0.3f ? Mathf.Sign(gap.x) : (Util.AimDirection(Util.GunOf(_p)).x >= 0f ? 1f : -1f);
            // (±1, 0.75) normalises to (±0.8, 0.6), about 37 degrees above horizontal.
            return new Vector2(side, 0.75f).normalized;
        }

        private void Throw()
        {
            Vector2 me = _p.transform.position;
            Vector2 target = _target.transform.position;
            Vector2 dir = ThrowDirection(me, target);
            float power = Mathf.Lerp(MinThrow, MaxThrow, _charge);
            try
            {
                // Networked objects get ownership requested first, then a push of dir times power
                // at the target's position; plain bodies get an impulse scaled by mass rather than
                // charge: mass 2 gives 60, and mass 10 clamps to 200.
                NetworkPhysicsObject npo = _target.GetComponentInParent<NetworkPhysicsObject>();
                if (npo != null) { npo.RequestOwnership(_p.data); npo.BulletPush(dir * power, target, _p.data); }
                else if (_target.attachedRigidbody != null)
                    _target.attachedRigidbody.AddForce(dir * Mathf.Clamp(_target.attachedRigidbody.mass * 30f, 20f, 200f), ForceMode2D.Impulse);
            }
            catch { }
            // Recoil: with dir.x at 0.8, the player's x speed drops by 7.2, and vertical speed is
            // raised to at least 2.
            Vector2 v = Motion.Velocity(_p);
            Motion.SetVelocity(_p, new Vector2(v.x - dir.x * Recoil, Mathf.Max(v.y, 2f)));
            _charging = false;
            _fired = true;
            // State 2 carries the power so peers can play the throw effects.
            NetworkingManager.RPC(typeof(Movement), "RPCA_Catapult", _p.playerID, 2, power);
            _charge = 0f;
            _target = null;
        }

        private void Stop(bool unused)
        {
            // Cancels locally and broadcasts state 0 so peers stop their creak and remote charge.
            _charging = false;
            _charge = 0f;
            _target = null;
            NetworkingManager.RPC(typeof(Movement), "RPCA_Catapult", _p.playerID, 0, 0f);
        }

        internal void Remote(int state, float power)
        {
            // State 1 starts the remote charge and the creak; any other state ends both, and state
            // 2 also plays the throw burst and twang.
            if (state == 1)
            {
                // The owner keeps _remote false because its own charge is tracked by _charging.
                _remote = !Util.IsMine(_p);
                _start = Time.time;
                // Other peers pick a target themselves with FindTarget so Draw has something to
                // anchor to.
                if (!Util.IsMine(_p)) _target = FindTarget(_p);
                try
                {
                    // The audio source is made once and reused; errors in sound setup are
                    // swallowed.
                    if (_creak == null) { _creak = Sfx.MakeSource(transform, "catapult"); _creak.clip = Sfx.CatapultCreak; }
                    _creak.volume = 0.45f; _creak.Play();
                }
                catch { }
                return;
            }
            _remote = false;
            try { if (_creak != null) _creak.Stop(); } catch { }
            if (state == 2)
            {
                // Effects sit on the target if one is known, else on the player.
                Vector2 at = _target != null ? _target.transform.position : _p.transform.position;
                Fx.Burst(at, 2.2f, new Color(1f, 0.85f, 0.45f, 0.9f));
                Perks.Sparks(at, Vector2.up, new Color(1f, 0.9f, 0.6f, 1f), 60f, 5f, 14f, 12, 0.35f, 0.07f, 20f);
                Sfx.Play(Sfx.CatapultTwang, 0.75f);
                if (!Util.IsMine(_p)) _target = null;
            }
        }

        private void Draw()
        {
            // Visible only while a charge is on, the player is alive and a target exists.
            bool on = Charging && Util.Alive(_p) && _target != null;
            // All three sprites are created together once, so _ring alone stands for all of them.
            if (_ring == null)
            {
                _ring = Fx.MakeSprite("CGC_CatapultRing", Fx.Ring, new Color(1f, 0.85f, 0.4f, 0.8f), 6);
                _grip = Fx.MakeSprite("CGC_CatapultGrip", Fx.Glow, new Color(1f, 0.8f, 0.35f, 0.6f), 6);
                _tether = Fx.MakeSprite("CGC_CatapultPlank", Fx.SoftLine, new Color(1f, 0.85f, 0.45f, 0.7f), 6);
            }
            _ring.gameObject.SetActive(on);
            _grip.gameObject.SetActive(on);
            _tether.gameObject.SetActive(on);
            if (!on) return;
            Vector2 me = _p.transform.position;
            Vector2 tgt = _target.transform.position;
            // As t runs from 0 to 1, the ring shrinks from 3.2 to 1.6, the grip grows from 1.5 to
            // 3 and the tether thickens from 0.08 to 0.2. All three shift toward orange and gain
            // opacity; e.g. at t 0.5 the ring is 2.4.
            float t = _charge;
            // Wobble amplitude grows with charge, up to 0.06 units at 50 radians per second.
            float wob = Mathf.Sin(Time.time * 50f) * 0.06f * t;
            _ring.transform.position = tgt;
            _ring.transform.localScale = Vector3.one * (3.2f - 1.6f * t);
            _ring.color = new Color(1f, 0.85f - 0.45f * t, 0.4f, 0.35f + 0.6f * t);
            _grip.transform.position = tgt + new Vector2(wob, 0f);
            _grip.transform.localScale = Vector3.one * (1.5f + 1.5f * t);
            _grip.color = new Color(1f, 0.75f - 0.3f * t, 0.3f, 0.35f + 0.45f * t);
            Fx.PlaceLine(_tether, me, tgt + new Vector2(wob, 0f), 0.08f + 0.12f * t);
            _tether.color = new Color(1f, 0.85f - 0.4f * t, 0.45f, 0.3f + 0.5f * t);
        }

        private void OnDestroy()
        {
            if (_ring != null) Object.Destroy(_ring.gameObject);
            if (_grip != null) Object.Destroy(_grip.gameObject);
            if (_tether != null) Object.Destroy(_tether.gameObject);
            if (_creak != null) Object.Destroy(_creak.gameObject);
            Catapult me;
            // Removes the map entry only if it still refers to this component, so a replacement
            // made by Ensure stays registered.
            if (_p != null && ByPlayer.TryGetValue(_p.playerID, out me) && me == this) ByPlayer.Remove(_p.playerID);
        }
    }
}
