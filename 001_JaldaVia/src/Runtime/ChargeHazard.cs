/*
 * Drives a placed explosive charge from placement to detonation. Init builds its sprites, decides
 * whether it sticks where it landed or rolls loose, and schedules the first beep at arming time.
 * Each frame, Update moves it with its supporting collider, rolls loose charges, and blinks and
 * beeps the light. On the authority, proximity charges also send a consume RPC when the fuse runs
 * out or an enemy comes near. Explode is the one-shot finish that deals blast damage and removes
 * the charge, guarded by _done.
 */
using UnboundLib;
using UnityEngine;

namespace JaldaVia.Runtime
{
    internal sealed class ChargeHazard : Hazard
    {
        internal const float Radius = 0.25f;

        private SpriteRenderer _body, _light;
        internal bool Proximity, Remote;
        private bool _done, _requested;
        private float _nextBeep;

        internal override HazardKind Kind { get { return HazardKind.Charge; } }
        /// <summary>
        /// A charge becomes armed 0.4 s after Born and stops counting as armed once it has
        /// exploded.
        /// </summary>
        internal bool Armed { get { return !_done && Time.time - Born >= 0.4f; } }
        private float Fuse { get { return 15f; } }

        internal bool Stuck { get { return _stuck; } }
        internal bool AtRest { get { return _atRest; } }

        /// <summary>
        /// The body is orange only for a remote charge without proximity; every other combination
        /// is dark grey.
        /// </summary>
        internal void Init(Player owner, float damage, bool prox, bool remote, Vector2 normal, Vector2 incoming)
        {
            Register(owner, damage);
            Proximity = prox; Remote = remote;
            _body = Fx.MakeSprite("body", Fx.Disc,
                (!remote || prox) ? new Color(0.30f, 0.30f, 0.32f) : new Color(0.95f, 0.55f, 0.10f), 5);
            _body.transform.SetParent(transform, false);
            _body.transform.localScale = Vector3.one * 0.55f;
            _light = Fx.MakeSprite("light", Fx.Disc, Color.red, 6);
            _light.transform.SetParent(transform, false);
            _light.transform.localScale = Vector3.one * 0.22f;
            var col = Util.ColourOf(owner);
            var ring = Fx.MakeSprite("ownerRing", Fx.Ring, new Color(col.r, col.g, col.b, 0.95f), 6);
            ring.transform.SetParent(transform, false);
            ring.transform.localScale = Vector3.one * 0.72f;
            // The first beep is scheduled for the moment the charge arms.
            _nextBeep = Time.time + 0.4f;
            // Non-remote charges always stick. Remote ones stick only to surfaces whose normal has
            // y below 0.5, such as walls and ceilings. For example, with normal (0,1) the tangent
            // is (1,0), so an incoming (5,-3) leaves a sliding velocity of (1.5,0).
            _stuck = !Remote || normal.y < 0.5f;
            _atRest = _stuck;
            if (!_stuck)
            {
                Vector2 t = new Vector2(normal.y, -normal.x);
                _vel = t * Vector2.Dot(incoming, t) * 0.3f;
            }
            FindSupport(normal);
            Sfx.Play(Remote ? Sfx.ChargeClack : Sfx.MinePlant, 0.5f);
        }

        /// <summary>
        /// Casts from just outside the surface back through it, up to 0.65 units. A ground collider
        /// that is not part of a player becomes the support that Carry follows.
        /// </summary>
        private void FindSupport(Vector2 normal)
        {
            RaycastHit2D hit = Physics2D.Raycast((Vector2)transform.position + normal * 0.1f, -normal, 0.65f, Util.GroundMask);
            if (hit && hit.collider != null && Util.PlayerFromCollider(hit.collider) == null)
            {
                _support = hit.collider.transform;
                _supportLast = _support.position;
            }
        }

        // Moving ground carries resting charges with it.
        private void Carry()
        {
            if (_support == null) return;
            Vector2 now = _support.position;
            Vector2 delta = now - _supportLast;
            _supportLast = now;
            if (delta.sqrMagnitude > 0f) transform.position = (Vector2)transform.position + delta;
        }

        /// <summary>
        /// Non-proximity charges beep every 2 s. Proximity charges speed up as the 15 s fuse runs
        /// down. At age 9, left is 6, which gives 0.40 + 0.80 × 0.25 = 0.60 s. At age 13.5, left is
        /// 1.5, which gives 0.26 s.
        /// </summary>
        private float BeepGap(float age)
        {
            if (!Proximity) return 2f;
            float left = Fuse - age;
            if (left < 3f) return Mathf.Lerp(0.12f, 0.40f, left / 3f);
            return Mathf.Lerp(0.40f, 1.20f, Mathf.Clamp01((left - 3f) / (Fuse - 3f)));
        }

        private Vector2 _vel, _supportLast;
        private bool _stuck, _airborne, _atRest;
        private Transform _support;
        private const float Gravity = 28f;

        private static bool Solid(RaycastHit2D h) =>
            h && h.collider != null && Util.PlayerFromCollider(h.collider) == null;

