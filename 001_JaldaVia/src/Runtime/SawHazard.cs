/*
 * Moves a saw hazard each frame in one of two modes: grounded, where it rolls along a surface
 * tangent, turns when a forward ray meets a wall and snaps onto the surface under it, or airborne,
 * where gravity bends its velocity until a ray finds a place to land. Init must run first to
 * register owner and damage, set the starting normal and tangent, and build the blade, hub and
 * looping sound. After each move it checks nearby players, hitting each at most once per quarter
 * second and dealing damage only on the authority. Five seconds after Born it shatters, and
 * falling below y = -250 removes it. RideFx keeps a static list of live instances, a wind loop and
 * a spark trail that points against its motion.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JaldaVia.Runtime
{
    /// <summary>A sawblade that rolls along the ground in the fire direction, bends around walls it runs
    /// into and rides the sides/ceiling; off an edge it flies until it lands again. A spinning saw loop
    /// keeps it audible.</summary>
    internal sealed class SawHazard : Hazard
    {
        /// <summary>
        /// Rolling speed along _tangent; every grounded frame clamps it to MinSpeed..MaxSpeed.
        /// </summary>
        private float _speed = 9f;
        private bool _grounded = true;              // false while flying off an edge
        private const float Gravity = 30f;
        private const float MinSpeed = 6f;
        private const float MaxSpeed = 20f;
        private const float Radius = 0.35f;
        /// <summary>
        /// _normal points away from the surface being ridden; _tangent is the direction of travel
        /// along that surface.
        /// </summary>
        private Vector2 _normal;
        private Vector2 _tangent;
        private Vector2 _airVel;
        private Transform _spin;
        /// <summary>
        /// Maps playerID to the Time.time of that player's last hit, for the 0.25 s per-player
        /// cooldown.
        /// </summary>
        private readonly Dictionary<int, float> _lastHit = new Dictionary<int, float>();
        internal AudioSource _sound;

        internal override HazardKind Kind
        {
            get { return HazardKind.Saw; }
        }

        internal bool Grounded
        {
            get { return _grounded; }
        }

        internal void Init(Player owner, float damage, Vector2 normal, Vector2 dir)
        {
            Register(owner, damage);
            _normal = normal;
            // Turning (x, y) into (y, -x) gives a perpendicular, so a floor normal (0, 1) gives
            // tangent (1, 0); if that points against the fire direction it is flipped, so firing
            // left gives (-1, 0).
            _tangent = new Vector2(normal.y, 0f - normal.x);
            if (Vector2.Dot(_tangent, dir) < 0f)
            {
                _tangent = -_tangent;
            }

            SpriteRenderer blade = Fx.MakeSprite("blade", Fx.Saw, Color.white, 5);
            blade.transform.SetParent(transform, false);
            blade.transform.localScale = Vector3.one * 0.9f;
            _spin = blade.transform;
            Color pc = Util.ColourOf(owner);
            SpriteRenderer hub = Fx.MakeSprite("hub", Fx.Disc, new Color(pc.r, pc.g, pc.b, 1f), 6);
            hub.transform.SetParent(transform, false);
            hub.transform.localScale = Vector3.one * 0.3f;

            // Circular-saw loop
            try
            {
                // If any sound setup step throws, the empty catch swallows it and the saw keeps
                // running with the visuals already built.
                _sound = Sfx.MakeSource(transform, "CGC_SawSound");
                _sound.clip = Sfx.SawLoop;
                _sound.loop = true;
                _sound.volume = 0.22f;
                _sound.Play();
                JaldaVia.Extras.Quiet.SawStarted(this);
                JaldaVia.Extras.Quiet.NoGameSound(GameSounds.FromCards(new[] { "Saw" }), transform.position);
            }
            catch
            {
            }
        }

        /// <summary>Ground for the saw: any hit on the ground layers that isn't a player.</summary>
        private static bool Solid(RaycastHit2D h)
        {
            // The RaycastHit2D bool conversion is false when the ray hit nothing.
            if (!h || h.collider == null)
            {
                return false;
            }
            if (Util.PlayerFromCollider(h.collider) != null)
            {
                return false;
            }
            return true;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            if (Time.time - Born > 5f)
            {
                Shatter();
                return;
            }
            // Spin rate in degrees per second is never below 360; at the starting speed of 9 it is
            // 720.
            _spin.Rotate(0f, 0f, -Mathf.Max(360f, _speed * 80f) * dt);

            Vector2 from = transform.position;
            int mask = Util.GroundMask;
            Vector2 next;
            if (_grounded)
            {
                // Adds gravity's share along the tangent, scaled by 0.6: zero on flat ground, and
                // climbing straight up (tangent (0, 1)) loses 18 per second.
                _speed += Vector2.Dot(Vector2.down * Gravity, _tangent) * dt * 0.6f;
                if (_speed < 0f)
                {
                    _tangent = -_tangent;
                    _speed = -_speed;
                }
                // Because the clamp floors speed at 6, a climb slows the saw but does not stop it;
                // the sign flip above only matters if one frame's loss exceeds the current speed.
                _speed = Mathf.Clamp(_speed, MinSpeed, MaxSpeed);
                float step = _speed * dt;
                // A wall ahead bends the line around into it
                RaycastHit2D ahead = Physics2D.Raycast(from, _tangent, 0.45f + step, mask);
                if (Solid(ahead))
                {
                    Vector2 wn = ahead.normal;
                    // The new tangent runs along the wall, oriented to agree with the old normal:
                    // rolling right on a floor with normal (0, 1) into a wall with normal (-1, 0)
                    // gives (0, 1), so the saw climbs.
                    Vector2 nt = new Vector2(wn.y, -wn.x);
                    if (Vector2.Dot(nt, _normal) < 0f)
                    {
                        nt = -nt;
                    }
                    _normal = wn;
                    _tangent = nt.normalized;
                }
                next = from + _tangent * step;
                // Stay planted on whatever it is riding now
                RaycastHit2D down = Physics2D.Raycast(next + _normal * 0.2f, -_normal, 0.9f, mask);
                if (Solid(down))
                {
                    Vector2 dn = down.normal;
                    // dt2 is a tangent, not a time step, flipped if needed so the saw keeps its
                    // current direction.
                    Vector2 dt2 = new Vector2(dn.y, -dn.x);
                    if (Vector2.Dot(dt2, _tangent) < 0f)
                    {
                        dt2 = -dt2;
                    }
                    _normal = dn;
                    _tangent = dt2.normalized;
                    next = down.point + dn * Radius;
                }
                else
                {
                    // Edge, gap or vanished floor: it takes off with its rolling velocity.
                    _grounded = false;
                    // On takeoff the rolling speed becomes the air velocity along the last
                    // tangent.
                    _airVel = _tangent * _speed;
                }
            }
            else
            {
                _airVel += Vector2.down * Gravity * dt;
                Vector2 step = _airVel * dt;
                // Casting Radius beyond the step lets the saw land before its centre passes into
                // the surface.
                RaycastHit2D hit = Physics2D.Raycast(from, step.normalized, step.magnitude + Radius, mask);
                if (Solid(hit))
                {
                    // Touchdown: snap back onto the surface it hit
                    _grounded = true;
                    _normal = hit.normal;
                    Vector2 nt = new Vector2(_normal.y, -_normal.x);
                    if (Vector2.Dot(nt, _airVel) < 0f)
                    {
                        nt = -nt;
                    }
                    _tangent = nt.normalized;
                    // Landing keeps 80% of the air velocity's part along the new tangent, but at
                    // least MinSpeed; a straight drop onto flat ground keeps only the horizontal
                    // part.
                    _speed = Mathf.Max(MinSpeed, Mathf.Abs(Vector2.Dot(_airVel, _tangent)) * 0.8f);
                    next = hit.point + _normal * Radius;
                    Spark.Emit(hit.point, _normal, new Color(1f, 0.8f, 0.4f, 1f));
                }
                else
                {
                    next = from + step;
                }
                // Only an airborne saw can fall this far, and it is removed without the shatter
                // effects.
                if (next.y < -250f)
                {
                    Remove();
                    return;
                }
            }
            transform.position = next;
            // Without a PlayerManager the saw still moves but hurts no one.
            if (PlayerManager.instance == null)
            {
                return;
            }
            foreach (Player other in PlayerManager.instance.players)
            {
                if (!Util.Alive(other) || !Util.CanHurt(Owner, other))
                {
                    continue;
                }
                // Radius squared times 16 is (4 × Radius) squared, so players within 1.4 units are
                // hit.
                if (((Vector2)other.transform.position - next).sqrMagnitude > Radius * Radius * 16f)
                {
                    continue;
                }
                float last;
                // Within 0.25 s of a player's last hit that player is skipped, so contact deals
                // damage about four times a second.
                if (_lastHit.TryGetValue(other.playerID, out last) && Time.time - last < 0.25f)
                {
                    continue;
                }
                _lastHit[other.playerID] = Time.time;
                Sfx.GameHit(Owner, other, next);
                Spark.Emit(next, ((Vector2)other.transform.position - next).normalized, new Color(1f, 0.3f, 0.3f, 1f));
                // Hit sound and sparks play on every client; only the authority applies damage, at
                // 40% of Damage per hit.
                if (Util.IsAuthority())
                {
                    Util.Damage(other, Damage * 0.4f, next, Owner);
                }
            }
        }

        /// <summary>Time-out doesn't just vanish: it disintegrates in a shatter burst.</summary>
        private void Shatter()
        {
            // Nine spark bursts, a flash and the shatter sound play at the saw's last position
            // before it is removed.
            Vector2 p = transform.position;
            for (int i = 0; i < 9; i++)
            {
                Spark.Emit(p, Vector2.up, new Color(0.85f, 0.87f, 0.9f, 1f),
                    Mathf.PI, 4f, 11f, 0.4f, 0.8f, 0.12f, 35f);
            }
            Fx.Burst(p, 1.1f, new Color(0.9f, 0.92f, 1f, 0.9f));
            Sfx.Play(Sfx.Shatter, 0.7f);
            Remove();
        }
    }

    /// <summary>Rides along with the object it is attached to: a travelling wind loop and a trail of
    /// orange sparks.</summary>
    internal sealed class RideFx : MonoBehaviour
    {
        /// <summary>
        /// Each RideFx adds itself in Start and removes itself in OnDestroy.
        /// </summary>
        internal static readonly List<RideFx> All = new List<RideFx>();

        private AudioSource _wind;
        private float _nextSpark;
        private Vector2 _last;

        private void Start()
        {
            All.Add(this);
            _last = transform.position;
            try
            {
                _wind = Sfx.MakeSource(transform, "ride");
                _wind.clip = Sfx.RideLoop;
                _wind.loop = true;
                _wind.volume = 0.45f;
                _wind.Play();
            }
            catch
            {
            }
        }

        private void Update()
        {
            Vector2 now = transform.position;
            Vector2 delta = now - _last;
            _last = now;
            // Emits at most once per 0.03 s, and only after moving more than 0.01 units since the
            // last frame; the sparks start 0.75 below and point opposite the motion.
            if (Time.time >= _nextSpark && delta.sqrMagnitude > 0.0001f)
            {
                _nextSpark = Time.time + 0.03f;
                Perks.Sparks(now + Vector2.down * 0.75f, -delta.normalized, new Color(1f, 0.85f, 0.4f, 1f),
                    20f, 3f, 8f, 1, 0.2f, 0.06f, 0f);
            }
        }

        private void OnDestroy()
        {
            All.Remove(this);
            // The GameObject holding the wind source is destroyed along with this component.
            if (_wind != null) Destroy(_wind.gameObject);
        }
    }
}
