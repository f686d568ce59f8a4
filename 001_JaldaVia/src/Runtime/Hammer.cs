/*
 * Runs the Kinetic Hammer as one component per player, registered in a static table keyed by
 * player ID. Update removes the component once the player is gone or lacks the hammer, lets only
 * the owning client read input and deal damage, and has every client draw the rig. Input moves the
 * hammer from Idle to Wind on press, through Swing to Recover on release, and back to Idle when
 * the cool-down ends, with RPCs telling the other clients. An airborne swing arms a short window
 * in which landing sends a quake. ShowWind, ShowSwing and ShowHit set the state and times that
 * Draw animates from.
 */
using System.Collections.Generic;
using JaldaVia.Core;
using HarmonyLib;
using UnboundLib;
using UnityEngine;

namespace JaldaVia.Runtime
{
    /// Kinetic Hammer is not a bullet: it is a swing fired from where the melee would be. Hold and release
    /// to wind up, tap for a quick one. Damage scales with how long you held it and how fast you were
    /// moving.
    internal sealed class Hammer : MonoBehaviour
    {
        /// <summary>
        /// Seconds of holding needed for full charge. Charge is the held time over this, clamped to
        /// 0..1, so a 0.3 s hold gives 0.4.
        /// </summary>
        internal const float MaxWind = 0.75f;
        /// <summary>
        /// Reference attack speed: RecoveryFor divides by it, and falls back to it when the gun is
        /// missing or reports 0.001 or less.
        /// </summary>
        internal const float BaseAttackSpeed = 0.3f;

        // The base cool-down after a swing.
        internal const float Recovery = 1f;
        /// <summary>
        /// In world units; the same reach limits enemy hits, the forward ground ray and the terrain
        /// capsule.
        /// </summary>
        internal const float Reach = 3.2f;
        /// <summary>
        /// Half-angle either side of the aim. With 90 degrees the cosine is about zero, so any
        /// target whose direction has a non-negative dot with the aim passes, which covers the
        /// whole front half.
        /// </summary>
        internal const float Arc = 90f;
        internal const float SwingTime = 0.12f;
        // An airborne swing still quakes if the player lands within this long after the release.
        internal const float QuakeWindow = 0.4f;
        // The share of the swing's damage that the quake deals.
        internal const float QuakeShare = 0.25f;
        internal const float QuakeRadius = 4.5f;
        internal const float TerrainPush = 6000f;

        /// <summary>
        /// Idle goes to Wind on press, Wind to Recover on release, and Recover to Idle once
        /// _recoverUntil passes.
        /// </summary>
        private enum State
        {
            Idle,
            Wind,
            Recover
        }

        /// <summary>
        /// Shared by all instances; OnDestroy removes an entry only while it still points at the
        /// dying instance.
        /// </summary>
        private static readonly Dictionary<int, Hammer> ByPlayer = new Dictionary<int, Hammer>();
        private float _quakeDamage;
        private float _quakeRadius;
        private Player _p;
        private State _state = State.Idle;
        private float _windStart;
        private float _recoverUntil;
        private GameObject _rig;
        private SpriteRenderer _handle;
        private SpriteRenderer _head;
        /// <summary>
        /// -99 puts the last swing, hit and quake window far in the past, so nothing animates or
        /// fires at start. A _quakeUntil of zero or less means no quake is armed.
        /// </summary>
        private float _swingAt = -99f;
        private float _quakeUntil = -99f;
        private Vector2 _aim = Vector2.right;
        private float _hitAt = -99f;
        private float _hitPower;
        private float _nextEmber;
        private SpriteRenderer _glow;

        /// <summary>
        /// Does nothing if the player already has a hammer. An entry whose component was destroyed
        /// compares equal to null under Unity's ==, so a fresh hammer replaces it.
        /// </summary>
        internal static void Ensure(Player p)
        {
            if (p == null)
            {
                return;
            }
            if (ByPlayer.ContainsKey(p.playerID) && ByPlayer[p.playerID] != null)
            {
                return;
            }
            Hammer h = p.gameObject.AddComponent<Hammer>();
            h._p = p;
            h.Build();
            ByPlayer[p.playerID] = h;
        }

