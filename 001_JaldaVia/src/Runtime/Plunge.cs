/*
 * Implements a crouch-triggered downward dive with a blade for one player, along with a ground
 * node hazard, a coroutine host for static code, and a fading ring icon. Only the owning client
 * runs Drive: it decides when a dive starts and ends, sets velocity each frame, damages enemies in
 * a box below and cancels projectiles in a guard box. RPCs then make every peer start or stop the
 * blade visuals and play the hit, clang, landing and quake effects. Instances are found through
 * the static ByPlayer map keyed by playerID, which RPC handlers fill through Ensure before Of can
 * return them. NodeHazard arcs to the nearest chain target within range and deals damage only on
 * the authority.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;
using Photon.Pun;
using JaldaVia.Core;
using JaldaVia.Modes;

namespace JaldaVia.Runtime
{
    // Hold crouch in mid-air and you drive straight down under a blade, gaining speed past normal
    // gravity. Any enemy in your path takes a hit, and projectiles rising up through the blade are
    // stopped. Landing slams the ground with a shockwave around you.
    internal sealed class Plunge : MonoBehaviour
    {
        /// <summary>
        /// Owning player; Of and Ensure compare it against the looked-up Player so an entry left
        /// over for a reused id is treated as stale.
        /// </summary>
        internal Player _p;
        /// <summary>
        /// Set on the owner in Drive and on every peer in Begin via RPC; cleared only by Stop.
        /// </summary>
        internal bool _active;

        /// <summary>
        /// Current downward speed in units per second; Drive raises it only on the owner.
        /// </summary>
        private float _speed;
        private float _lockX;
        /// <summary>
        /// Blade growth factor from 0 to 1, reset in Begin; it rises 10 per second, so the blade
        /// reaches full length in 0.1 s.
        /// </summary>
        private float _shown;
        /// <summary>
        /// Time of the last Finish; starting at -99 keeps the cooldown check in Drive from blocking
        /// the first dive.
        /// </summary>
        internal float _endedAt = -99f;
        /// <summary>
        /// Set when a dive ends without landing, so crouch has to be released before another dive
        /// can start.
        /// </summary>
        private bool _needRelease;

        /// <summary>
        /// Player ids struck in the current dive, cleared at dive start, so each enemy is hit at
        /// most once per dive.
        /// </summary>
        private readonly HashSet<int> _hit = new HashSet<int>();

        /// <summary>
        /// Speeds are in units per second. Accel and MaxSpeed are both multiplied by
        /// PlungeFix.Scale in Drive; at scale 1, going from 55 to 110 takes (110-55)/120 ≈ 0.46 s.
        /// </summary>
        internal const float StartSpeed = 55f;
        internal const float Accel = 120f;                  // downward accel during the drive (past gravity)
        internal const float MaxSpeed = 110f;

        // ground slam (on landing)
        internal const float SlamRadius = 3f;
        /// <summary>
        /// The slam radius grows with landing speed: at 110 it is 3 + 0.025 × 110 = 5.75.
        /// </summary>
        internal const float SlamRadiusPerSpeed = 0.025f;
        /// <summary>
        /// Multiplier on the gun's bullet damage, passed to the quake hazard.
        /// </summary>
        internal const float SlamDamage = 0.8f;

        internal const float Rearm = 0.25f;
        internal const float HitWidth = 0.95f;              // horizontal strike half-width
        internal const float HitDepth = 2.1f;               // downward strike depth
        internal const float BlockWidth = 1.05f;            // horizontal guard half-width
        internal const float DamageBase = 0.5f;             // × the gun's bullet damage
        internal const float DamagePerSpeed = 0.025f;
        /// <summary>
        /// Strike scales this by 0.6 + speed/100, giving 6325 at 55 and 9350 at 110.
        /// </summary>
        internal const float Knock = 5500f;

        // visual — the blade hangs below the player
        private SpriteRenderer _blade;
        private SpriteRenderer _edge;
        private SpriteRenderer _guard;
        private SpriteRenderer _grip;
        private SpriteRenderer _tip;
        private SpriteRenderer _streakL;
        private SpriteRenderer _streakR;
        /// <summary>
        /// The looping wind source is created on the first Begin and reused for later dives.
        /// </summary>
        private AudioSource _wind;

        /// <summary>
        /// Static, so it outlives scenes; OnDestroy removes an entry only when that entry points at
        /// the instance being destroyed.
        /// </summary>
        internal static readonly Dictionary<int, Plunge> ByPlayer = new Dictionary<int, Plunge>();

        internal float Speed { get { return _speed; } }

        /// <summary>
        /// Registers a valid instance for p, reusing a component already on the player's object
        /// before adding one; a null player is ignored.
        /// </summary>
        internal static void Ensure(Player p)
        {
            if (p == null)
            {
                return;
            }
            Plunge q;
            // An entry counts as stale when its component was destroyed (Unity null) or it belongs
            // to another Player with the same id.
            if (!ByPlayer.TryGetValue(p.playerID, out q) || q == null || q._p != p)
            {
                q = p.gameObject.GetComponent<Plunge>() ?? p.gameObject.AddComponent<Plunge>();
                q._p = p;
                ByPlayer[p.playerID] = q;
            }
        }

        /// <summary>
        /// Never creates anything; callers that need an instance call Ensure first, as RPCA_Plunge
        /// does.
        /// </summary>
        internal static Plunge Of(Player p)
        {
            Plunge q;
            return p != null && ByPlayer.TryGetValue(p.playerID, out q) && q != null && q._p == p ? q : null;
        }
        internal static bool Active(Player p) { Plunge q = Of(p); return q != null && q._active; }

        // local-only clean-up: never RPC during a scene change (dictionaries are static and outlive a match)
        internal static void ClearAll()
        {
            // Calls Stop rather than Finish, so no RPC is sent and no slam happens; the entries
            // themselves stay in the map.
            foreach (Plunge q in ByPlayer.Values)
            {
                if (q != null)
                {
                    q.Stop();
                }
            }
        }

        // An enemy's hit passing up through the blade while you're driving it down: deflected by it.
        internal static bool Shields(Player victim, Vector2 damage)
        {
            // Near-zero damage vectors carry no direction, so they are never shielded.
            if (!Active(victim) || damage.sqrMagnitude < 1e-4f)
            {
                return false;
            }
            // True when the hit comes within 60° of straight up (y > |v|/2): (0,1) and (1,1) pass
            // (1 > 0.707), while (1,0.5) fails (0.5 < 0.559).
            return damage.y > damage.magnitude * 0.5f;
        }

        /// <summary>
        /// Runs on every peer each frame: clean-up when the player or the weapon is gone, death
        /// handling, the owner-only drive, then drawing.
        /// </summary>
        private void Update()
        {
            if (_p == null)
            {
                Destroy(this);
                return;
            }
            // The component removes itself once the loadout no longer has this weapon, stopping
            // any dive in progress first.
            if (!Loadout.Has(_p, Weapon.Plunge))
            {
                if (_active)
                {
                    Stop();
                }
                Destroy(this);
                return;
            }

            if (_active && !Util.Alive(_p))
            {
                // The owner ends the dive through Finish so every peer hears the end; other peers
                // only stop their local visuals.
                if (Util.IsMine(_p))
                {
                    Finish(false);
                }
                else
                {
                    Stop();
                }
                return;
            }

            if (Util.IsMine(_p) && Util.Alive(_p))
            {
                Drive();
            }

            // every peer draws it, from its own local state
            Draw();
        }

        private void Drive()
        {
            bool crouch = Movement.Crouching(_p);
            if (!_active)
            {
                // The ground probe reaches 0.3 past the normal reach, so a dive cannot start just
                // above the floor.
                bool air = !Movement.Ground(_p, Movement.GroundReach(_p) + 0.3f);
                // no drive while skating, under a ceiling, on stilts or riding — it needs clear air beneath
                bool clear = !Movement.IsSkating(_p) && !Movement.IsOnCeiling(_p) && !Stilts.Raised(_p) && GetComponent<Ride>() == null;
                if (!crouch)
                {
                    // Releasing crouch is what clears the lock set by a dive that ended without
                    // landing.
                    _needRelease = false;
                }
                // A dive needs crouch held, clear air, no pending release, and PlungeFix.Cooldown
                // elapsed since _endedAt.
                if (crouch && air && clear && !_needRelease && Time.time - _endedAt > JaldaVia.Extras.PlungeFix.Cooldown)
                {
                    _speed = StartSpeed;
                    _lockX = _p.transform.position.x;
                    _hit.Clear();
                    _active = true;
                    Motion.SetVelocity(_p, new Vector2(0f, -StartSpeed));
                    Motion.Grounded(_p);
                    Controls.Trace("Plunge: dive for player " + _p.playerID);
                    // Begin is not called here: the visuals and sound on each peer come from the
                    // RPCA_Plunge handler.
                    NetworkingManager.RPC(typeof(Plunge), "RPCA_Plunge", _p.playerID, true, _lockX, StartSpeed);
                }
                return;
            }

            // DRIVE
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            // The frame time above is capped at 0.05 s so a hitch cannot add a large jump; at
            // scale 1 and dt 0.016, speed goes from 55 to 56.92.
            _speed = Mathf.Min(MaxSpeed * JaldaVia.Extras.PlungeFix.Scale(this), _speed + Accel * JaldaVia.Extras.PlungeFix.Scale(this) * dt);
            Vector2 pos = _p.transform.position;
            // The horizontal velocity pulls back toward _lockX in proportion to the drift: a drift
            // of 0.1 gives a correction of 2 units per second.
            Motion.SetVelocity(_p, new Vector2((_lockX - pos.x) * 20f, -_speed));
            Motion.Grounded(_p);
            Strike(pos);
            Guard(pos);

            // The probe is extended by this frame's travel (speed × dt, up to 5.5 at 110 and 0.05
            // s), so a fast dive detects the ground before passing through it.
            if (Movement.Ground(_p, Movement.GroundReach(_p) + _speed * dt))
            {
                Finish(true);
                return;
            }
            Camera cam = Enemies.Cam();
            // The floor lies below the camera view at cam.y - (max(5, size) + 3), e.g. -23 for a
            // camera at y 0 with size 20, or -80 with no camera; passing it ends the dive with no
            // slam.
            float floor = cam != null ? cam.transform.position.y - (Mathf.Max(5f, cam.orthographicSize) + 3f) : -80f;
            if (pos.y < floor)
            {
                Finish(false);
            }
        }

        // enemies under the blade's path
        private void Strike(Vector2 pos)
        {
            if (PlayerManager.instance == null)
            {
                return;
            }
            // The player's absolute x scale, clamped to 0.6..3, scales the hit box with the
            // player's size.
            float w = Mathf.Clamp(Mathf.Abs(_p.transform.localScale.x), 0.6f, 3f);
            foreach (Player q in PlayerManager.instance.players)
            {
                if (q == null || q == _p || !Util.Alive(q) || !Util.IsEnemy(_p, q) || _hit.Contains(q.playerID))
                {
                    continue;
                }
                Vector2 d = (Vector2)q.transform.position - pos;
                // The hit box spans |dx| ≤ 0.95w and dy from 0.3 above down to -(2.1w + 0.03 ×
                // speed); at w 1 and speed 110 its depth is 5.4.
                if (Mathf.Abs(d.x) > HitWidth * w || d.y > 0.3f || d.y < -HitDepth * w - _speed * 0.03f)
                {
                    continue;
                }
                _hit.Add(q.playerID);
                // Damage is half the gun's bullet damage and does not depend on dive speed.
                float dmg = Util.BulletDamage(Util.GunOf(_p)) * DamageBase;
                Util.Damage(q, dmg, pos + Vector2.up, _p);
                // A target at or to the right is pushed left and down, a target to the left is
                // pushed right and down, along the normalized (±0.7, -1).
                float side = d.x >= 0f ? -1f : 1f;
                Util.Push(q, new Vector2(side * 0.7f, -1f).normalized * Knock * (0.6f + _speed / 100f), 0.5f);
                // Broadcasts the hit effects to every peer.
                NetworkingManager.RPC(typeof(Plunge), "RPCA_PlungeHit", q.transform.position.x, q.transform.position.y, _speed);
            }
        }

        // the shield: stop incoming projectiles rising up through the blade
        private void Guard(Vector2 pos)
        {
            float w = Mathf.Clamp(Mathf.Abs(_p.transform.localScale.x), 0.6f, 3f);
            // Scans every ProjectileHit in the scene each frame of the dive.
            foreach (ProjectileHit pr in UnityEngine.Object.FindObjectsOfType<ProjectileHit>())
            {
                // Own projectiles are skipped, and so are zero-scaled ones, which includes any
                // already neutralized by the branch below.
                if (pr == null || pr.ownPlayer == _p || pr.transform.localScale.sqrMagnitude < 1e-4f)
                {
                    continue;
                }
                Vector2 d = (Vector2)pr.transform.position - pos;
                // The guard box spans |dx| ≤ 1.05w, from the center down to 2.7w below; the
                // projectile's direction of travel is not checked.
                if (Mathf.Abs(d.x) > BlockWidth * w || d.y > 0f || d.y < -(HitDepth + 0.6f) * w)
                {
                    continue;
                }
                PhotonView view = pr.GetComponent<PhotonView>();
                if (view != null)
                {
                    // Networked projectiles are absorbed through Bipolar's RPC by view id; others
                    // are neutralized locally with no damage, zero scale and zero velocity.
                    NetworkingManager.RPC(typeof(Bipolar), "RPCA_Absorb", view.ViewID);
                }
                else
                {
                    pr.dealDamageMultiplierr = 0f;
                    pr.transform.localScale = Vector3.zero;
                    MoveTransform mt = pr.GetComponent<MoveTransform>();
                    if (mt != null)
                    {
                        mt.velocity = Vector3.zero;
                    }
                }
                NetworkingManager.RPC(typeof(Plunge), "RPCA_PlungeClang", pr.transform.position.x, pr.transform.position.y);
            }
        }

        /// <summary>
        /// Runs only on the owner; it captures position and speed before Stop, then sends the quake
        /// (if landed) and the end RPC.
        /// </summary>
        private void Finish(bool landed)
        {
            Vector2 pos = _p.transform.position;
            float spd = _speed;
            _endedAt = Time.time;
            // Only a dive that ended without landing requires crouch to be released before the
            // next one.
            _needRelease = !landed;
            if (landed)
            {
                Motion.SetVelocity(_p, Vector2.zero);
                Motion.Grounded(_p);
                // The quake radius grows with speed and the damage follows the gun: at speed 80, r
                // = 3 + 2 = 5.
                float r = SlamRadius + SlamRadiusPerSpeed * spd;
                float dmg = Util.BulletDamage(Util.GunOf(_p)) * SlamDamage;
                // Probes 2 units past the normal reach for the impact point, falling back to 0.9
                // below the player.
                RaycastHit2D gr = Movement.Ground(_p, Movement.GroundReach(_p) + 2f);
                Vector2 at = gr ? gr.point : pos + Vector2.down * 0.9f;
                NetworkingManager.RPC(typeof(Plunge), "RPCA_PlungeQuake", _p.playerID, at.x, at.y, dmg, r);
            }
            NetworkingManager.RPC(typeof(Plunge), "RPCA_PlungeEnd", _p.playerID, landed, pos.x, pos.y, spd);
            Stop();
        }

        /// <summary>
        /// Runs on every peer from RPCA_Plunge: it sets the shared state, builds or reshows the
        /// sprites and starts the wind loop.
        /// </summary>
        internal void Begin(float x, float speed)
        {
            _active = true;
            _lockX = x;
            _speed = speed;
            _shown = 0f;
            Build();
            Sfx.Play(Sfx.PlungeStart, 0.65f);
            // Audio sits in a try/catch so an audio failure still lets the burst below play.
            try
            {
                if (_wind == null)
                {
                    _wind = Sfx.MakeSource(transform, "plunge");
                    _wind.clip = Sfx.PlungeLoop;
                    _wind.loop = true;
                }
                _wind.volume = 0.3f;
                _wind.Play();
            }
            catch
            {
            }
            Fx.Burst((Vector2)transform.position + Vector2.up * 0.6f, 1.3f, new Color(0.85f, 0.92f, 1f, 0.8f));
        }

        /// <summary>
        /// Hides the sprites but keeps them for the next Begin; calling it again while already
        /// stopped does no harm.
        /// </summary>
        internal void Stop()
        {
            _active = false;
            try
            {
                if (_wind != null)
                {
                    _wind.Stop();
                }
            }
            catch
            {
            }
            Show(false);
        }

        /// <summary>
        /// The sprites are created once; later calls only re-enable them.
        /// </summary>
        private void Build()
        {
            if (_blade != null)
            {
                Show(true);
                return;
            }
            // The last argument is the drawing order: streaks at 4 are drawn behind the tip at 7,
            // the blade and grip at 8, and the edge and guard at 9.
            _streakL = Part("streak", Fx.SoftLine, new Color(0.85f, 0.92f, 1f, 0.5f), 4);
            _streakR = Part("streak", Fx.SoftLine, new Color(0.85f, 0.92f, 1f, 0.5f), 4);
            _tip = Part("tip", Fx.Glow, new Color(0.8f, 0.9f, 1f, 0.6f), 7);
            _blade = Part("blade", Fx.Pixel, new Color(0.78f, 0.82f, 0.9f, 1f), 8);
            _edge = Part("edge", Fx.Pixel, new Color(0.97f, 0.98f, 1f, 1f), 9);
            _guard = Part("guard", Fx.Pixel, new Color(0.75f, 0.6f, 0.25f, 1f), 9);
            _grip = Part("grip", Fx.Pixel, new Color(0.35f, 0.22f, 0.15f, 1f), 8);
        }

        private SpriteRenderer Part(string name, Sprite sprite, Color c, int order)
        {
            return Fx.MakeSprite("IXRITOR_Plunge_" + name, sprite, c, order);
        }

        private void Show(bool on)
        {
            SpriteRenderer[] all = new SpriteRenderer[] { _blade, _edge, _guard, _grip, _tip, _streakL, _streakR };
            foreach (SpriteRenderer s in all)
            {
                if (s != null)
                {
                    s.enabled = on;
                }
            }
        }

        /// <summary>
        /// Drawn from local state; on non-owners _speed keeps the value from RPCA_Plunge, because
        /// only the owner runs Drive.
        /// </summary>
        private void Draw()
        {
            if (!_active || _blade == null)
            {
                return;
            }
            _shown = Mathf.Min(1f, _shown + Time.deltaTime * 10f);
            float w = Mathf.Clamp(Mathf.Abs(_p.transform.localScale.x), 0.6f, 3f);
            Vector2 at = _p.transform.position;
            // Speed mapped to 0..1: 55 gives 0, 82.5 gives 0.5, 110 gives 1.
            float a = Mathf.Clamp01((_speed - StartSpeed) / StartSpeed);
            // Blade length is (1.3 + 0.25a)·w·_shown, e.g. 1.55 at w 1, a 1 and full growth.
            float len = (1.3f + 0.25f * a) * w * _shown;
            // The blade starts 0.55w below the player's center; the grip rises 0.35w above it and
            // the guard spans 0.64w.
            Vector2 top = at + Vector2.down * 0.55f * w;
            Vector2 tip = top + Vector2.down * len;
            Fx.PlaceLine(_grip, top + Vector2.up * 0.35f * w, top, 0.13f * w);
            Fx.PlaceLine(_guard, top + new Vector2(-0.32f * w, 0f), top + new Vector2(0.32f * w, 0f), 0.1f * w);
            Fx.PlaceLine(_blade, top, tip, 0.22f * w);
            Fx.PlaceLine(_edge, top + new Vector2(0.03f * w, 0f), tip + Vector2.up * 0.1f, 0.06f * w);
            _tip.transform.position = tip;
            _tip.transform.localScale = Vector3.one * (0.8f + 1.4f * a) * w;
            _tip.color = new Color(0.8f, 0.9f, 1f, 0.35f + 0.45f * a);
            // The streaks trail upward from the player, 1.5w long at a 0 and up to 5w at a 1.
            float trail = (1.5f + 3.5f * a) * w;
            Fx.PlaceLine(_streakL, at + new Vector2(-0.45f * w, 0.3f), at + new Vector2(-0.45f * w, 0.3f + trail), 0.12f);
            Fx.PlaceLine(_streakR, at + new Vector2(0.45f * w, 0.3f), at + new Vector2(0.45f * w, 0.3f + trail), 0.12f);
            _streakL.color = _streakR.color = new Color(0.85f, 0.92f, 1f, 0.25f + 0.35f * a);
            if (_wind != null)
            {
                _wind.volume = 0.25f + 0.3f * a;
                _wind.pitch = 0.85f + 0.4f * a;
            }
        }

        /// <summary>
        /// The sprites and the wind source are destroyed explicitly because they are not parented
        /// to this object here.
        /// </summary>
        private void OnDestroy()
        {
            SpriteRenderer[] all = new SpriteRenderer[] { _blade, _edge, _guard, _grip, _tip, _streakL, _streakR };
            foreach (SpriteRenderer s in all)
            {
                if (s != null)
                {
                    Destroy(s.gameObject);
                }
            }
            if (_wind != null)
            {
                Destroy(_wind.gameObject);
            }
            Plunge q;
            if (_p != null && ByPlayer.TryGetValue(_p.playerID, out q) && q == this)
            {
                ByPlayer.Remove(_p.playerID);
            }
        }

        [UnboundRPC]
        public static void RPCA_Plunge(int pid, bool on, float x, float speed)
        {
            Player p = Util.PlayerById(pid);
            if (p == null)
            {
                return;
            }
            Ensure(p);
            Plunge q = Of(p);
            if (q == null)
            {
                return;
            }
            if (on)
            {
                q.Begin(x, speed);
            }
            else
            {
                q.Stop();
            }
        }

        [UnboundRPC]
        public static void RPCA_PlungeEnd(int pid, bool landed, float x, float y, float speed)
        {
            Plunge q = Of(Util.PlayerById(pid));
            if (q != null)
            {
                JaldaVia.Extras.PlungeFix.StopRemote(q);
            }
            if (landed)
            {
                Vector2 at = new Vector2(x, y - 0.9f);
                float a = Mathf.Clamp01((speed - StartSpeed) / StartSpeed);
                Fx.Burst(at, 1.4f + 2f * a, new Color(0.9f, 0.95f, 1f, 0.9f));
                Perks.Sparks(at, Vector2.up, new Color(0.8f, 0.75f, 0.65f, 1f), 70f, 4f, 10f + 10f * a, 8 + (int)(10f * a), 0.45f, 0.08f, 25f);
                Sfx.Play(Sfx.PlungeLand, 0.45f + 0.35f * a);
            }
        }

        [UnboundRPC]
        public static void RPCA_PlungeQuake(int pid, float x, float y, float damage, float radius)
        {
            Player p = Util.PlayerById(pid);
            if (p == null)
            {
                return;
            }
            GameObject go = new GameObject("IXRITOR_PlungeQuake");
            go.transform.position = new Vector3(x, y, 0f);
            go.AddComponent<ShockwaveHazard>().InitQuake(p, damage, radius);
            // the slam itself — raised on every peer with the shockwave
            Perks.Sparks(new Vector2(x, y), Vector2.up, new Color(0.85f, 0.9f, 1f, 1f), 100f, 5f, 14f, 16, 0.5f, 0.09f, 30f);
            Sfx.Play(Sfx.HammerQuake, 0.55f);
        }

        [UnboundRPC]
        public static void RPCA_PlungeHit(float x, float y, float speed)
        {
            Vector2 at = new Vector2(x, y);
            float a = Mathf.Clamp01((speed - StartSpeed) / StartSpeed);
            Fx.Burst(at, 1.2f + 1.5f * a, new Color(1f, 0.95f, 0.85f, 1f));
            Perks.Sparks(at, Vector2.down, new Color(1f, 0.9f, 0.7f, 1f), 120f, 6f, 14f, 10, 0.3f, 0.06f, 20f);
            Sfx.Play(Sfx.PlungeHit, 0.6f + 0.25f * a);
        }

        [UnboundRPC]
        public static void RPCA_PlungeClang(float x, float y)
        {
            Vector2 at = new Vector2(x, y);
            Spark.Emit(at, Vector2.down, new Color(1f, 0.95f, 0.8f, 1f));
            Perks.Sparks(at, Vector2.down, new Color(1f, 0.95f, 0.8f, 1f), 90f, 4f, 10f, 5, 0.2f, 0.05f, 10f);
            Sfx.Play(Sfx.PlungeClang, 0.5f);
        }
    }

    // A charged node on the ground; firing it arcs a bolt to the nearest enemy in range.
    // Damage is resolved by the authority through Payload's chain targeting; everyone gets the show.
    internal sealed class NodeHazard : Hazard
    {
        internal override HazardKind Kind { get { return HazardKind.Node; } }

        /// <summary>
        /// Maximum distance for a bolt; Fire aborts when the chain target is farther away.
        /// </summary>
        internal const float Range = 9f;

        private SpriteRenderer _core;
        private SpriteRenderer _glow;
        /// <summary>
        /// Time of the next ambient spark, rescheduled 0.08–0.3 s ahead after each one.
        /// </summary>
        private float _nextSpark;

        /// <summary>
        /// Registers with the hazard system first, then parents the glow and core sprites so their
        /// scales are local to the node.
        /// </summary>
        internal void Init(Player owner, float damage)
        {
            Register(owner, damage);
            _glow = Fx.MakeSprite("glow", Fx.Glow, new Color(0.4f, 0.8f, 1f, 0.5f), 5);
            _glow.transform.SetParent(transform, false);
            _glow.transform.localScale = Vector3.one * 1.6f;
            _core = Fx.MakeSprite("core", Fx.Disc, new Color(0.85f, 0.97f, 1f, 1f), 6);
            _core.transform.SetParent(transform, false);
            _core.transform.localScale = Vector3.one * 0.3f;
            Sfx.Play(Sfx.ZapSound, 0.3f);
        }

        private void Update()
        {
            // The product of the two sines lies in -1..1, so the glow pulses between 0.6 and 1.0
            // of its base scale.
            float pulse = 0.8f + 0.2f * Mathf.Sin(Time.time * 37f) * Mathf.Sin(Time.time * 23f);
            _glow.transform.localScale = Vector3.one * 1.6f * pulse;
            if (Time.time >= _nextSpark)
            {
                _nextSpark = Time.time + UnityEngine.Random.Range(0.08f, 0.3f);
                Spark.Emit(transform.position, UnityEngine.Random.Range(0f, 1f) > 0.5f ? Vector2.up : Vector2.down, new Color(0.6f, 0.9f, 1f, 1f), Mathf.PI, 2f, 5f, 0.08f, 0.18f, 0.04f, 0f);
            }
        }

        /// <summary>
        /// Draws the lightning wherever it is called, but only the authority deals 0.6 × Damage,
        /// e.g. 30 for Damage 50.
        /// </summary>
        internal void Fire()
        {
            if (Owner == null)
            {
                return;
            }
            Player far = Payload.ChainTarget(Owner, null, transform.position);
            if (far == null || ((Vector2)far.transform.position - (Vector2)transform.position).magnitude > Range)
            {
                return;
            }
            Fx.Lightning(transform.position, far.transform.position, 0.22f);
            if (Util.IsAuthority())
            {
                Util.Damage(far, Damage * 0.6f, transform.position, Owner);
            }
        }

        /// <summary>
        /// Returns a new list built by filtering Hazards.Live by type and owner id; it is empty
        /// when none match.
        /// </summary>
        internal static List<NodeHazard> Of(int ownerId)
        {
            List<NodeHazard> list = new List<NodeHazard>();
            foreach (Hazard h in Hazards.Live)
            {
                NodeHazard nh = h as NodeHazard;
                if (nh != null && nh.OwnerId == ownerId)
                {
                    list.Add(nh);
                }
            }
            return list;
        }

        /// <summary>
        /// Iterates the copied list, so Remove can change the live set without disturbing the loop.
        /// </summary>
        internal static void ClearFor(int ownerId)
        {
            foreach (NodeHazard nh in Of(ownerId))
            {
                Fx.Burst(nh.transform.position, 0.8f, new Color(0.6f, 0.9f, 1f, 0.8f));
                nh.Remove();
            }
        }
    }

    // Barebones coroutine host for static code: one tiny singleton, created on demand.
    internal sealed class Runner : MonoBehaviour
    {
        /// <summary>
        /// Created on demand; if the object has been destroyed, the Unity null check creates a new
        /// one, and coroutines on the old host no longer run.
        /// </summary>
        private static Runner _host;

        internal static void Run(IEnumerator routine)
        {
            if (_host == null)
            {
                _host = new GameObject("IXRITOR_Runner").AddComponent<Runner>();
            }
            _host.StartCoroutine(routine);
        }
    }

    /// <summary>
    /// Shrinks and fades a ring over a set lifetime; its Update does nothing until Init has
    /// supplied a ring.
    /// </summary>
    internal sealed class HandshakeIcon : MonoBehaviour
    {
        private SpriteRenderer _ring;
        private float _born;
        private float _life;

        internal void Init(SpriteRenderer ring, float life)
        {
            _ring = ring;
            _born = Time.time;
            _life = life;
        }

        private void Update()
        {
            if (_ring == null)
            {
                return;
            }
            // t runs from 1 at birth to 0 once life has passed, taking the scale from 0.65 to 0.35
            // and the alpha from 0.9 to 0.4.
            float t = Mathf.Clamp01(1f - (Time.time - _born) / _life);
            _ring.transform.localScale = Vector3.one * (0.35f + 0.3f * t);
            _ring.color = new Color(1f, 0.85f, 0.4f, 0.4f + 0.5f * t);
        }
    }
}