        // Loose charges fall, slide along slopes and settle on flat ground; steep surfaces stick them.
        private void Roll(float dt)
        {
            Vector2 pos = transform.position;
            int mask = Util.GroundMask;

            // In flight, gravity is added and the ray is extended by Radius so the charge lands
            // before it reaches the surface. On landing, only half of the velocity along the
            // tangent is kept.
            if (_airborne)
            {
                _vel += Vector2.down * Gravity * dt;
                Vector2 step = _vel * dt;
                RaycastHit2D f = Physics2D.Raycast(pos, step.normalized, step.magnitude + Radius, mask);
                if (Solid(f))
                {
                    _airborne = false;
                    Vector2 s = f.normal;
                    Vector2 tang = new Vector2(s.y, -s.x);
                    _vel = tang * Vector2.Dot(_vel, tang) * 0.5f;
                    transform.position = f.point + s * Radius;
                    _support = f.collider.transform; _supportLast = _support.position;
                    if (s.y < 0.5f) { _stuck = true; _atRest = true; }
                    Sfx.Play(Sfx.ChargeClack, 0.3f);
                }
                else
                {
                    transform.position = pos + step;
                    // A charge that falls below y = -250 is removed.
                    if (pos.y < -250f) Remove();
                }
                return;
            }

            // If no ground lies within 0.6 units of a probe just above the centre, the charge
            // becomes airborne again.
            RaycastHit2D hit = Physics2D.Raycast(pos + Vector2.up * 0.10f, Vector2.down, 0.6f, mask);
            if (!Solid(hit)) { _airborne = true; _atRest = false; _support = null; return; }

            Vector2 n = hit.normal;
            Vector2 tangent = new Vector2(n.y, -n.x);
            if (_support != hit.collider.transform) { _support = hit.collider.transform; _supportLast = _support.position; }
            float along = Vector2.Dot(Vector2.down * Gravity, tangent);
            float vt = Vector2.Dot(_vel, tangent) + along * dt;
            // Damping is 1 - 3dt, about 0.95 per frame at 60 fps, and it is never allowed to go
            // negative.
            vt *= Mathf.Max(0f, 1f - 3.0f * dt);
            // A charge settles only when it is nearly still and the ground is almost flat, with
            // normal.y above 0.97.
            if (Mathf.Abs(vt) < 0.08f && n.y > 0.97f)
            { _vel = Vector2.zero; _atRest = true; }
            else { _vel = tangent * vt; _atRest = false; }

            Vector2 next = pos + _vel * dt;
            RaycastHit2D ahead = Physics2D.Raycast(pos, _vel.sqrMagnitude > 0f ? _vel.normalized : tangent,
                Radius + _vel.magnitude * dt, mask);
            // A steep face ahead reverses the velocity at 30 %, and the charge stays in place for
            // this frame.
            if (_vel.sqrMagnitude > 0f && Solid(ahead) && Mathf.Abs(ahead.normal.y) < 0.5f)
            { _vel = -_vel * 0.3f; next = pos; }

            // Snapping back onto the ground below keeps the charge at Radius from the surface on
            // slopes.
            RaycastHit2D snap = Physics2D.Raycast(next + Vector2.up * 0.20f, Vector2.down, 0.75f, mask);
            if (Solid(snap)) next = snap.point + snap.normal * Radius;
            transform.position = next;
        }

        private void Update()
        {
            // A null _light means Init has not run yet.
            if (_done || _light == null) return;
            float now = Time.time, age = now - Born;
            // Carry runs before Roll so that support movement and rolling add up within the same
            // frame.
            Carry();
            if (!_stuck) Roll(Time.deltaTime);
            // The light flashes for 0.08 s after each beep. _nextBeep minus the gap gives the time
            // of the last beep.
            bool flashing = Armed && now < _nextBeep - BeepGap(age) + 0.08f;
            _light.color = !Armed ? new Color(1f, 0.9f, 0.2f, 0.8f)
                         : flashing ? new Color(1f, 0.3f, 0.25f, 1f) : new Color(0.35f, 0, 0, 1f);
            if (Armed && now >= _nextBeep)
            {
                // first is true only for the beep that Init scheduled at Born + 0.4. Any
                // rescheduled beep lands at least 0.12 s later.
                bool first = _nextBeep <= Born + 0.4f + 0.001f;
                _nextBeep = now + BeepGap(age);
                if (Proximity) Sfx.Play(Sfx.Beep, 0.35f);
                else Sfx.Play(first ? Sfx.ChargeArm : Sfx.RemoteTick, !first ? 0.25f : 0.5f);
            }

            // Trigger checks run only on the authority and only until the first request.
            // Non-proximity charges are never triggered here.
            if (_requested || !Util.IsAuthority() || PlayerManager.instance == null) return;
            if (Proximity)
            {
                if (age >= Fuse) { Request(); return; }
                if (Armed)
                    foreach (var pl in PlayerManager.instance.players)
                        if (Util.Alive(pl) && Util.CanHurt(Owner, pl) &&
                            ((Vector2)pl.transform.position - (Vector2)transform.position).sqrMagnitude <= 1.3f * 1.3f)
                        { Request(); break; }
            }
        }

        /// <summary>
        /// _requested is set before the RPC so that later frames cannot send a second request.
        /// </summary>
        private void Request()
        {
            _requested = true;
            NetworkingManager.RPC(typeof(Net), "RPCA_Consume", OwnerId, transform.position.x, transform.position.y);
        }

        /// <summary>
        /// _done makes Explode idempotent. The blast has radius 2.8 and deals 1.25 × Damage.
        /// </summary>
        internal void Explode()
        {
            if (_done) return;
            _done = true;
            Fx.Burst(transform.position, 2.8f, new Color(1f, 0.45f, 0.10f, 0.95f));
            Sfx.Explosion(transform.position);
            PowderCloud.Scatter(transform.position, 2.8f);
            Hazards.BlastDamage(Owner, transform.position, 2.8f, Damage * 1.25f, true);
            Remove();
        }
    }
}