        internal static Hammer Of(Player p)
        {
            Hammer h;
            if (p != null && ByPlayer.TryGetValue(p.playerID, out h))
            {
                return h;
            }
            return null;
        }

        /// <summary>
        /// Resets every live hammer to Idle with no cool-down and no armed quake, keeping the
        /// components and their rigs.
        /// </summary>
        internal static void ClearAll()
        {
            foreach (Hammer h in ByPlayer.Values)
            {
                if (h != null)
                {
                    h._state = State.Idle;
                    h._recoverUntil = 0f;
                    h._quakeUntil = -99f;
                }
            }
        }

        /// <summary>
        /// The rig is never parented to the player, so OnDestroy has to destroy it. The glow starts
        /// fully transparent.
        /// </summary>
        private void Build()
        {
            // The hammer is drawn on its own rig, which follows the player's body each frame.
            _rig = new GameObject("CGC_Hammer");
            _glow = Fx.MakeSprite("glow", Fx.Glow, new Color(1f, 0.6f, 0.2f, 0f), 7);
            _glow.transform.SetParent(_rig.transform, false);
            _handle = Fx.MakeSprite("handle", Fx.Pixel, new Color(0.45f, 0.3f, 0.18f, 1f), 8);
            _handle.transform.SetParent(_rig.transform, false);
            _head = Fx.MakeSprite("head", Fx.Pixel, new Color(0.62f, 0.64f, 0.7f, 1f), 9);
            _head.transform.SetParent(_rig.transform, false);
        }

        private void OnDestroy()
        {
            if (_rig != null)
            {
                Destroy(_rig);
            }
            Hammer cur;
            if (_p != null && ByPlayer.TryGetValue(_p.playerID, out cur) && cur == this)
            {
                ByPlayer.Remove(_p.playerID);
            }
        }

        /// <summary>
        /// Power is clamped to 0.3..2 (3 becomes 2) and scales a hit flash that Draw fades out over
        /// 0.6 s.
        /// </summary>
        internal void ShowHit(float power)
        {
            _hitAt = Time.time;
            _hitPower = Mathf.Clamp(power, 0.3f, 2f);
        }

        internal void ShowWind()
        {
            _state = State.Wind;
            _windStart = Time.time;
            Sfx.Play(Sfx.HammerWind, 0.5f);
        }

        /// <summary>
        /// Puts the hammer into Recover with the fixed Recovery cool-down rather than the gun-based
        /// one that Swing uses. The second sound argument rises from 0.5 to 0.8 with charge.
        /// </summary>
        internal void ShowSwing(Vector2 aim, float charge, float momentum)
        {
            _aim = aim.sqrMagnitude > 0.01f ? aim.normalized : Vector2.right;
            _swingAt = Time.time;
            _state = State.Recover;
            _recoverUntil = Time.time + Recovery;
            Sfx.Play(Sfx.HammerSwing, 0.5f + 0.3f * charge);
        }

        /// <summary>
        /// The order matters. The component first removes itself, and OnDestroy then clears the rig
        /// and the table entry. Next, a dead player's rig is hidden and any wind-up is dropped.
        /// Only the owner drives, but every client draws.
        /// </summary>
        private void Update()
        {
            if (_p == null)
            {
                Destroy(this);
                return;
            }
            if (!Loadout.Has(_p, Weapon.KineticHammer))
            {
                Destroy(this);
                return;
            }
            bool alive = Util.Alive(_p);
            if (_rig != null)
            {
                _rig.SetActive(alive);
            }
            if (!alive)
            {
                _state = State.Idle;
                return;
            }
            if (Util.IsMine(_p))
            {
                Drive();
            }
            Draw();
        }

