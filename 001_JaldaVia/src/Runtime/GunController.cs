/*
 * Runs the laser, railgun, box launcher and charge shot for one player and draws what they do. On
 * the owner, HandleAttack and OwnerUpdate decide when a shot goes: straight away, on release of a
 * charge, or at the end of a railgun wind-up. Fire then announces it through RPCs. BeginBeam,
 * BeginRailWindup, ShowCharge and ChargeStep set the end times and visuals that Update reads on
 * every client. While a beam is live, Update re-traces it from the muzzle each frame, builds the
 * fork strands, draws them and runs the combo effects. Only the owner deals damage, on 0.1 s
 * ticks. Two static tables, keyed by playerID, hold surf and pull expiry times.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using JaldaVia.Core;
using HarmonyLib;
using UnboundLib;
using UnityEngine;

namespace JaldaVia.Runtime
{
    // The per-player brain of the laser, railgun, box launcher and charge shot: locks the gun while a
    // shot is out, draws the beam and hurts whoever it reaches.
    internal sealed class GunController : MonoBehaviour
    {
        /// <summary>
        /// Time.time until which each playerID counts as surfing. ComboFrame renews it by 0.12 s on
        /// every frame the rider holds jump, so it lapses almost as soon as they let go.
        /// </summary>
        static readonly Dictionary<int, float> SurfUntil = new Dictionary<int, float>();

        /// <summary>
        /// Time.time until which each playerID counts as caught by the black hole. Singularity
        /// renews it by 0.12 s on every frame an enemy is inside HoleRadius.
        /// </summary>
        static readonly Dictionary<int, float> PulledUntil = new Dictionary<int, float>();

        internal static bool Surfing(Player p)
        {
            // True only while the stored expiry is still ahead of Time.time. A null player, or one
            // with no entry, reads false.
            return p != null && SurfUntil.TryGetValue(p.playerID, out float t) && Time.time < t;
        }

        internal static bool Pulled(Player p)
        {
            return p != null && PulledUntil.TryGetValue(p.playerID, out float t) && Time.time < t;
        }

        /// <summary>
        /// Empties both tables. Without this, expired entries stay in the dictionaries, though they
        /// already read false.
        /// </summary>
        internal static void ClearCombos()
        {
            SurfUntil.Clear();
            PulledUntil.Clear();
        }

        /// <summary>One trace: where it went and everything it met.</summary>
        internal sealed class TraceResult
        {
            /// <summary>
            /// Path vertices in order, starting at the origin. Each consecutive pair is one drawn
            /// segment, so N points give N-1 segments.
            /// </summary>
            internal readonly List<Vector2> Points = new List<Vector2>();

            /// <summary>
            /// Players struck, nearest first within each segment, each at most once across all
            /// bounces.
            /// </summary>
            internal readonly List<Player> Players = new List<Player>();

            /// <summary>
            /// Terrain contacts whose collider has a rigidbody, one per bounce. The owner shoves
            /// these on each damage tick.
            /// </summary>
            internal readonly List<PushHit> Pushes = new List<PushHit>();

            /// <summary>
            /// Normal of the latest terrain hit. When nothing was hit it stays pointing up.
            /// </summary>
            internal Vector2 LastNormal = Vector2.up;

            /// <summary>
            /// Set on the first terrain contact only. TerrainPoint, TerrainNormal and TerrainDir
            /// then keep that first bounce, and later bounces don't overwrite them.
            /// </summary>
            internal bool HitTerrain;

            internal Vector2 TerrainPoint;

            internal Vector2 TerrainNormal;

            internal Vector2 TerrainDir;
        }

        /// <summary>One strand of the beam.</summary>
        internal struct Branch
        {
            internal TraceResult Trace;

            /// <summary>Share of the beam's damage this strand carries. The main carries it all.</summary>
            internal float Share;

            /// <summary>Drawn width, as a fraction of the main beam.</summary>
            internal float Width;

            /// <summary>
            /// DrawBeam gives a Twin strand the fork treatment for stray sparks even when it
            /// carries the full share.
            /// </summary>
            internal bool Twin;
        }

        /// <summary>
        /// One physics contact for the owner's tick to shove: the collider, where it was struck,
        /// and the beam's travel direction on that bounce.
        /// </summary>
        internal struct PushHit
        {
            internal Collider2D Collider;

            internal Vector2 Point;

            internal Vector2 Dir;
        }

        /// <summary>
        /// Distance along the main beam's first segment where the two forks split off. The segment
        /// must be longer than ForkAt plus 0.5 for forks to appear.
        /// </summary>
        internal const float ForkAt = 7f;

        /// <summary>
        /// Degrees each fork is turned from the main beam, one to each side.
        /// </summary>
        internal const float ForkAngle = 22f;

        /// <summary>
        /// Fork damage share. If the main beam and both forks land on three different players, the
        /// beam deals 1 + 0.45 + 0.45 = 1.9 times its dps in total.
        /// </summary>
        internal const float ForkShare = 0.45f;

        internal const float ForkLength = 40f;

        /// <summary>
        /// Half-angle in degrees around the aim in which Paintball's seek accepts a target.
        /// </summary>
        internal const float SeekCone = 20f;

        internal const float SeekRange = 45f;

        /// <summary>
        /// Reach of the black hole, both for moving objects and for enemy players.
        /// </summary>
        internal const float HoleRadius = 4.5f;

        /// <summary>
        /// Pull acceleration toward the centre at full strength. It is scaled down linearly to
        /// nothing at HoleRadius.
        /// </summary>
        internal const float HolePull = 260f;

        /// <summary>
        /// Target velocity per unit of offset for a pulled enemy, capped at HoleMaxPull. For
        /// example, 3 units away gives 15, and 4.5 units gives 22.5, which is capped to 20.
        /// </summary>
        internal const float HoleSpring = 5f;

        internal const float HoleMaxPull = 20f;

        internal const float SurfSpeed = 22f;

        /// <summary>
        /// Blend rate toward surf velocity, multiplied by the clamped frame time.
        /// </summary>
        internal const float SurfFollow = 8f;

        internal const float TunnelEvery = 0.3f;

        internal const float TunnelSpeed = 40f;

        internal const float PowderEvery = 0.25f;

        internal const float PowderSpacing = 0.8f;

        internal const float PowderReach = 30f;

        /// <summary>
        /// True once a live beam frame has run. Update compares it against the current frame to
        /// find the start and stop edges of a beam.
        /// </summary>
        bool _beamWasOn;

        /// <summary>
        /// Whether any enemy took a tick during the current beam. BeamFinished uses it for Last
        /// Word.
        /// </summary>
        bool _beamHitAny;

        /// <summary>
        /// Whether this beam has already sent its first bridge mark.
        /// </summary>
        bool _markedStart;

        Vector2 _lastTerrain;

        /// <summary>
        /// Last point of the main trace on the latest live frame. The powder fuse is lit here when
        /// the beam stops.
        /// </summary>
        Vector2 _lastEnd;

        bool _hasTerrain;

        float _nextTunnel;

        float _nextPowder;

        /// <summary>
        /// Throttles the scene-wide scan for moving objects to once every 0.1 s.
        /// </summary>
        float _nextHoleScan;

        MoveTransform[] _holeNearby = new MoveTransform[0];

        /// <summary>
        /// Running counter for box ids. Every box in every volley gets a new value.
        /// </summary>
        int _boxIds;

        SpriteRenderer _holeCore;

        SpriteRenderer _holeRim;

        SpriteRenderer _holeGlow;

        readonly SpriteRenderer[] _holeRings = new SpriteRenderer[2];

        readonly List<Branch> _branches = new List<Branch>();

        Player _player;

        /// <summary>
        /// Time.time before which HandleAttack refuses to fire.
        /// </summary>
        float _lockedUntil;

        /// <summary>
        /// Movement speed saved when charging starts. -1 means nothing was saved, and StopCharging
        /// restores nothing.
        /// </summary>
        float _savedMove = -1f;

        /// <summary>
        /// The slowed speed StartCharging wrote. StopCharging restores only while the stat still
        /// holds exactly this value.
        /// </summary>
        float _slowedMove = -1f;

        bool _charging;

        float _chargeStart;

        /// <summary>
        /// Time of the latest attack call while charging. It drives release detection when the fire
        /// button can't be read.
        /// </summary>
        float _lastAttackCall;

        internal const float DrainInterval = 0.5f;

        /// <summary>
        /// Extra damage multiplier per drained bullet. For example, 4 bullets give 1 + 0.375 × 4 =
        /// 2.5 times damage.
        /// </summary>
        internal const float DamagePerBullet = 0.375f;

        internal const int MaxSpent = 12;

        int _spent;

        /// <summary>
        /// Time.time when a wound-up railgun shot is due. -1 means no shot is pending, and
        /// HandleAttack refuses to fire while one is.
        /// </summary>
        float _pendingRailAt = -1f;

        float _pendingRailMult = 1f;

        float _nextNodeCheck;

        float _nextDrain;

        bool _chargeMaxed;

        float _windupEnd = -1f;

        /// <summary>
        /// End of the live beam. BeginBeam sets it to wind-up end plus duration, so it also covers
        /// the wind-up.
        /// </summary>
        float _beamEnd = -1f;

        float _beamDps;

        bool _beamPierce;

        /// <summary>
        /// Next damage tick time on the owner. It starts at the wind-up end, so the first tick
        /// lands on the first live frame.
        /// </summary>
        float _nextTick;

        /// <summary>
        /// Shared throttles for the beam. Slot 6 paces hit effects, and OnRayTerrain receives them
        /// as well. BeginBeam resets them for each beam.
        /// </summary>
        readonly RayTimers _timers = new RayTimers();

        /// <summary>
        /// _segments, _cores and _halos are parallel pools: the same index draws the body, core and
        /// glow of one segment.
        /// </summary>
        readonly List<SpriteRenderer> _segments = new List<SpriteRenderer>();

        readonly List<SpriteRenderer> _cores = new List<SpriteRenderer>();

        readonly List<SpriteRenderer> _halos = new List<SpriteRenderer>();

        SpriteRenderer _aim;

        SpriteRenderer _chargeGlow;

        SpriteRenderer _muzzleFlare;

        SpriteRenderer _muzzleLight;

        SpriteRenderer _impactFlare;

        SpriteRenderer _impactLight;

        float _railWindupEnd = -1f;

        readonly List<SpriteRenderer> _ring = new List<SpriteRenderer>();

        const int RingSegments = 24;

        float _nextSpark;

        bool _humOn;

        /// <summary>
        /// Set by BeginBeam and cleared once the reload ends, so the ready burst and sound play
        /// once per beam.
        /// </summary>
        bool _readyPending;

        float _beamStart = -1f;

        /// <summary>
        /// End of the post-beam reload shown on the ring.
        /// </summary>
        float _reloadEnd = -1f;

        AudioSource _humSrc;

        AudioSource _sfxSrc;

        internal const float PushPerTick = 1500f;

        /// <summary>
        /// Reflection handles for reading the fire button. They are static, so the lookup happens
        /// once for all controllers.
        /// </summary>
        static FieldInfo _inputField;

        static FieldInfo _shootHeldField;

        AudioSource _railSrc;

        AudioSource _chargeSrc;

        bool _chargeFullSound;

        float _windupLength = 1f;

        /// <summary>
        /// Spent-bullet count last reported by ChargeStep. It sizes the charge glow for charges
        /// that aren't time-based.
        /// </summary>
        int _shownSpent;

        /// <summary>
        /// The current frame's strands. BuildBranches rebuilds the list on each live beam frame.
        /// </summary>
        internal IList<Branch> Branches => _branches;

        /// <summary>
        /// Resolved on every access. It can be null, for example when the card is gone, and Update
        /// and OwnerUpdate check for that.
        /// </summary>
        Gun Gun => Util.GunOf(_player);

        /// <summary>
        /// Laser, railgun and box launcher measure charge by time held. Any other charge is
        /// measured by bullets spent.
        /// </summary>
        bool ChargesByTime => (Loadout.Of(_player) & (Weapon.Laser | Weapon.Railgun | Weapon.BoxLauncher)) != 0;

        bool BeamBusy => Time.time < _beamEnd;

        /// <summary>With Paintball, the aim snaps to the nearest enemy within a small cone of it.</summary>
        Vector2 Seek(Vector2 o, Vector2 d)
        {
            // Without Paintball the aim is returned unchanged.
            if (!Loadout.Has(_player, Weapon.Paintball))
            {
                return d;
            }

            Player best = Paint.NearestFor(_player, o, SeekRange);
            if (best == null || !Util.IsEnemy(_player, best))
            {
                return d;
            }

            Vector2 to = (Vector2)best.transform.position - o;
            // The aim stays as it was if the target sits on the origin, which avoids normalizing a
            // near-zero vector, or lies more than SeekCone off the aim. For example, an enemy 30°
            // off the aim is ignored.
            if (to.sqrMagnitude < 0.01f || Vector2.Angle(d, to) > SeekCone)
            {
                return d;
            }

            return to.normalized;
        }

        /// <summary>Strand list from the main beam, plus the splitter's two forks.</summary>
        void BuildBranches(Gun gun, TraceResult main)
        {
            // The main strand is added first with full share and width, so it is index 0. DrawBeam
            // reads _branches[0] as the main trace.
            _branches.Clear();
            _branches.Add(new Branch { Trace = main, Share = 1f, Width = 1f });

            Weapon w = Loadout.Of(_player);
            int reflects = Mathf.Clamp(gun.reflects, 0, 8);
            if ((w & Weapon.SplitterPods) != 0 && main.Points.Count > 1)
            {
                Vector2 near = main.Points[0];
                Vector2 far = main.Points[1];
                float dist = (far - near).magnitude;
                // For example, a first segment 10 units long puts the pod 7 units out, while one
                // 7.4 units long gets no forks.
                if (dist > ForkAt + 0.5f)
                {
                    Vector2 along = (far - near) / dist;
                    Vector2 pod = near + along * ForkAt;
                    float[] sides = { -1f, 1f };
                    foreach (float side in sides)
                    {
                        Vector2 dir = Rotate(along, ForkAngle * side);
                        _branches.Add(new Branch
                        {
                            Trace = TraceFrom(pod, dir, 0, _beamPierce, ForkLength, false),
                            Share = ForkShare,
                            Width = 0.6f,
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Counter-clockwise rotation by degrees. BuildBranches calls it with -22 and +22 for the
        /// two forks.
        /// </summary>
        static Vector2 Rotate(Vector2 v, float degrees)
        {
            float a = degrees * Mathf.Deg2Rad;
            float c = Mathf.Cos(a);
            float s = Mathf.Sin(a);
            return new Vector2((v.x * c) - (v.y * s), (v.x * s) + (v.y * c));
        }

        // A new beam starts the frame after one stops; each member keeps its memory of the last.
        void BeamStarted()
        {
            // Resets the per-beam memory. Otherwise a second beam would inherit the previous
            // beam's hit flag, bridge mark and combo timers.
            _beamWasOn = true;
            _beamHitAny = false;
            _markedStart = false;
            _hasTerrain = false;
            // Zeroing the timers lets the tunnel and the powder line fire on the beam's first
            // frame.
            _nextTunnel = _nextPowder = 0f;
        }

        /// <summary>
        /// Everything the combos do with one live frame of the beam. Every client runs this, so the
        /// tunnel, the powder and the hole arrive on the first frame with the beam.
        /// </summary>
        void ComboFrame(Gun gun, TraceResult main, float now)
        {
            if (!_beamWasOn)
            {
                BeamStarted();
            }

            Weapon w = Loadout.Of(_player);
            // A trace always holds its origin. A beam blocked at once has one point, so second
            // falls back to first and the length checks below fail.
            Vector2 first = main.Points[0];
            Vector2 second = main.Points.Count > 1 ? main.Points[1] : first;
            _lastEnd = main.Points[main.Points.Count - 1];
            // A long frame counts as 0.05 s, so a 0.2 s hitch doesn't make the surf blend or the
            // hole pull jump.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);

            // A tunnel needs a first segment longer than 1 unit and is laid at most once every
            // TunnelEvery seconds.
            if ((w & Weapon.VacuumChamber) != 0 && now >= _nextTunnel && (second - first).sqrMagnitude > 1f)
            {
                _nextTunnel = now + TunnelEvery;
                Tunnels.Add(_player, first, second, TunnelSpeed);
            }

            if ((w & Weapon.BlackPowder) != 0)
            {
                // Fire spreads onto anything flammable the beam touches, every frame.
                int creator = PowderCloud.LaserCreator(_player);
                foreach (Branch branch in _branches)
                {
                    for (int i = 0; i + 1 < branch.Trace.Points.Count; i++)
                    {
                        PowderCloud.IgniteAlong(branch.Trace.Points[i], branch.Trace.Points[i + 1], creator);
                    }
                }

                if (now >= _nextPowder && (second - first).sqrMagnitude > 1f)
                {
                    _nextPowder = now + PowderEvery;
                    Vector2 dir = (second - first).normalized;
                    // The powder line starts 0.6 units past the muzzle and runs at most
                    // PowderReach, or to the first bend if that is nearer. The card count, at
                    // least 1, goes to LayLine.
                    Vector2 end = first + (dir * Mathf.Min((second - first).magnitude, PowderReach));
                    PowderCloud.LayLine(_player, first + (dir * 0.6f), end, creator, Mathf.Max(1, Loadout.Count(_player, Weapon.BlackPowder)), PowderSpacing);
                }
            }

            if ((w & Weapon.BlackHoleRound) != 0)
            {
                // The hole sits at the end of the main trace. Without the card, any hole left from
                // an earlier frame is hidden.
                Singularity(_lastEnd, now, dt);
            }
            else
            {
                HideHole();
            }

            // Only the owner moves their own player, and not while Plunge is active.
            if ((w & Weapon.BulletRider) != 0 && Util.IsMine(_player) && Controls.JumpHeld(_player) && !Plunge.Active(_player))
            {
                // Jump sends the rider along the beam.
                Vector2 dir = (second - first).sqrMagnitude > 0.01f ? (second - first).normalized : Util.AimDirection(gun);
                Vector2 v = Motion.Velocity(_player);
                // At 60 fps the blend factor is about 0.13, so each frame closes roughly 13% of
                // the gap to 22 units/s along the beam.
                Motion.SetVelocity(_player, Vector2.Lerp(v, dir * SurfSpeed, Mathf.Clamp01(SurfFollow * dt)));
                Motion.Grounded(_player);
                // Read before the lease is renewed, so the whoosh plays only on the first frame of
                // a surf.
                bool newStart = !Surfing(_player);
                SurfUntil[_player.playerID] = now + 0.12f;
                if (newStart)
                {
                    Sfx.Play(Sfx.TunnelWhoosh, 0.4f);
                }

                if (UnityEngine.Random.Range(0f, 1f) < 0.6f)
                {
                    Spark.Emit((Vector2)_player.transform.position + new Vector2(0f, -0.7f), -dir, new Color(1f, 0.45f, 0.4f, 0.9f), 0.25f, 5f, 11f, 0.12f, 0.2f, 0.045f);
                }
            }
        }

        void Singularity(Vector2 c, float now, float dt)
        {
            HoleVisuals(c, now);
            if (now >= _nextHoleScan)
            {
                _nextHoleScan = now + 0.1f;
                // The list is refreshed at most ten times a second. Objects destroyed in between
                // read as null and are skipped below.
                _holeNearby = FindObjectsOfType<MoveTransform>();
            }

            foreach (MoveTransform g in _holeNearby)
            {
                // BlackHoleOrb objects are left alone by the beam's hole.
                if (g == null || g.GetComponent<BlackHoleOrb>() != null)
                {
                    continue;
                }

                Vector2 to = c - (Vector2)g.transform.position;
                float d = to.magnitude;
                // Anything outside the radius is skipped, and so is anything almost at the centre,
                // which also prevents dividing by a near-zero distance.
                if (d > HoleRadius || d < 0.05f)
                {
                    continue;
                }

                // k is 1 at the centre and 0 at the edge. For example, d = 1.5 gives k ≈ 0.667.
                float k = 1f - (d / HoleRadius);
                // Damping comes first. With k 0.667 and dt 0.016, velocity is scaled by about
                // 0.979, and then about 2.8 units/s of pull toward the centre is added.
                g.velocity *= 1f - Mathf.Clamp01(2f * k * dt);
                g.velocity += (Vector3)(to / d * HolePull * k * dt);
            }

            if (PlayerManager.instance == null || PlayerManager.instance.players == null)
            {
                return;
            }

            foreach (Player p in PlayerManager.instance.players)
            {
                if (!Util.Alive(p) || !Util.IsEnemy(_player, p))
                {
                    continue;
                }

                Vector2 to = c - (Vector2)p.transform.position;
                if (to.magnitude > HoleRadius)
                {
                    continue;
                }

                // Every client marks the enemy as pulled, but only the machine that owns the enemy
                // changes their velocity.
                PulledUntil[p.playerID] = now + 0.12f;
                if (Util.IsMine(p))
                {
                    // A spring toward the centre, capped in length and blended in at 6 × dt each
                    // frame.
                    Vector2 want = to * HoleSpring;
                    if (want.magnitude > HoleMaxPull)
                    {
                        want = want.normalized * HoleMaxPull;
                    }

                    Motion.SetVelocity(p, Vector2.Lerp(Motion.Velocity(p), want, Mathf.Clamp01(6f * dt)));
                    Motion.Grounded(p);
                }
            }
        }

        /// <summary>
        /// The renderer is created once through the ref and then only reactivated. It starts clear
        /// because HoleVisuals sets every colour each frame.
        /// </summary>
        SpriteRenderer HolePart(ref SpriteRenderer sr, Sprite sprite, int order)
        {
            if (sr == null)
            {
                sr = Fx.MakeSprite("CGC_BeamHole", sprite, Color.clear, order);
            }

            sr.gameObject.SetActive(true);
            return sr;
        }

        void HoleVisuals(Vector2 c, float now)
        {
            // Scale wobbles by ±8% at 11 rad/s.
            float breathe = 1f + (0.08f * Mathf.Sin(now * 11f));
            SpriteRenderer glow = HolePart(ref _holeGlow, Fx.Glow, 6);
            glow.transform.position = c;
            glow.transform.localScale = Vector3.one * 3.4f * breathe;
            glow.color = new Color(0.55f, 0.2f, 0.95f, 0.45f);

            SpriteRenderer core = HolePart(ref _holeCore, Fx.Disc, 9);
            core.transform.position = c;
            core.transform.localScale = Vector3.one * 0.8f;
            core.color = new Color(0.01f, 0f, 0.03f, 1f);

            SpriteRenderer rim = HolePart(ref _holeRim, Fx.Ring, 10);
            rim.transform.position = c;
            rim.transform.localScale = Vector3.one * 0.9f * breathe;
            rim.color = new Color(0.97f, 0.85f, 1f, 0.8f);

            for (int i = 0; i < _holeRings.Length; i++)
            {
                SpriteRenderer ring = HolePart(ref _holeRings[i], Fx.Ring, 7);
                // Each ring runs its cycle every 0.6 s, with the two rings half a cycle apart. For
                // example, at now = 0.3, ring 0 has f = 0.5, a scale of 4.1 and alpha 0.5: it
                // shrinks inward and is brightest mid-cycle.
                float f = (now / 0.6f + ((float)i / _holeRings.Length)) % 1f;
                ring.transform.position = c;
                ring.transform.localScale = Vector3.one * Mathf.Lerp(7.2f, 1f, f);
                ring.color = new Color(0.8f, 0.55f, 1f, 0.5f * Mathf.Sin(f * Mathf.PI));
            }
        }

        void HideHole()
        {
            // Only deactivated, so the next hole frame reuses the same objects.
            foreach (SpriteRenderer sr in new[] { _holeCore, _holeRim, _holeGlow, _holeRings[0], _holeRings[1] })
            {
                if (sr != null)
                {
                    sr.gameObject.SetActive(false);
                }
            }
        }

        void ComboHit(Weapon w, Player victim, Vector2 at)
        {
            if (!Util.IsEnemy(_player, victim))
            {
                return;
            }

            // Any enemy hit, main strand or fork, counts as landing for Last Word.
            _beamHitAny = true;
            // The paint RPC goes only when the victim isn't already painted by this player, so a
            // held beam doesn't resend it on every tick.
            if ((w & Weapon.Paintball) != 0 && Paint.PainterOf(victim) != _player)
            {
                NetworkingManager.RPC(typeof(Arsenal), nameof(Arsenal.RPCA_Paint), victim.playerID, _player.playerID, at.x, at.y);
            }

            Perks.TryPotato(_player, victim);
        }

        /// <summary>Per-tick owner work: the bridge anchor.</summary>
        void ComboOwnerTick(Weapon w, TraceResult main)
        {
            // Runs on each owner tick. The latest terrain point is kept for the closing bridge
            // mark, and the opening mark is sent once per beam.
            if (!main.HitTerrain)
            {
                return;
            }

            _lastTerrain = main.TerrainPoint;
            _hasTerrain = true;
            if ((w & Weapon.HostileArchitecture) != 0 && !_markedStart)
            {
                _markedStart = true;
                NetworkingManager.RPC(typeof(Perks), nameof(Perks.RPCA_BridgeMark), _player.playerID, main.TerrainPoint.x, main.TerrainPoint.y);
            }
        }

        /// <summary>Beam just stopped: the powder fuse, the Last Word reset, the bridge line.</summary>
        void BeamFinished()
        {
            // Acts only on the edge from live to stopped. Update calls this on every idle frame.
            if (!_beamWasOn)
            {
                return;
            }

            _beamWasOn = false;
            HideHole();
            if (_player == null)
            {
                return;
            }

            Weapon w = Loadout.Of(_player);
            if ((w & Weapon.BlackPowder) != 0)
            {
                // The fuse is lit on every client at the final beam end.
                PowderCloud.Fuse(PowderCloud.LaserCreator(_player), _lastEnd);
            }

            // The remaining steps send RPCs, so only the owner does them.
            if (!Util.IsMine(_player))
            {
                return;
            }

            if ((w & Weapon.LastWord) != 0)
            {
                // A completed round that lands on no one extends the lull; anything else ends it.
                NetworkingManager.RPC(typeof(Arsenal), nameof(Arsenal.RPCA_Misses), _player.playerID, _beamHitAny ? 0 : Arsenal.MissesOf(_player) + 1);
            }

            if ((w & Weapon.HostileArchitecture) != 0 && _markedStart && _hasTerrain)
            {
                List<Vector2> marks = Perks.Of(_player).Marks;
                // With no marks stored, last equals _lastTerrain and no closing mark goes out.
                Vector2 last = marks.Count > 0 ? marks[marks.Count - 1] : _lastTerrain;
                // The closing mark is sent only if it lies more than 1 unit from the last stored
                // mark, so a beam that stayed on one spot adds no duplicate.
                if ((last - _lastTerrain).magnitude > 1f)
                {
                    NetworkingManager.RPC(typeof(Perks), nameof(Perks.RPCA_BridgeMark), _player.playerID, _lastTerrain.x, _lastTerrain.y);
                }
            }
        }

        /// <summary>The laser's own multiplier: Last Word's lull wager.</summary>
        float LaserBonus(Weapon w)
        {
            float m = 1f;
            if ((w & Weapon.LastWord) != 0)
            {
                int misses = Arsenal.MissesOf(_player);
                if (misses > 0)
                {
                    // For example, 3 stored misses give 1 + 0.4 × 3 = 2.2 times dps. The shot
                    // sound plays only when a bonus applies.
                    m *= 1f + (0.4f * misses);
                    Sfx.Play(Sfx.LastWordShot, 0.7f);
                }
            }

            // Called on every laser fire, whether or not a bonus applied.
            Perks.ArmPotato(_player);
            return m;
        }

        /// <summary>
        /// Returns the existing component or adds one. A null player gives null.
        /// </summary>
        internal static GunController Ensure(Player player)
        {
            if (player == null)
            {
                return null;
            }

            GunController c = player.GetComponent<GunController>();
            if (c == null)
            {
                c = player.gameObject.AddComponent<GunController>();
            }

            return c;
        }

        /// <summary>
        /// Every live controller, for ResetAll. Awake adds and OnDestroy removes.
        /// </summary>
        static readonly List<GunController> All = new List<GunController>();

        internal static void ResetAll()
        {
            // Walks a copy, so a controller added or removed mid-loop can't break the enumeration.
            foreach (GunController c in All.ToArray())
            {
                if (c != null)
                {
                    c.ResetState();
                }
            }
        }

        void Awake()
        {
            _player = GetComponent<Player>();
            All.Add(this);
        }

        void OnDestroy()
        {
            All.Remove(this);
            ClearVisuals();
        }

        void OnDisable()
        {
            // Disabling drops the live beam silently and destroys the visuals, because Update
            // won't run again to tidy up.
            CancelBeam(false);
            ClearVisuals();
        }

        /// <summary>Stop the live beam without the charging logic - the timers the stop path owns are
        /// left for Update, which notices no Gun and cleans up at the top.</summary>
        void CancelBeam(bool playStop)
        {
            // Read before StopHum clears _humOn.
            bool wasHumming = _humOn;
            // After this BeamBusy is false, but _lockedUntil is untouched, so the gun stays locked
            // until its time.
            _windupEnd = _beamEnd = _railWindupEnd = -1f;
            _reloadEnd = -1f;
            _readyPending = false;
            StopHum(playStop && wasHumming);
        }

        /// <summary>
        /// Full reset for a new round. StopCharging runs before the timers are cleared, so a slowed
        /// player gets their speed back.
        /// </summary>
        void ResetState()
        {
            _lockedUntil = 0f;
            StopCharging();
            _pendingRailAt = -1f;
            CancelBeam(false);
            _timers.Reset();
            _beamWasOn = false;
            ClearVisuals();
        }

        /// <summary>
        /// Destroy what is on screen and let go of the references. A disabled behaviour does not run its
        /// own Update, so its next Gun-less frame never gets the chance to tidy up after it is disabled
        /// mid-fight; without this the sprites sit there till reload.
        /// </summary>
        void ClearVisuals()
        {
            foreach (SpriteRenderer s in _segments)
            {
                if (s != null)
                {
                    Destroy(s.gameObject);
                }
            }

            foreach (SpriteRenderer s in _cores)
            {
                if (s != null)
                {
                    Destroy(s.gameObject);
                }
            }

            foreach (SpriteRenderer s in _halos)
            {
                if (s != null)
                {
                    Destroy(s.gameObject);
                }
            }

            foreach (SpriteRenderer s in _ring)
            {
                if (s != null)
                {
                    Destroy(s.gameObject);
                }
            }

            _segments.Clear();
            _cores.Clear();
            _halos.Clear();
            _ring.Clear();
            foreach (SpriteRenderer s in new[] { _muzzleFlare, _muzzleLight, _impactFlare, _impactLight })
            {
                if (s != null)
                {
                    Destroy(s.gameObject);
                }
            }

            _muzzleFlare = _muzzleLight = _impactFlare = _impactLight = null;
            foreach (SpriteRenderer s in new[] { _holeCore, _holeRim, _holeGlow, _holeRings[0], _holeRings[1] })
            {
                if (s != null)
                {
                    Destroy(s.gameObject);
                }
            }

            _holeCore = _holeRim = _holeGlow = _holeRings[0] = _holeRings[1] = null;
            if (_aim != null)
            {
                Destroy(_aim.gameObject);
            }

            if (_chargeGlow != null)
            {
                Destroy(_chargeGlow.gameObject);
            }

            // The charge sound source is only stopped and kept, while the hum and other sources
            // are left as they are.
            try
            {
                if (_chargeSrc != null)
                {
                    _chargeSrc.Stop();
                }
            }
            catch
            {
            }

            _aim = null;
            _chargeGlow = null;
        }

        /// <summary>
        /// Pre-prefix hook: this call means fire. True = let the gun fire (ordinary gun).
        /// </summary>
        internal bool HandleAttack(Gun gun, Weapon w)
        {
            float now = Time.time;
            bool isLaser = (w & (Weapon.Laser | Weapon.Railgun | Weapon.BoxLauncher)) != 0;
            // No shot while locked, while a beam winds up or runs, or while a railgun shot is
            // pending.
            if (now < _lockedUntil || BeamBusy || _pendingRailAt > 0f)
            {
                return false;
            }

            if ((w & Weapon.ChargeCannon) != 0)
            {
                // A non-beam gun that is reloading can't start a charge.
                if (!isLaser && gun.isReloading)
                {
                    return false;
                }

                if (!_charging)
                {
                    StartCharging();
                }

                // Each repeated attack call only renews this time. OwnerUpdate uses it as a
                // fallback to detect release.
                _lastAttackCall = now;
                return false;
            }

            if (isLaser)
            {
                // An uncharged beam weapon fires at once with multiplier 1, and the gun's own shot
                // is suppressed.
                Fire(gun, w, 1f, 0);
                return false;
            }

            // Only an ordinary gun without these cards fires normally.
            return true;
        }

        void StartCharging()
        {
            _charging = true;
            _chargeStart = Time.time;
            _lastAttackCall = Time.time;
            _spent = 0;
            _chargeMaxed = false;
            // The first bullet drains DrainInterval seconds after the charge starts.
            _nextDrain = Time.time + DrainInterval;
            Gun gun = Gun;
            if (gun != null)
            {
                gun.dontAllowAutoFire = false;
            }

            try
            {
                CharacterStatModifiers s = _player.data.stats;
                _savedMove = s.movementSpeed;
                // Charging slows the player to 60%. For example, a speed of 1 becomes 0.6, and
                // _slowedMove records 0.6 so StopCharging can tell whether something else changed
                // it since.
                s.movementSpeed = _savedMove * 0.6f;
                _slowedMove = s.movementSpeed;
            }
            catch
            {
                // If the stats can't be read, nothing is saved and nothing will be restored.
                _savedMove = -1f;
            }

            NetworkingManager.RPC(typeof(Net), nameof(Net.RPCA_Charging), _player.playerID, true);
        }

        void StopCharging()
        {
            if (!_charging)
            {
                return;
            }

            _charging = false;
            try
            {
                CharacterStatModifiers s = _player.data.stats;
                // Only put the speed back if nothing else has moved it since.
                if (_savedMove > 0f && Mathf.Approximately(s.movementSpeed, _slowedMove))
                {
                    s.movementSpeed = _savedMove;
                }
            }
            catch
            {
            }

            _savedMove = _slowedMove = -1f;
            // The end of a charge is broadcast only from the owner.
            if (Util.IsMine(_player))
            {
                NetworkingManager.RPC(typeof(Net), nameof(Net.RPCA_Charging), _player.playerID, false);
            }
        }

        /// <summary>
        /// Reads CharacterData.input.shootIsPressed by reflection. Null means the value couldn't be
        /// read, and OwnerUpdate then falls back to the attack-call timeout.
        /// </summary>
        bool? FireHeld()
        {
            try
            {
                if (_inputField == null)
                {
                    _inputField = AccessTools.Field(typeof(CharacterData), "input");
                }

                object input = _inputField == null ? null : _inputField.GetValue(_player.data);
                if (input == null)
                {
                    return null;
                }

                if (_shootHeldField == null)
                {
                    // The field is looked up on the first input object's runtime type and cached
                    // for all later reads.
                    _shootHeldField = AccessTools.Field(input.GetType(), "shootIsPressed");
                }

                return _shootHeldField == null ? (bool?)null : (bool)_shootHeldField.GetValue(input);
            }
            catch
            {
                return null;
            }
        }

        void OwnerUpdate()
        {
            Gun gun = Gun;
            if (gun == null)
            {
                return;
            }

            Weapon w = Loadout.Of(_player);

            if (_charging)
            {
                // A charge ends without firing if the player dies or loses the Charge Cannon.
                if (!Util.Alive(_player) || (w & Weapon.ChargeCannon) == 0)
                {
                    StopCharging();
                    return;
                }

                bool? held = FireHeld();
                // When the hold is readable it is the whole story; otherwise the attack calls
                // themselves keep it alive for a moment past the last one.
                bool released = held.HasValue ? !held.Value : (Time.time - _lastAttackCall) > 0.12f;
                bool isLaser = (w & (Weapon.Laser | Weapon.Railgun | Weapon.BoxLauncher)) != 0;
                // The powder charge drains its own magazine as you hold (on the owner, synced).
                if (!released && !isLaser && !_chargeMaxed && Time.time >= _nextDrain)
                {
                    _nextDrain += DrainInterval;
                    DrainOneBullet(gun);
                }

                if (released)
                {
                    float heldSeconds = Time.time - _chargeStart;
                    StopCharging();
                    if (isLaser)
                    {
                        // A beam weapon's multiplier comes from Rules.ChargeMultiplier of the
                        // seconds held.
                        Fire(gun, w, (float)Rules.ChargeMultiplier(heldSeconds), 0);
                    }
                    else
                    {
                        // Any other weapon fires with 1 + 0.375 per spent bullet. For example, 4
                        // spent gives 2.5.
                        Fire(gun, w, 1f + (DamagePerBullet * _spent), _spent);
                    }
                }
            }

            // The lightning may not keep living on a muzzle that is reloading, nor on bullets the gun
            // doesn't have.
            if ((w & Weapon.LightningArc) != 0 && Time.time >= _nextNodeCheck)
            {
                // Checked ten times a second. The clear RPC goes only if this player has nodes to
                // clear.
                _nextNodeCheck = Time.time + 0.1f;
                GunAmmo ga = gun.GetComponentInChildren<GunAmmo>(true);
                if (gun.isReloading || AmmoBox.Current(ga) == 0)
                {
                    if (NodeHazard.Of(_player.playerID).Count > 0)
                    {
                        NetworkingManager.RPC(typeof(Net), nameof(Net.RPCA_ClearNodes), _player.playerID);
                    }
                }
            }

            // The railgun's wind-up finished: the shot goes now.
            if (_pendingRailAt > 0f && Time.time >= _pendingRailAt)
            {
                // Cleared first, so the shot happens once. If the owner died during the wind-up,
                // the shot is dropped but the lock set in Fire remains.
                _pendingRailAt = -1f;
                if (Util.Alive(_player))
                {
                    FireRail(gun, w, _pendingRailMult);
                }
            }
        }

        /// <summary>
        /// Once per step, on the owner: moves one bullet from the magazine into the charge, always
        /// leaving the last one. A gun without a counted magazine charges up to four steps.
        /// </summary>
        void DrainOneBullet(Gun gun)
        {
            GunAmmo ga = gun.GetComponentInChildren<GunAmmo>(true);
            int cur = AmmoBox.Current(ga);
            // A negative count means the magazine isn't counted, so the charge grows to 4 steps
            // without taking bullets.
            if (cur < 0)
            {
                if (_spent < 4)
                {
                    _spent += 1;
                }

                _chargeMaxed = _spent >= 4;
            }
            else if (cur > 1 && _spent < MaxSpent)
            {
                AmmoBox.Set(ga, cur - 1);
                _spent += 1;
                _chargeMaxed = (cur - 1) <= 1 || _spent >= MaxSpent;
            }
            else
            {
                _chargeMaxed = true;
            }

            // Sent on each call, so every client's glow and charge sound follow the owner.
            NetworkingManager.RPC(typeof(Net), nameof(Net.RPCA_ChargeStep), _player.playerID, _spent, _chargeMaxed);
        }

        void Fire(Gun gun, Weapon w, float mult, int spent)
        {
            float now = Time.time;
            GunAmmo ga = gun.GetComponentInChildren<GunAmmo>(true);
            // Reload time is 2 s unless the ammo reports one, and never less than 0.5 s. The beam
            // path uses Rules.LaserReload instead.
            float reload = 2f;
            try
            {
                if (ga != null)
                {
                    reload = Mathf.Max(0.5f, ga.ReloadTime());
                }
            }
            catch
            {
            }

            // Laser is checked first. A loadout with both Laser and Railgun gets a beam that winds
            // up like a railgun and pierces.
            if ((w & Weapon.Laser) != 0)
            {
                int bullets = Mathf.Max(1, gun.numberOfProjectiles);
                float duration = (float)Rules.LaserDuration(bullets);
                float dps = (float)Rules.LaserDps(bullets, Mathf.Max(0f, gun.damage * gun.bulletDamageMultiplier)) * mult * LaserBonus(w);
                bool rail = (w & Weapon.Railgun) != 0;
                float windup = rail ? RailWindup(ga) : 0f;
                // The lock covers wind-up, beam and reload. Every client then sets its timers from
                // the broadcast values.
                _lockedUntil = now + windup + duration + (float)Rules.LaserReload;
                NetworkingManager.RPC(typeof(Net), nameof(Net.RPCA_Beam), _player.playerID, windup, duration, dps, rail);
                return;
            }

            if ((w & Weapon.Railgun) != 0)
            {
                float windup = RailWindup(ga);
                // A railgun alone defers its shot to OwnerUpdate and locks the gun for the wind-up
                // plus the gun's reload.
                _pendingRailAt = now + windup;
                _pendingRailMult = mult;
                _lockedUntil = now + windup + reload;
                NetworkingManager.RPC(typeof(Net), nameof(Net.RPCA_RailWindup), _player.playerID, windup);
                return;
            }

            if ((w & Weapon.BoxLauncher) != 0)
            {
                Vector2 muzzle = Util.Muzzle(gun);
                Vector2 aim = Util.AimDirection(gun);
                int count = LaunchedBox.CountFor(gun);
                float boxSize = LaunchedBox.SizeFor(gun, mult);
                float speed = LaunchedBox.SpeedFor(gun);
                _lockedUntil = now + LaunchedBox.Cooldown;
                for (int i = 0; i < count; i++)
                {
                    // Boxes fan symmetrically around the aim. Count 3 gives offsets of -1, 0 and
                    // +1 times SpreadDeg, and count 2 gives -0.5 and +0.5.
                    float angle = ((i - ((count - 1) * 0.5f)) * LaunchedBox.SpreadDeg) * Mathf.Deg2Rad;
                    float c = Mathf.Cos(angle);
                    float s = Mathf.Sin(angle);
                    Vector2 v = new Vector2((aim.x * c) - (aim.y * s), (aim.x * s) + (aim.y * c)) * speed;
                    NetworkingManager.RPC(typeof(Net), nameof(Net.RPCA_BoxFire), _player.playerID, ++_boxIds, muzzle.x, muzzle.y, v.x, v.y, Util.BulletDamage(gun) * mult, boxSize);
                }
                return;
            }

            // Accumulate charge: the charge attack already drained the magazine while being held.
            float t = Mathf.Clamp01(spent / 4f);
            NetworkingManager.RPC(typeof(Net), nameof(Net.RPCA_ChargeShot), _player.playerID, spent);
            // Spread narrows by up to 90% at 4 spent. For example, 2 spent gives t = 0.5 and
            // multiplies spread by 0.55.
            float savedSpread = gun.spread;
            gun.spread = savedSpread * (1f - (0.9f * t));
            AttackPatch.Passthrough = true;
            AttackPatch.PassthroughDamage = mult;
            try
            {
                gun.Attack(0f, false, 1f, 1f, true);
            }
            finally
            {
                AttackPatch.Passthrough = false;
                AttackPatch.PassthroughDamage = 1f;
                gun.spread = savedSpread;
            }
        }

        void FireRail(Gun gun, Weapon w, float mult)
        {
            // The rail traces once, with pierce on, 60 units from the muzzle.
            TraceResult tr = Trace(gun, true, 60f);
            // Each player struck takes twice the bullet damage times the charge multiplier,
            // applied from the muzzle point.
            float dmg = Util.BulletDamage(gun) * 2f * mult;
            foreach (Player p in tr.Players)
            {
                Util.Damage(p, dmg, tr.Points[0], _player);
                Payload.OnRayPlayer(_player, w, p, dmg, false);
            }

            if (tr.HitTerrain)
            {
                // A fresh RayTimers keeps the rail's terrain payload from sharing throttles with
                // the beam.
                Payload.OnRayTerrain(_player, w, tr.TerrainPoint, tr.TerrainNormal, tr.TerrainDir, Util.BulletDamage(gun) * mult, new RayTimers(), false);
            }

            if (HitEffects.Any(gun))
            {
                // The rail trace always pierces, whatever the beam's own flag says.
                SendHitEffects(tr, true);
            }

            // Points are flattened into x,y pairs for the RPC. For example, 3 points give 6
            // floats.
            float[] flat = new float[tr.Points.Count * 2];
            for (int i = 0; i < tr.Points.Count; i++)
            {
                flat[i * 2] = tr.Points[i].x;
                flat[(i * 2) + 1] = tr.Points[i].y;
            }

            NetworkingManager.RPC(typeof(Net), nameof(Net.RPCA_RailFire), _player.playerID, flat);
        }

        internal static float RailWindup(GunAmmo ammo)
        {
            int max = ammo == null ? 3 : Mathf.Max(1, ammo.maxAmmo);
            // The wind-up is 3 s divided by magazine size, clamped to 0.25 to 3 s. For example, 3
            // rounds give 1 s, 12 give 0.25 s, and unknown ammo gives 1 s.
            return Mathf.Clamp(3f / max, 0.25f, 3f);
        }

        internal void BeginRailWindup(float windup)
        {
            // The aim line in Update reads these two values for its thickening and flashing.
            _railWindupEnd = Time.time + windup;
            _windupLength = windup;
            PlayRailCharge(windup);
        }

        void PlayRailCharge(float windup)
        {
            try
            {
                if (_railSrc == null)
                {
                    _railSrc = Sfx.MakeSource(transform, "CGC_RailSound");
                }

                _railSrc.clip = Sfx.RailCharge;
                _railSrc.loop = false;
                _railSrc.volume = 0.7f;
                // Pitch goes as one over the wind-up, so the sound fits its length. For example,
                // 0.5 s plays at 2×, and 3 s at 0.33×.
                _railSrc.pitch = Mathf.Clamp(1f / Mathf.Max(0.05f, windup), 0.33f, 4f);
                _railSrc.Play();
            }
            catch
            {
            }
        }

        internal void PlayRailFire()
        {
            Sfx.GunShot(_player);
            try
            {
                EnsureAudio();
                _sfxSrc.PlayOneShot(Sfx.RailFire, 1f);
            }
            catch
            {
            }
        }

        internal void EndRailWindup()
        {
            // With the end time cleared, Update hides the aim line on the next frame unless a beam
            // wind-up is still running.
            _railWindupEnd = -1f;
        }

        internal void ShowCharge(bool on)
        {
            // Off destroys the glow and stops the loop. The source is kept for reuse.
            if (!on)
            {
                if (_chargeGlow != null)
                {
                    Destroy(_chargeGlow.gameObject);
                }

                _chargeGlow = null;
                try
                {
                    if (_chargeSrc != null)
                    {
                        _chargeSrc.Stop();
                    }
                }
                catch
                {
                }

                return;
            }

            // The time-based meter counts from when this client showed the charge.
            _chargeStart = Time.time;
            _chargeFullSound = false;
            _shownSpent = 0;
            if (_chargeGlow == null)
            {
                _chargeGlow = Fx.MakeSprite("CGC_Charge", Fx.Disc, new Color(1f, 0.8f, 0.2f, 0.6f), 8);
            }

            try
            {
                if (_chargeSrc == null)
                {
                    _chargeSrc = Sfx.MakeSource(transform, "CGC_ChargeSound");
                }

                _chargeSrc.clip = Sfx.ChargeLoop;
                _chargeSrc.loop = true;
                _chargeSrc.volume = 0.4f;
                _chargeSrc.pitch = 1f;
                _chargeSrc.Play();
            }
            catch
            {
            }
        }

        internal void ChargeStep(int spent, bool maxed)
        {
            _shownSpent = spent;
            Sfx.Play(Sfx.ChargeTick, 0.45f);
            try
            {
                if (_chargeSrc != null && !_chargeFullSound)
                {
                    // Each step raises the pitch.
                    _chargeSrc.pitch = 1f + (0.08f * spent);
                }
            }
            catch
            {
            }

            if (maxed)
            {
                ChargeFull();
            }
        }

        void ChargeFull()
        {
            // Runs once per shown charge. After ShowCharge(false) there is no glow and it does
            // nothing.
            if (_chargeFullSound || _chargeGlow == null)
            {
                return;
            }

            _chargeFullSound = true;
            try
            {
                Sfx.Play(Sfx.Ready, 0.5f);
                _chargeSrc.clip = Sfx.ChargeFull;
                _chargeSrc.loop = true;
                _chargeSrc.pitch = 1f;
                _chargeSrc.Play();
            }
            catch
            {
            }
        }

        void UpdateChargeSound(float now)
        {
            if (_chargeGlow == null || !ChargesByTime)
            {
                return;
            }

            // Only time-based charges get here. At full charge the pitch reaches 1.8 and the full
            // loop starts.
            float charge = Mathf.Clamp01((now - _chargeStart) / (float)Rules.ChargeTime);
            try
            {
                if (_chargeSrc != null && !_chargeFullSound)
                {
                    _chargeSrc.pitch = 1f + (0.8f * charge);
                }
            }
            catch
            {
            }

            if (charge >= 1f)
            {
                ChargeFull();
            }
        }

        internal void BeginBeam(float windup, float duration, float dps, bool pierce)
        {
            // For example, at now 10 with wind-up 1 and duration 3, the beam is live from 11 to
            // 14, and the reload runs from 14 to 14 plus LaserReload.
            _windupEnd = Time.time + windup;
            _beamEnd = _windupEnd + duration;
            _beamStart = _windupEnd;
            _reloadEnd = _beamEnd + (float)Rules.LaserReload;
            _readyPending = true;
            _beamDps = dps;
            _beamPierce = pierce;
            _nextTick = _windupEnd;
            if (windup > 0f)
            {
                _windupLength = windup;
                PlayRailCharge(windup); // the railgun's charge sound, pitched to the wind-up
            }

            // Fresh throttles for each beam, so the first hit effects and terrain payloads aren't
            // held back by the previous beam.
            _timers.Reset();
        }

        void Update()
        {
            if (_player == null)
            {
                return;
            }

            if (Util.IsMine(_player))
            {
                // Owner logic runs first, so a shot fired or a charge ended this frame shows up in
                // the drawing below.
                OwnerUpdate();
            }

            Gun gun = Gun;

            float now = Time.time;
            UpdateChargeSound(now);
            if (_chargeGlow != null && gun != null)
            {
                float charge = ChargesByTime
                    ? Mathf.Clamp01((now - _chargeStart) / (float)Rules.ChargeTime)
                    : Mathf.Clamp01(_shownSpent / 4f);
                if (_chargeFullSound)
                {
                    charge = 1f;
                }

                _chargeGlow.transform.position = Util.Muzzle(gun);
                // A time-based glow grows from 0.3 to 1.3. A spent-based one grows 0.22 per
                // bullet, capped at 2.6. For example, 4 spent gives 1.23.
                float size = ChargesByTime ? Mathf.Lerp(0.3f, 1.3f, charge) : Mathf.Min(0.35f + (0.22f * _shownSpent), 2.6f);
                _chargeGlow.transform.localScale = new Vector3(size, size, 1f);
                // At full charge the glow flashes white about four times a second, since PingPong
                // at rate 8 has a 0.25 s period.
                bool pulse = charge >= 1f && Mathf.PingPong(now * 8f, 1f) > 0.5f;
                _chargeGlow.color = pulse
                    ? Color.white
                    : new Color(1f, 0.8f - (0.5f * charge), 0.2f, 0.7f);
            }

            // The wind-up reads as charging: an aim line that thickens and flashes faster.
            bool railWinding = _railWindupEnd > 0f && now < _railWindupEnd;
            bool beamWinding = now < _windupEnd;
            bool active = !beamWinding && now < _beamEnd;
            // With no gun or a dead player, the beam, ring and aim line are all torn down for this
            // frame.
            if (gun == null || !Util.Alive(_player))
            {
                BeamFinished();
                if (_beamEnd > 0f || _windupEnd > 0f || _humOn)
                {
                    // No Gun this frame (e.g. the card was stripped while a live beam existed):
                    // drop the reserved gun and don't mis-trigger the deferred beam-stop cue.
                    CancelBeam(false);
                }

                HideBeam();
                ShowRing(false, 0f, Color.clear);
                SetAim(false, Vector2.zero, Vector2.zero, 0f);
                return;
            }

            if (railWinding || beamWinding)
            {
                float windEnd = railWinding ? _railWindupEnd : _windupEnd;
                // t runs from 0 to 1 over the wind-up. For example, a 1 s wind-up with 0.25 s left
                // gives 0.75.
                float t = 1f - Mathf.Clamp01((windEnd - now) / Mathf.Max(0.01f, _windupLength));
                TraceResult aimTrace = Trace(gun, true, 60f);
                Vector2 aimFrom = aimTrace.Points[0];
                // The aim line shows only the first segment, up to the first bounce.
                Vector2 aimTo = aimTrace.Points[aimTrace.Points.Count > 1 ? 1 : 0];
                SetAim(true, aimFrom, aimTo, t);
            }
            else
            {
                SetAim(false, Vector2.zero, Vector2.zero, 0f);
            }

            UpdateRing(now);

            // Not live covers the beam wind-up as well as after the beam. BeamFinished only acts
            // on the stop edge.
            if (!active)
            {
                BeamFinished();
                if (_humOn)
                {
                    StopHum(true);
                }

                HideBeam();
                return;
            }

            if (!_humOn)
            {
                StartHum();
            }

            // Re-traced every frame of the beam: the path follows the aim and whatever moves through it.
            TraceResult main = Trace(gun, _beamPierce, 60f);
            // Forks come from this frame's main trace, so they follow the aim too.
            BuildBranches(gun, main);
            DrawBeam(now);

            ComboFrame(gun, main, now);

            foreach (Branch br in _branches)
            {
                foreach (Player p in br.Trace.Players)
                {
                    Sfx.GameHit(_player, p, p.transform.position);
                }
            }

            // Damage, pushes and payloads come only from the owner, at 0.1 s ticks.
            if (!Util.IsMine(_player) || now < _nextTick)
            {
                return;
            }

            // Normally the tick advances 0.1 s. After a hitch it jumps to now - 0.1. For example,
            // next 10.0 at now 10.5 becomes 10.4, so the hitch yields one extra quick tick, not
            // five.
            _nextTick = Mathf.Max(_nextTick + 0.1f, now - 0.1f);
            Weapon w = Loadout.Of(_player);
            HashSet<int> struck = new HashSet<int>();
            foreach (Branch br in _branches)
            {
                // For example, a fork on a 50 dps beam deals 50 × 0.1 × 0.45 = 2.25 per tick.
                float tickDmg = _beamDps * 0.1f * br.Share;
                foreach (Player p in br.Trace.Players)
                {
                    // Two strands landing on the same man hit him once, with the first strand's share.
                    if (!struck.Add(p.playerID))
                    {
                        continue;
                    }

                    Util.Damage(p, tickDmg, br.Trace.Points[0], _player);
                    Payload.OnRayPlayer(_player, w, p, tickDmg, true);
                    ComboHit(w, p, p.transform.position);
                }

                foreach (PushHit h in br.Trace.Pushes)
                {
                    PushObject(h.Collider, h.Point, h.Dir);
                }
            }

            ComboOwnerTick(w, main);

            // Hit effects go at most every 0.33 s, and only when the gun has any.
            if (_timers.Ready(6, now, 0.33f) && HitEffects.Any(gun))
            {
                SendHitEffects(main, _beamPierce);
            }

            if (main.HitTerrain)
            {
                // Terrain payloads run each tick at the first terrain point, throttled by the
                // beam's shared timers.
                Payload.OnRayTerrain(_player, w, main.TerrainPoint, main.TerrainNormal, main.TerrainDir, Util.BulletDamage(gun), _timers, true);
            }
        }

        void PushObject(Collider2D col, Vector2 point, Vector2 dir)
        {
            if (col == null)
            {
                return;
            }

            try
            {
                NetworkPhysicsObject net = col.GetComponentInParent<NetworkPhysicsObject>();
                if (net != null)
                {
                    // A networked object is claimed by the owner and then pushed with PushPerTick
                    // along the beam.
                    net.RequestOwnership(_player.data);
                    net.BulletPush(dir * PushPerTick, point, _player.data);
                    return;
                }

                Rigidbody2D rb = col.attachedRigidbody;
                if (rb != null && rb.bodyType == RigidbodyType2D.Dynamic)
                {
                    // Other dynamic bodies get an impulse of 6 × mass, clamped to 4 to 40. For
                    // example, mass 2 gives 12, and mass 10 gives 40.
                    rb.AddForce(dir * Mathf.Clamp(rb.mass * 6f, 4f, 40f), ForceMode2D.Impulse);
                }
            }
            catch
            {
            }
        }

        void SendHitEffects(TraceResult trace, bool pierce)
        {
            // The effects go at the beam's end, facing back along it or off the surface it hit.
            Vector2 end = trace.Points[trace.Points.Count - 1];
            Vector2 travel = trace.Points.Count <= 1 ? Vector2.right : (end - trace.Points[trace.Points.Count - 2]).normalized;
            // A stopped beam sends effects to its victim, facing back along the beam. Terrain gets
            // the surface normal and -1 for no victim, and a piercing beam that touched no terrain
            // sends none.
            if (trace.Players.Count > 0 && !pierce)
            {
                Player victim = trace.Players[trace.Players.Count - 1];
                NetworkingManager.RPC(typeof(Net), nameof(Net.RPCA_HitEffects), _player.playerID, end.x, end.y, -travel.x, -travel.y, travel.x, travel.y, victim.playerID);
                return;
            }

            if (trace.HitTerrain)
            {
                NetworkingManager.RPC(typeof(Net), nameof(Net.RPCA_HitEffects), _player.playerID, end.x, end.y, trace.LastNormal.x, trace.LastNormal.y, travel.x, travel.y, -1);
            }
        }

        void EnsureAudio()
        {
            // Both sources are made together, keyed on the hum source.
            if (_humSrc != null)
            {
                return;
            }

            _humSrc = Sfx.MakeSource(transform, "CGC_LaserHum");
            _humSrc.clip = Sfx.Hum;
            _humSrc.loop = true;
            _humSrc.volume = 0.35f;
            _sfxSrc = Sfx.MakeSource(transform, "CGC_LaserSfx");
        }

        void StartHum()
        {
            // Set before the audio calls, so a failing source doesn't retry on every frame.
            _humOn = true;
            try
            {
                EnsureAudio();
                _sfxSrc.PlayOneShot(Sfx.Start, 0.8f);
                _humSrc.Play();
            }
            catch (Exception e)
            {
                Plugin.Warn("Laser audio: " + e.Message);
            }
        }

        void StopHum(bool playStop)
        {
            _humOn = false;
            try
            {
                if (_humSrc != null)
                {
                    _humSrc.Stop();
                }

                if (playStop && _sfxSrc != null)
                {
                    _sfxSrc.PlayOneShot(Sfx.Stop, 0.7f);
                }
            }
            catch
            {
            }
        }

        void UpdateRing(float now)
        {
            if (_beamStart > 0f && now >= _beamStart && now < _beamEnd)
            {
                // While the beam is live the ring drains from full. For example, a 3 s beam 1 s in
                // shows a fill of 0.667.
                float fill = 1f - Mathf.Clamp01((now - _beamStart) / Mathf.Max(0.01f, _beamEnd - _beamStart));
                ShowRing(true, fill, new Color(1f, 0.25f, 0.2f, 0.9f));
            }
            else if (_reloadEnd > 0f && now >= _beamEnd && now < _reloadEnd)
            {
                // During the reload it refills from empty and shifts from grey to cyan.
                float fill = 1f - Mathf.Clamp01((_reloadEnd - now) / (float)Rules.LaserReload);
                ShowRing(true, fill, Color.Lerp(new Color(0.5f, 0.5f, 0.55f, 0.8f), new Color(0.3f, 0.9f, 1f, 0.95f), fill));
            }
            else if (_readyPending && _reloadEnd > 0f && now >= _reloadEnd)
            {
                _readyPending = false;
                ShowRing(false, 0f, Color.clear);
                Fx.Burst(transform.position, 1.6f, new Color(0.3f, 0.9f, 1f, 0.9f));
                try
                {
                    EnsureAudio();
                    if (Util.IsMine(_player))
                    {
                        _sfxSrc.PlayOneShot(Sfx.Ready, 0.6f);
                    }
                }
                catch
                {
                }
            }
            else
            {
                ShowRing(false, 0f, Color.clear);
            }
        }

        void ShowRing(bool on, float fill, Color color)
        {
            if (!on)
            {
                foreach (SpriteRenderer sr in _ring)
                {
                    if (sr != null)
                    {
                        sr.gameObject.SetActive(false);
                    }
                }

                return;
            }

            // Segments are made the first time the ring shows and reused after.
            while (_ring.Count < RingSegments)
            {
                _ring.Add(Fx.MakeSprite("CGC_Ring", Fx.Pixel, Color.white, 9));
            }

            Vector2 o = transform.position;
            // For example, a fill of 0.667 lights round(16.0) = 16 of the 24 segments.
            int lit = Mathf.RoundToInt(fill * RingSegments);
            const float radius = 1.35f;
            for (int i = 0; i < RingSegments; i++)
            {
                // Segments start at the top and go clockwise. Each covers 70% of its 15° slot,
                // which leaves gaps between them.
                float a = (Mathf.PI * 0.5f) - (((float)i / RingSegments) * Mathf.PI * 2f);
                float b = a - ((Mathf.PI * 2f / RingSegments) * 0.7f);
                SpriteRenderer sr = _ring[i];
                sr.gameObject.SetActive(true);
                Fx.PlaceLine(sr, o + (new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius), o + (new Vector2(Mathf.Cos(b), Mathf.Sin(b)) * radius), 0.12f);
                sr.color = i < lit ? color : new Color(0.15f, 0.15f, 0.18f, 0.5f);
            }
        }

        void SetAim(bool on, Vector2 a, Vector2 b, float t)
        {
            if (!on)
            {
                if (_aim != null)
                {
                    _aim.gameObject.SetActive(false);
                }

                return;
            }

            if (_aim == null)
            {
                _aim = Fx.MakeSprite("CGC_Aim", Fx.Pixel, Color.white, 6);
            }

            _aim.gameObject.SetActive(true);
            // The line thickens from 0.03 to 0.12 and flashes from 4 up to 20 times faster as the
            // wind-up ends.
            Fx.PlaceLine(_aim, a, b, Mathf.Lerp(0.03f, 0.12f, t));
            bool hot = Mathf.PingPong(Time.time * Mathf.Lerp(4f, 20f, t), 1f) > 0.5f;
            _aim.color = hot ? new Color(1f, 0.3f, 0.3f, 0.9f) : new Color(1f, 1f, 1f, 0.5f);
        }

        void DrawBeam(float now)
        {
            TraceResult trace = _branches[0].Trace;
            List<Vector2> pts = trace.Points;

            // A strand is a run of segments; the forks, reflections and pierce points all raise the count.
            int count = 0;
            foreach (Branch br in _branches)
            {
                // Segments from every strand share one pool. For example, a main trace of 3 points
                // and two 2-point forks need 2 + 1 + 1 = 4.
                count += Mathf.Max(0, br.Trace.Points.Count - 1);
            }

            // The pools only grow. Segments not used this frame are hidden below.
            while (_segments.Count < count)
            {
                _halos.Add(Fx.MakeSprite("CGC_BeamHalo", Fx.SoftLine, Color.white, 5));
                _segments.Add(Fx.MakeSprite("CGC_Beam", Fx.Pixel, Color.white, 6));
                _cores.Add(Fx.MakeSprite("CGC_BeamCore", Fx.Pixel, Color.white, 7));
            }

            const float sweep = 0.65f;
            // The beam strobes 14 times a second and is bright for 65% of each cycle. Width swells
            // to 1.25 at the start of the bright part and eases to 1. When dim, pulse is 0 and
            // widths drop to their floors.
            float phase = Mathf.Repeat(now * 14f, 1f);
            bool bright = phase < sweep;
            float pulse = bright ? 1f + (0.25f * (1f - (phase / sweep))) : 0f;
            Color owner = Util.ColourOf(_player);
            // The outer colour is red moved 30% toward the owner's colour.
            Color outer = Color.Lerp(new Color(1f, 0.15f, 0.2f, 1f), owner, 0.3f);
            Color body = new Color(outer.r, outer.g, outer.b, bright ? 0.9f : 0.18f);
            Color core = bright ? new Color(1f, 0.95f, 0.95f, 1f) : new Color(1f, 0.6f, 0.6f, 0f);
            Color halo = new Color(owner.r, owner.g, owner.b, bright ? 0.4f : 0.1f);

            int seg = 0;
            foreach (Branch br in _branches)
            {
                List<Vector2> path = br.Trace.Points;
                float w = br.Width;
                for (int i = 0; i + 1 < path.Count; i++)
                {
                    _segments[seg].gameObject.SetActive(true);
                    _cores[seg].gameObject.SetActive(true);
                    _halos[seg].gameObject.SetActive(true);
                    Fx.PlaceLine(_halos[seg], path[i], path[i + 1], 1.6f * w * Mathf.Max(0.6f, pulse));
                    Fx.PlaceLine(_segments[seg], path[i], path[i + 1], 0.32f * w * Mathf.Max(0.5f, pulse));
                    // The core is thinner on a fork. A width of 0.6 gives 0.06.
                    Fx.PlaceLine(_cores[seg], path[i], path[i + 1], 0.1f * Mathf.Max(0.6f, w));
                    _halos[seg].color = halo;
                    _segments[seg].color = body;
                    _cores[seg].color = core;
                    seg++;
                }

                // Only the forks throw off stray heat; the main beam keeps its own spark rate below.
                if (br.Share < 1f || br.Twin)
                {
                    if ((br.Trace.HitTerrain || br.Trace.Players.Count > 0) && bright && path.Count > 1 && UnityEngine.Random.Range(0f, 1f) < 0.35f)
                    {
                        Spark.Emit(path[path.Count - 1], -(path[path.Count - 1] - path[path.Count - 2]).normalized, new Color(1f, 0.6f, 0.3f, 1f));
                    }
                }
            }

            for (int i = seg; i < _segments.Count; i++)
            {
                _segments[i].gameObject.SetActive(false);
                _cores[i].gameObject.SetActive(false);
                _halos[i].gameObject.SetActive(false);
            }

            // Muzzle: a dot and a small pool of red around it.
            const float poolSize = 4.5f;
            // The muzzle and impact lights come from the main trace only.
            Place(ref _muzzleLight, Fx.Glow, pts[0], poolSize * Mathf.Max(0.7f, pulse), new Color(1f, 0.25f, 0.25f, bright ? 0.35f : 0.12f), 4);
            Place(ref _muzzleFlare, Fx.Disc, pts[0], 0.9f * Mathf.Max(0.6f, pulse), new Color(1f, 0.85f, 0.85f, bright ? 0.95f : 0.3f), 8);

            // Hot points: a bigger glow and sparks where the beam is touching.
            bool touching = trace.HitTerrain || trace.Players.Count > 0;
            Vector2 end = pts[pts.Count - 1];
            if (touching)
            {
                Place(ref _impactLight, Fx.Glow, end, 3.8f * Mathf.Max(0.7f, pulse), new Color(1f, 0.35f, 0.2f, bright ? 0.4f : 0.15f), 4);
                Place(ref _impactFlare, Fx.Disc, end, 0.8f * Mathf.Max(0.6f, pulse), new Color(1f, 0.9f, 0.7f, bright ? 1f : 0.35f), 8);
                // Impact sparks go at most every 0.03 s, two at a time, and only in the bright
                // part of the strobe.
                if (bright && now >= _nextSpark)
                {
                    _nextSpark = now + 0.03f;
                    Vector2 normal = trace.Players.Count > 0 || pts.Count < 2 ? -(pts[pts.Count - 1] - pts[pts.Count - 2]).normalized : trace.LastNormal;
                    Spark.Emit(end, normal, new Color(1f, 0.75f, 0.3f, 1f));
                    Spark.Emit(end, normal, new Color(1f, 0.4f, 0.3f, 1f));
                }
            }
            else
            {
                if (_impactLight != null)
                {
                    _impactLight.gameObject.SetActive(false);
                }

                if (_impactFlare != null)
                {
                    _impactFlare.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Makes the renderer through the ref on first use, then reactivates it and sets position,
        /// size and colour each call.
        /// </summary>
        static void Place(ref SpriteRenderer sr, Sprite sprite, Vector2 at, float size, Color color, int order)
        {
            if (sr == null)
            {
                sr = Fx.MakeSprite("CGC_Light", sprite, color, order);
            }

            sr.gameObject.SetActive(true);
            sr.transform.position = at;
            sr.transform.localScale = new Vector3(size, size, 1f);
            sr.color = color;
        }

        void HideBeam()
        {
            // Only deactivated, so the next beam reuses the pooled sprites.
            foreach (SpriteRenderer sr in _segments)
            {
                if (sr != null)
                {
                    sr.gameObject.SetActive(false);
                }
            }

            foreach (SpriteRenderer sr in _cores)
            {
                if (sr != null)
                {
                    sr.gameObject.SetActive(false);
                }
            }

            foreach (SpriteRenderer sr in _halos)
            {
                if (sr != null)
                {
                    sr.gameObject.SetActive(false);
                }
            }

            foreach (SpriteRenderer sr in new[] { _muzzleFlare, _muzzleLight, _impactFlare, _impactLight })
            {
                if (sr != null)
                {
                    sr.gameObject.SetActive(false);
                }
            }

            HideHole();
        }

        /// <summary>Trace from the owner's muzzle, bouncing gun.reflects times (at most eight).</summary>
        TraceResult Trace(Gun gun, bool pierce, float maxLen)
        {
            Vector2 a = Util.Muzzle(gun);
            // The path starts at the muzzle and aims where Seek points. It bounces at most eight
            // times, and fromOwner is true.
            return TraceFrom(a, Seek(a, Util.AimDirection(gun)), Mathf.Clamp(gun.reflects, 0, 8), pierce, maxLen, true);
        }

        /// <summary>
        /// One beam path from a point with a direction. Used by the beam's own trace and by the
        /// splitter's forks.
        /// </summary>
        TraceResult TraceFrom(Vector2 o, Vector2 d, int reflects, bool pierce, float maxLen, bool fromOwner)
        {
            TraceResult tr = new TraceResult();
            tr.Points.Add(o);
            HashSet<int> seen = new HashSet<int>();
            // Each pass is one straight segment, so reflects + 1 passes at most.
            for (int bounce = 0; bounce <= reflects; bounce++)
            {
                // The ray starts 0.05 units out, so it doesn't re-hit the surface it just left.
                RaycastHit2D hit = Physics2D.Raycast(o + (d * 0.05f), d, maxLen, Util.RayMask);
                // A player's collider doesn't count as terrain. The segment then runs its full
                // length and players are found by the capsule below.
                bool terrain = hit && hit.collider != null && Util.PlayerFromCollider(hit.collider) == null;
                Vector2 end = terrain ? hit.point : o + (d * maxLen);
                float len = (end - o).magnitude;
                Vector2 mid = (o + end) * 0.5f;
                float angle = Vector2.SignedAngle(Vector2.up, o - end);
                // A capsule 0.4 wide covers the whole segment. The angle turns its vertical axis
                // onto the segment.
                Collider2D[] all = Physics2D.OverlapCapsuleAll(mid, new Vector2(0.4f, Mathf.Max(0.05f, len)), CapsuleDirection2D.Vertical, angle);
                List<Player> here = new List<Player>();
                if (all != null)
                {
                    foreach (Collider2D c in all)
                    {
                        Player p = Util.PlayerFromCollider(c);
                        if (p == null || !Util.Alive(p) || !Util.CanHurt(_player, p))
                        {
                            continue;
                        }

                        // The owner is never hit on the first segment. Only a reflection of their
                        // own beam can strike them, and a fork never can.
                        if (p == _player && !(bounce != 0 && fromOwner))
                        {
                            continue;
                        }

                        // A player crossed on several bounces counts once.
                        if (seen.Contains(p.playerID))
                        {
                            continue;
                        }

                        seen.Add(p.playerID);
                        here.Add(p);
                    }
                }

                // Players are ordered by distance from this segment's start.
                here.Sort((a, b) =>
                {
                    Vector2 fromA = (Vector2)a.transform.position - o;
                    float distSqA = fromA.sqrMagnitude;
                    Vector2 fromB = (Vector2)b.transform.position - o;
                    return distSqA.CompareTo(fromB.sqrMagnitude);
                });
                if (!pierce && here.Count > 0)
                {
                    Player victim = here[0];
                    tr.Players.Add(victim);
                    // A non-piercing beam stops at the nearest player, projected onto the line and
                    // clamped to the segment. For example, a victim 5 units along ends the path at
                    // 5.
                    float along = Mathf.Clamp(Vector2.Dot((Vector2)victim.transform.position - o, d), 0f, len);
                    tr.Points.Add(o + (d * along));
                    return tr;
                }

                tr.Players.AddRange(here);
                tr.Points.Add(end);
                // No terrain means the beam reached maxLen in open air and ends there.
                if (!terrain)
                {
                    return tr;
                }

                tr.LastNormal = hit.normal;
                if (hit.collider.attachedRigidbody != null)
                {
                    tr.Pushes.Add(new PushHit { Collider = hit.collider, Point = hit.point, Dir = d });
                }

                if (!tr.HitTerrain)
                {
                    tr.HitTerrain = true;
                    tr.TerrainPoint = hit.point;
                    tr.TerrainNormal = hit.normal;
                    tr.TerrainDir = d;
                }

                d = Vector2.Reflect(d, hit.normal);
                // The reflected segment starts 0.02 units off the surface along its normal.
                o = hit.point + (hit.normal * 0.02f);
            }

            // Reached when the bounces run out, with the last point on terrain.
            return tr;
        }
    }
}
