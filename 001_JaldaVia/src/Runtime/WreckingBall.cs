/*
 * Keeps one ball-and-rope rig per player carrying the Wrecking Ball, registered by player ID
 * through Ensure and found with Of. On the owning client Update runs Simulate: a hang, out and
 * reel cycle with gravity, aim steering, wall bounce and a rope limit that tugs the player, then
 * Hits damages and knocks back enemies and Shield stops enemy projectiles, with state sent 25
 * times a second. Other clients blend toward values stored by Remote. Draw lays out links, ball
 * and speed smear on every client.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;
using UnboundLib;
using JaldaVia.Core;
using JaldaVia.Presentation;

namespace JaldaVia.Runtime
{
    // Wrecking Ball: a ball on a rope hanging from its owner, steered by aim. Fire releases it — a
    // forceful lob in your aim, with the rope paying out to 7.5 u before reeling back in.
    internal sealed class WreckingBall : MonoBehaviour
    {
        internal const float Length = 2.4f;        // hanging rope
        internal const float ThrowLength = 7.5f;   // rope pays out to here when released
        internal const float ThrowSpeed = 34f;     // forceful throw off the anchor
        internal const float OutTime = 1f;         // released, before it starts reeling back
        internal const float ReelSpeed = 16f;      // auto-retract speed back to the anchor
        internal const float BallRadius = 0.6f;
        internal const float Gravity = 38f;
        internal const float SteerSpring = 30f, SteerDamp = 1.5f, AirDrag = 0.25f, Bounce = 0.35f;
        internal const float HitSpeed = 7f, Tug = 0.3f, HitCooldown = 0.35f;

        private static readonly Dictionary<int, WreckingBall> ByPlayer = new Dictionary<int, WreckingBall>();

        /// <summary>
        /// Adds a ball only when none is registered for the ID or the registered one is destroyed;
        /// Build makes the rig before the entry is stored.
        /// </summary>
        internal static void Ensure(Player p)
        {
            WreckingBall b;
            if (ByPlayer.TryGetValue(p.playerID, out b) && b != null) return;
            b = p.gameObject.AddComponent<WreckingBall>();
            b._p = p;
            b.Build();
            ByPlayer[p.playerID] = b;
        }

        internal static WreckingBall Of(Player p)
        {
            WreckingBall b;
            return p != null && ByPlayer.TryGetValue(p.playerID, out b) ? b : null;
        }

        /// <summary>
        /// Puts every ball back to hanging at rope 2.4 and forgets hit times and blocked
        /// projectiles; clearing _placed makes the next Update snap the ball under its owner.
        /// </summary>
        internal static void ResetAll()
        {
            foreach (var b in ByPlayer.Values) if (b != null) { b._placed = false; b._state = State.Hang; b._length = Length; b._hitAt.Clear(); b._blocked.Clear(); }
        }

        internal Player Owner { get { return _p; } }
        internal Vector2 BallPosition { get { return _pos; } }
        internal Vector2 BallVelocity { get { return _vel; } }
        internal float Speed { get { return _vel.magnitude; } }
        internal float RopeLength { get { return _length; } }
        internal bool Thrown { get { return _state != State.Hang; } }

        // --- members ---
        private Player _p;
        private float _length = Length;
        private State _state = State.Hang;
        private Vector2 _pos, _vel;
        private Vector2 _targetPos, _targetVel;
        private float _outUntil, _nextSync;
        private bool _placed, _haveTarget, _fireWasHeld;
        private float _lastClang = -99f;
        private readonly Dictionary<int, float> _hitAt = new Dictionary<int, float>();
        private readonly HashSet<ProjectileHit> _blocked = new HashSet<ProjectileHit>();
        private GameObject _rig;
        private SpriteRenderer _ball, _shine, _smear;
        private readonly List<SpriteRenderer> _links = new List<SpriteRenderer>();
        private float _lastSwish = -99f;

        private void Build()
        {
            _rig = new GameObject("CGC_WreckingBall");
            for (int i = 0; i < 12; i++)
            {
                var l = Fx.MakeSprite("link", Fx.Ring, new Color(0.35f, 0.36f, 0.4f, 1f), 7);
                l.transform.SetParent(_rig.transform, false); l.transform.localScale = Vector3.one * 0.22f;
                _links.Add(l);
            }
            _smear = Fx.MakeSprite("smear", Fx.Glow, new Color(1f, 1f, 1f, 0f), 7);
            _smear.transform.SetParent(_rig.transform, false);
            _ball = Fx.MakeSprite("ball", Fx.Disc, new Color(0.2f, 0.21f, 0.24f, 1f), 8);
            _ball.transform.SetParent(_rig.transform, false);
            _ball.transform.localScale = Vector3.one * BallRadius * 2f;
            _shine = Fx.MakeSprite("shine", Fx.Disc, new Color(0.7f, 0.72f, 0.78f, 0.8f), 9);
            _shine.transform.SetParent(_rig.transform, false);
            _shine.transform.localScale = Vector3.one * BallRadius * 0.55f;
        }

        private void OnDestroy()
        {
            if (_rig != null) UnityEngine.Object.Destroy(_rig);
            WreckingBall b;
            if (_p != null && ByPlayer.TryGetValue(_p.playerID, out b) && b == this) ByPlayer.Remove(_p.playerID);
        }

        /// <summary>
        /// Stores the latest owner state; non-owners extrapolate and blend toward it in Update.
        /// </summary>
        internal void Remote(Vector2 pos, Vector2 vel, float length)
        {
            _targetPos = pos; _targetVel = vel; _length = length; _haveTarget = true;
        }

        private void Update()
        {
            if (_p == null) { UnityEngine.Object.Destroy(this); return; }
            // Dropping the weapon from the loadout destroys the component, and OnDestroy then
            // destroys the rig.
            if (!Loadout.Has(_p, Core.Weapon.WreckingBall)) { UnityEngine.Object.Destroy(this); return; }
            bool alive = Util.Alive(_p);
            _rig.SetActive(alive);

            Vector2 anchor = _p.transform.position;
            // While the owner is dead, or on the first frame after a reset, the ball sits 2.4
            // units below the anchor with no velocity; _placed follows alive, so this repeats
            // every dead frame.
            if (!alive || !_placed) { _pos = anchor + Vector2.down * Length; _vel = Vector2.zero; _placed = alive; _state = State.Hang; _length = Length; if (!alive) return; }

            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            if (Util.IsMine(_p)) Simulate(anchor, dt);
            else if (_haveTarget)
            {
                // Non-owners move the target by its velocity and close 15 × dt of the gap, about a
                // quarter per frame at 60 fps.
                _targetPos += _targetVel * dt;
                _pos = Vector2.Lerp(_pos, _targetPos, Mathf.Clamp01(dt * 15f));
                _vel = _targetVel;
            }
            Draw(anchor);
        }

        private void Simulate(Vector2 anchor, float dt)
        {
            Vector2 pVel = Motion.Velocity(_p);
            Vector2 aim = Util.AimDirection(Util.GunOf(_p));
            if (aim.sqrMagnitude < 0.01f) aim = Vector2.right;
            aim.Normalize();

            bool held = Controls.FireHeld(_p);
            // A throw needs fire to go from released to held while hanging, so keeping fire held
            // does not throw again after the ball returns.
            if (held && !_fireWasHeld && _state == State.Hang)
            {
                _state = State.Out; _outUntil = Time.time + OutTime; _length = ThrowLength;
                _vel = aim * ThrowSpeed + pVel;
                NetworkingManager.RPC(typeof(Arsenal), "RPCA_BallThrow", _p.playerID);
            }
            _fireWasHeld = held;
            // Once the out time has passed, start reeling back in.
            if (_state == State.Out && Time.time >= _outUntil) _state = State.Reel;

            if (_state == State.Reel)
            {
                float d = (_pos - anchor).magnitude;
                // The rope snaps down to the ball's distance if shorter, then shrinks 16 per
                // second, never below 2.4: a ball 6 units out becomes 5.73 on a 60 fps frame and
                // hangs again after about 0.22 s; 2.41 sits just above that floor.
                _length = Mathf.Max(Length, Mathf.Min(_length, d) - ReelSpeed * dt);
                if (_length <= 2.41f) { _length = Length; _state = State.Hang; }
            }

            Vector2 acc = Vector2.down * Gravity;
            if (_state == State.Hang)
            {
                Vector2 desired = anchor + aim * _length;
                // While hanging, a spring of 30 pulls toward the point one rope length along aim,
                // damped by velocity relative to the player so the ball keeps up with a running
                // owner.
                acc += (desired - _pos) * SteerSpring - (_vel - pVel) * SteerDamp;
            }
            if (_state == State.Reel)
            {
                // Active pull home while reeling; floor collisions still apply along the way.
                acc += (anchor - _pos).normalized * ReelSpeed * 3f;
            }
            _vel += acc * dt;
            _vel *= 1f - AirDrag * dt;

            // Collide first so the rope can never pull it through a wall.
            Vector2 np = _pos + _vel * dt;
            // The sweep covers this step plus the ball radius, pointing down when the ball does
            // not move.
            var seg = Physics2D.Raycast(_pos, (np - _pos).sqrMagnitude > 1e-8f ? (np - _pos).normalized : Vector2.down,
                (np - _pos).magnitude + BallRadius, Util.GroundMask);
            if (seg && seg.collider != null && Util.PlayerFromCollider(seg.collider) == null)
            {
                Vector2 n = seg.normal;
                float vn = Vector2.Dot(_vel, n);
                if (vn < 0f)
                {
                    // A clang is sent only for impacts faster than 8 into the surface, at most one
                    // per 0.15 s.
                    if (-vn > 8f && Time.time - _lastClang > 0.15f)
                    { _lastClang = Time.time; NetworkingManager.RPC(typeof(Arsenal), "RPCA_BallClang", seg.point.x, seg.point.y, n.x, n.y, -vn); }
                    // Reflects the inward speed with restitution 0.35: -20 along the normal
                    // becomes +7; the next line then removes 15% of the sliding part.
                    _vel -= (1f + Bounce) * vn * n;
                    _vel -= (_vel - Vector2.Dot(_vel, n) * n) * 0.15f;
                }
                np = seg.point + n * BallRadius;
            }

            Vector2 off = np - anchor;
            float dist = off.magnitude;
            // Past the rope length the ball is put back on the circle of that radius around the
            // anchor.
            if (dist > _length && dist > 1e-3f)
            {
                Vector2 r = off / dist;
                np = anchor + r * _length;
                float vOut = Vector2.Dot(_vel - pVel, r);
                // Outward speed relative to the player is taken off the ball and 0.3 of it is
                // given to the player along the rope, so an outward 10 tugs the player 3 toward
                // the ball.
                if (vOut > 0f) { _vel -= r * vOut; Motion.SetVelocity(_p, pVel + r * vOut * Tug); }
            }
            _pos = np;

            Hits();
            Shield();

            // Hits and Shield run only here, so only the owning client applies hits and blocks.
            if (Time.time >= _nextSync)
            {
                _nextSync = Time.time + 0.04f;
                NetworkingManager.RPC(typeof(Arsenal), "RPCA_Ball", _p.playerID, _pos.x, _pos.y, _vel.x, _vel.y, _length);
            }
        }

        private void Hits()
        {
            if (PlayerManager.instance == null) return;
            Core.Weapon w = Loadout.Of(_p);
            float bullet = Util.BulletDamage(Util.GunOf(_p));
            var list = PlayerManager.instance.players;
            for (int i = 0; i < list.Count; i++)
            {
                var e = list[i];
                if (!Util.Alive(e) || !Util.IsEnemy(_p, e)) continue;
                if (((Vector2)e.transform.position - _pos).magnitude > BallRadius + 0.8f) continue;
                float closing = (_vel - Motion.Velocity(e)).magnitude;
                if (closing < HitSpeed) continue;
                float last;
                if (_hitAt.TryGetValue(e.playerID, out last) && Time.time - last < HitCooldown) continue;
                _hitAt[e.playerID] = Time.time;
                // Damage scales bullet damage by 0.35 + 0.07 × closing, capped at 3: closing 7
                // gives 0.84×, 20 gives 1.75×, the cap is near 38.
                float dmg = bullet * Mathf.Min(3f, 0.35f + 0.07f * closing);
                Util.Damage(e, dmg, _pos, _p);
                // Knockback follows ball travel tilted up, force 2500 + 300 × closing, 8500 at
                // closing 20; the ball then loses 30% of its speed.
                Util.Push(e, (_vel.normalized + Vector2.up * 0.25f).normalized * (2500f + 300f * closing), 0.6f);
                _vel *= 0.7f;
                NetworkingManager.RPC(typeof(Moves), "RPCA_HammerHit", e.transform.position.x, e.transform.position.y, Mathf.Min(1.5f, closing / 20f));
                if ((w & Core.Weapon.LightningArc) != 0)
                {
                    var t = Payload.ChainTarget(_p, e, e.transform.position);
                    if (t != null)
                    {
                        // The chained target takes 0.6× the hit damage.
                        Util.Damage(t, dmg * 0.6f, e.transform.position, _p);
                        NetworkingManager.RPC(typeof(Net), "RPCA_Arc", e.transform.position.x, e.transform.position.y, t.transform.position.x, t.transform.position.y);
                    }
                }
            }
        }

        private void Shield()
        {
            var bullets = UnityEngine.Object.FindObjectsOfType<ProjectileHit>();
            for (int i = 0; i < bullets.Length; i++)
            {
                var b = bullets[i];
                if (b == null || b.ownPlayer == null || b.ownPlayer == _p || !Util.IsEnemy(_p, b.ownPlayer) || _blocked.Contains(b)) continue;
                if (b.transform.localScale.sqrMagnitude < 1e-4f) continue;
                if (((Vector2)b.transform.position - _pos).magnitude > BallRadius + 0.25f) continue;
                _blocked.Add(b);
                var view = b.GetComponent<PhotonView>();
                // Networked projectiles go to an absorb RPC by view ID; others are stopped locally
                // by zeroing damage multiplier, scale and velocity.
                if (view != null) NetworkingManager.RPC(typeof(Bipolar), "RPCA_Absorb", view.ViewID);
                else
                {
                    b.dealDamageMultiplierr = 0f;
                    b.transform.localScale = Vector3.zero;
                    var m = b.GetComponent<MoveTransform>();
                    if (m != null) m.velocity = Vector3.zero;
                }
                Vector2 dir = (Vector2)b.transform.position - _pos;
                Vector2 n = dir.sqrMagnitude > 1e-3f ? dir.normalized : Vector2.up;
                NetworkingManager.RPC(typeof(Arsenal), "RPCA_BallClang", b.transform.position.x, b.transform.position.y, n.x, n.y, 12f);
            }
        }

        private void Draw(Vector2 anchor)
        {
            Vector2 ballP = _pos;
            // The rig stays at the origin so the local positions set below are world positions.
            _rig.transform.position = new Vector3(0f, 0f, 0f);
            float dist = (ballP - anchor).magnitude;
            float sag = Mathf.Max(0f, _length - dist) * 0.45f;
            for (int i = 0; i < _links.Count; i++)
            {
                float f = (i + 1f) / (_links.Count + 1f);
                // Links are spaced evenly and dropped by the parabola 4f(1 - f), peaking mid-rope:
                // with rope 2.4 and ball 1.4 away, sag is 0.45 and the sixth link (f = 6/13) drops
                // about 0.45.
                Vector2 p = Vector2.Lerp(anchor, ballP, f) + Vector2.down * sag * 4f * f * (1f - f);
                _links[i].transform.localPosition = p;
            }
            _ball.transform.localPosition = ballP;
            _shine.transform.localPosition = ballP + new Vector2(-0.2f, 0.2f);

            float speed = Speed;
            _smear.transform.localPosition = ballP;
            _smear.transform.localScale = Vector3.one * (1.4f + speed * 0.04f);
            // The smear is invisible up to speed 6 and reaches 0.35 alpha at 26.
            _smear.color = new Color(1f, 1f, 1f, Mathf.Clamp01((speed - 6f) / 20f) * 0.35f);

            // Above speed 17 a swish plays at most every 0.7 s, with volume 0.12 + 0.008 × speed
            // up to 0.4 and pitch from 0.85 to 1.15 by speed 40.
            if (speed > 17f && Time.time - _lastSwish > 0.7f)
            {
                _lastSwish = Time.time;
                Sfx.PlayPitched(Sfx.BallSwish, Mathf.Clamp(0.12f + speed * 0.008f, 0.12f, 0.4f), 0.85f + Mathf.Clamp01(speed / 40f) * 0.3f);
            }
        }
        private enum State { Hang, Out, Reel }
    }
}