        private void Drive()
        {
            bool firing = Controls.FireHeld(_p);
            // Recover ends before the press check, so a held button winds again in the same frame
            // the cool-down ends.
            if (_state == State.Recover && Time.time >= _recoverUntil)
            {
                _state = State.Idle;
            }

            if (_state == State.Idle && firing && Time.time >= _recoverUntil)
            {
                NetworkingManager.RPC(typeof(Moves), nameof(Moves.RPCA_HammerWind), _p.playerID);
                _state = State.Wind;
                _windStart = Time.time;
            }
            else if (_state == State.Wind && !firing)
            {
                // Release: a 0.6 s hold gives charge 0.8, and anything past 0.75 s gives 1.
                Swing(Mathf.Clamp01((Time.time - _windStart) / MaxWind));
            }

            // After an airborne swing, the quake goes off where the player lands within the window.
            if (_quakeUntil > 0f && Time.time <= _quakeUntil)
            {
                // A 1.2-unit ray down. Ground that is not a player fires the quake once and
                // disarms it. If the window runs out first, no quake is sent.
                RaycastHit2D g = Physics2D.Raycast(_p.transform.position, Vector2.down, 1.2f, Util.GroundMask);
                if (g && g.collider != null && Util.PlayerFromCollider(g.collider) == null)
                {
                    _quakeUntil = -99f;
                    NetworkingManager.RPC(typeof(Moves), nameof(Moves.RPCA_HammerQuake),
                        _p.playerID, g.point.x, g.point.y, _quakeDamage, _quakeRadius);
                }
            }
        }

        /// <summary>
        /// Resolves one swing on the owning client. It announces the swing, starts the cool-down
        /// and arms a quake if airborne. It then damages and pushes enemies and terrain, and places
        /// the hazards the loadout carries.
        /// </summary>
        private void Swing(float charge)
        {
            Gun gun = Util.GunOf(_p);
            Vector2 aim = Util.AimDirection(gun);
            if (aim.sqrMagnitude < 0.01f)
            {
                aim = Vector2.right;
            }
            aim.Normalize();
            Vector2 me = _p.transform.position;

            // Momentum bonus: full at 25 units per second.
            float momentum = Mathf.Clamp01(Motion.Velocity(_p).magnitude / 25f);
            // The swing is announced before any damage is done. A speed of 10 gives momentum 0.4.
            NetworkingManager.RPC(typeof(Moves), nameof(Moves.RPCA_HammerSwing),
                _p.playerID, aim.x, aim.y, charge, momentum);
            _state = State.Recover;
            _recoverUntil = Time.time + RecoveryFor(gun);

            // No ground within 1.3 below, or only a player there, counts as airborne and arms the
            // quake window; a grounded swing never quakes.
            RaycastHit2D ground = Physics2D.Raycast(me, Vector2.down, 1.3f, Util.GroundMask);
            if (!ground || ground.collider == null || Util.PlayerFromCollider(ground.collider) != null)
            {
                _quakeUntil = Time.time + QuakeWindow;
            }

            Weapon w = Loadout.Of(_p);
            // Damage scales with the gun's bullet damage.
            float hostDamage = Util.BulletDamage(gun);
            // Example with bullet damage 55, charge 1 and momentum 0.5: 55×1.25×1.4 = 96.25 plus
            // 55×0.75×0.5 = 20.625, giving 116.875. Knock is (3500 + 2750) × 1.5 = 9375.
            float damage = hostDamage * 1.25f * (1f + 0.4f * charge) + hostDamage * 0.75f * momentum;
            float knock = (3500f + 5500f * momentum) * (1f + 0.5f * charge);
            // In the same example, quake damage is about 29.2 and the radius is 4.5 × 1.3 × 1 =
            // 5.85. The damage factor caps at 2, reached at bullet damage 220.
            _quakeDamage = damage * QuakeShare;
            _quakeRadius = QuakeRadius * (0.8f + 0.5f * charge)
                * Mathf.Clamp(Mathf.Sqrt(hostDamage / 55f), 0.7f, 2f);

            bool struck = false;
            if (PlayerManager.instance != null)
            {
                foreach (Player other in PlayerManager.instance.players)
                {
                    if (!Util.Alive(other) || !Util.IsEnemy(_p, other))
                    {
                        continue;
                    }
                    Vector2 to = (Vector2)other.transform.position - me;
                    // Enemies beyond Reach or outside the cone are skipped. One within 0.1 of the
                    // swinger skips the angle test and is always hit.
                    if (to.magnitude > Reach || (to.sqrMagnitude > 0.01f &&
                        Vector2.Dot(aim, to.normalized) < Mathf.Cos(Arc * Mathf.Deg2Rad)))
                    {
                        continue;
                    }
                    struck = true;
                    Util.Damage(other, damage, me, _p);
                    // The push blends the aim, the direction away from the swinger and a little
                    // lift.
                    Vector2 push = (aim * 0.7f + to.normalized * 0.3f + Vector2.up * 0.2f).normalized;
                    Util.Push(other, push * knock, 0.6f);
                    // The hit is sent as the flash, next to the head. The damage above is the authority.
                    NetworkingManager.RPC(typeof(Moves), nameof(Moves.RPCA_HammerStrike),
                        _p.playerID, other.transform.position.x, other.transform.position.y, charge + momentum);

                    // With Lightning Arc, each struck enemy chains to at most one more target,
                    // which takes the damage times LightningMultiplier.
                    if ((w & Weapon.LightningArc) != 0)
                    {
                        Player next = Payload.ChainTarget(_p, other, other.transform.position);
                        if (next != null)
                        {
                            Util.Damage(next, damage * (float)Rules.LightningMultiplier, other.transform.position, _p);
                            NetworkingManager.RPC(typeof(Net), nameof(Net.RPCA_Arc),
                                other.transform.position.x, other.transform.position.y,
                                next.transform.position.x, next.transform.position.y);
                        }
                    }
                    if ((w & Weapon.GravityWell) != 0)
                    {
                        Net.SendSpawn(HazardKind.Well, _p, other.transform.position, Vector2.up, aim, hostDamage);
                    }
                }
            }

            // The terrain in the arc is pushed too.
            PushTerrain(me, aim, charge, momentum);

            // Where the swing meets ground dead ahead it flashes if no one was struck, and leaves the
            // hazards the loadout carries there.
            RaycastHit2D hit = Physics2D.Raycast(me, aim, Reach, Util.GroundMask);
            // Player colliders are ignored. Charges are placed with Mines or Remote Charges even
            // when someone was struck, but a ground well is placed only when nobody was, since
            // struck enemies already got one each.
            if (hit && hit.collider != null && Util.PlayerFromCollider(hit.collider) == null)
            {
                if (!struck)
                {
                    NetworkingManager.RPC(typeof(Moves), nameof(Moves.RPCA_HammerStrike),
                        _p.playerID, hit.point.x, hit.point.y, charge * 0.5f);
                }
                if ((w & (Weapon.Mines | Weapon.RemoteCharges)) != 0)
                {
                    Net.SendSpawn(HazardKind.Charge, _p, hit.point, hit.normal, aim, hostDamage);
                }
                if ((w & Weapon.GravityWell) != 0 && !struck)
                {
                    Net.SendSpawn(HazardKind.Well, _p, hit.point, hit.normal, aim, hostDamage);
                }
            }
        }

        // Cool-down scales with the gun's attack speed, clamped so it never goes near instant or too long.
        internal static float RecoveryFor(Gun gun)
        {
            // Example: attackSpeed 0.6 gives ratio 2 and a 2 s cool-down. 0.06 gives 0.2, which is
            // clamped to 0.35 s. No gun gives 1 s.
            float speed = gun != null && gun.attackSpeed > 0.001f ? gun.attackSpeed : BaseAttackSpeed;
            return Recovery * Mathf.Clamp(speed / BaseAttackSpeed, 0.35f, 2f);
        }

        /// <summary>
        /// Queries a capsule 4.8 long along the aim and 3.2 wide, centred 1.6 ahead; the -90 turns
        /// its vertical axis onto the aim. A failing query ends the push silently.
        /// </summary>
        private void PushTerrain(Vector2 me, Vector2 aim, float charge, float momentum)
        {
            Collider2D[] hits;
            try
            {
                hits = Physics2D.OverlapCapsuleAll(me + aim * Reach * 0.5f, new Vector2(Reach, 4.8f),
                    CapsuleDirection2D.Vertical, Mathf.Atan2(aim.y, aim.x) * Mathf.Rad2Deg - 90f);
            }
            catch
            {
                return;
            }
            if (hits == null)
            {
                return;
            }

            // Through one object once, or an object with several colliders would take several pushes.
            HashSet<object> done = new HashSet<object>();
            // Charge 1 and momentum 0.5 give 6000 × 1.6 × 1.5 = 14400.
            float power = TerrainPush * (1f + 0.6f * charge) * (1f + momentum);

            foreach (Collider2D c in hits)
            {
                if (c == null || Util.PlayerFromCollider(c) != null)
                {
                    continue;
                }
                Vector2 from = (Vector2)c.transform.position - me;
                // Anything behind the swing is left alone, unless it is right at the centre.
                if (from.sqrMagnitude > 0.01f && Vector2.Dot(aim, from.normalized) <
                    Mathf.Cos(Arc * Mathf.Deg2Rad) && from.magnitude > 1f)
                {
                    continue;
                }

                try
                {
                    var net = c.GetComponentInParent<NetworkPhysicsObject>();
                    if (net != null)
                    {
                        if (!done.Add(net))
                        {
                            continue;
                        }
                        // Ownership is requested before the push, which is angled slightly upward.
                        net.RequestOwnership(_p.data);
                        net.BulletPush((aim + Vector2.up * 0.25f).normalized * power,
                            c.transform.position, _p.data);
                        // The strike flashes on the object it just moved.
                        NetworkingManager.RPC(typeof(Moves), nameof(Moves.RPCA_HammerStrike),
                            _p.playerID, c.transform.position.x, c.transform.position.y, charge * 0.5f);
                        continue;
                    }
                    // Mass 2 gives 36, mass 0.3 is raised to 10 and mass 10 is capped at 120. The
                    // result is then multiplied by 1 + charge + momentum, which is at most 3.
                    Rigidbody2D body = c.attachedRigidbody;
                    // Only dynamic bodies are pushed; static and kinematic ones stay put.
                    if (body != null && body.bodyType == RigidbodyType2D.Dynamic && done.Add(body))
                    {
                        // The shove scales with the body's mass, within limits.
                        body.AddForce((aim + Vector2.up * 0.25f).normalized * Mathf.Clamp(body.mass * 18f, 10f, 120f)
                            * (1f + charge + momentum), ForceMode2D.Impulse);
                    }
                }
                catch
                {
                    // Pushing is cosmetic; a missed one is not worth a log line per swing.
                }
            }
        }

        /// <summary>
        /// Poses the rig on every client from the state and times. Angles are measured from the aim
        /// and mirrored by flip when aiming left.
        /// </summary>
        private void Draw()
        {
            if (_rig == null)
            {
                return;
            }
            Vector2 body = _p.transform.position;
            _rig.transform.position = new Vector3(body.x, body.y, 0f);
            // The owner draws its live aim; other clients use the aim from the last swing.
            Vector2 aim = Util.IsMine(_p) ? Util.AimDirection(Util.GunOf(_p)) : _aim;
            if (aim.sqrMagnitude < 0.01f)
            {
                aim = _aim;
            }
            aim.Normalize();
            float rot = Mathf.Atan2(aim.y, aim.x) * Mathf.Rad2Deg;
            float flip = aim.x >= 0f ? 1f : -1f;

            float angle = 0f;
            float sinceSwing = Time.time - _swingAt;
            float vibration = 0f;
            if (_state == State.Wind)
            {
                // Cocked back behind the body, shivering harder the longer it is held.
                float charge = Mathf.Clamp01((Time.time - _windStart) / MaxWind);
                // The hammer is cocked 60 to 130 degrees back, with a shiver of up to 3 degrees at
                // full charge.
                angle = rot + flip * (60f + 70f * charge) + Mathf.Sin(Time.time * 60f) * 3f * charge;
                vibration = 0.25f + 0.6f * charge;
            }
            else if (sinceSwing < SwingTime)
            {
                // The swing itself: the head sweeps through the arc.
                float t = sinceSwing / SwingTime;
                // Eased by t squared, the head sweeps from 130 to -50 degrees over SwingTime.
                angle = rot + flip * Mathf.Lerp(130f, -50f, t * t);
                vibration = 0.9f;
            }
            else if (_state == State.Recover)
            {
                // Follow-through while the cool-down runs.
                float t = Mathf.Clamp01((sinceSwing - SwingTime) / 0.25f);
                // Eases from -50 to -100 over 0.25 s, ending at the same angle as the idle rest
                // below.
                angle = rot + flip * Mathf.Lerp(-50f, -100f, t);
            }
            else
            {
                angle = rot - flip * 100f;
            }
            float rad = angle * Mathf.Deg2Rad;
            Vector2 dir = new Vector2(Mathf.Cos(rad), Mathf.Sin(rad));

            const float length = 1.8f;
            _handle.transform.localPosition = dir * (length * 0.5f + 0.2f);
            _handle.transform.localRotation = Quaternion.Euler(0f, 0f, angle);
            _handle.transform.localScale = new Vector3(length, 0.16f, 1f);

            _head.transform.localPosition = dir * (length + 0.25f);
            _head.transform.localRotation = Quaternion.Euler(0f, 0f, angle);
            _head.transform.localScale = new Vector3(0.65f, 1.05f, 1f);

            _glow.transform.localPosition = _head.transform.localPosition;

            // The glow is the strongest of a gentle idle pulse, the wind-up or swing, and the flash of a
            // recent hit. The head dims while the cool-down runs.
            float ready = 0.22f + 0.06f * Mathf.Sin(Time.time * 3f);
            // Falls from _hitPower to zero over 0.6 s after a hit. Since power can reach 2, the
            // flash can outshine the swing.
            float hitFlash = Mathf.Clamp01(1f - (Time.time - _hitAt) / 0.6f) * _hitPower;
            float glow = Mathf.Max(ready, Mathf.Max(vibration, hitFlash));
            _glow.transform.localScale = Vector3.one * (1.9f + 1.1f * glow);
            // After the sweep, the head is dimmed to 55% until the cool-down ends.
            float pale = _state == State.Recover && sinceSwing >= SwingTime ? 0.55f : 1f;
            _head.color = new Color(0.62f * pale + 0.3f * glow, 0.64f * pale + 0.15f * glow, 0.7f * pale, 1f);
            _glow.color = new Color(1f, 0.6f, 0.2f, 0.7f * glow);
            if (hitFlash > 0.05f && Time.time >= _nextEmber)
            {
                _nextEmber = Time.time + 0.05f;
                Perks.Sparks((Vector2)_rig.transform.position + (Vector2)_head.transform.localPosition, Vector2.up,
                    new Color(1f, 0.7f, 0.3f, 0.9f), 120f, 1f, 3f, 1, 0.5f, 0.05f, 6f);
            }
        }
    }
}
