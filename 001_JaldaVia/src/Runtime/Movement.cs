using System;
using System.Collections.Generic;
using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;
using JaldaVia.Core;
using Object = UnityEngine.Object;

namespace JaldaVia.Runtime
{
    /// <summary>
    /// Movement cards: gliding, ice skating, clinging to walls and ceilings, and carrying
    /// a moving platform's speed into a jump.
    /// </summary>
    public static class Movement
    {
        internal const float GlideFall = 3f;      // terminal fall speed while gliding
        internal const float GlideSpeed = 13f;    // lateral target at standard player size and speed
        internal const float GlideSteer = 45f;    // lateral acceleration while steering
        internal const float GlideDrag = 6f;      // lateral slowdown while no side is held
        internal const float SkateAccel = 12f;    // ice acceleration from standing
        internal const float SkateAccelGain = 0.9f; // extra acceleration per unit of speed you already carry
        internal const float SkateCounter = 38f;  // turnaround while already moving
        internal const float SkateBrake = 55f;    // the brake: CROUCH while on ice
        internal const float SkateFriction = 0.06f; // rolling friction, per second
        internal const float SkateMax = 42f;      // top speed at standard size and speed
        internal const float SkateMinNormal = 0.5f; // at least this much floor under you, or not on ice
        internal const float SkateJumpGrace = 0.25f; // after a jump, no landing back on the ice for this long

        internal const float SurfaceCooldown = 0.4f; // no re-attach right after dropping
        internal const float SurfaceRun = 10f;    // run speed along a surface, scaled by movement speed
        internal const float SurfaceAccel = 60f;  // how fast the run meets the target
        internal const float SurfaceDropSpeed = 4f; // letting go of a roof falls at least this fast
        internal const float SurfaceJumpOff = 14f;  // jumping off launches away from the wall
        internal const float PassengerWindow = 0.3f; // a jump this soon after riding a moving platform carries its speed

        // Per-player state, keyed by player id; cleared by ResetAll.
        static readonly Dictionary<int, State> States = new Dictionary<int, State>();

        sealed class State
        {
            internal bool Gliding;
            internal bool Skating;
            internal bool OnSurface;
            internal float GlideSide;
            internal float SkateSpeed;
            internal float SkateHover;
            internal float SurfaceGap;
            internal float SurfaceStart;
            internal float SurfaceSpeed;
            internal bool JumpHeldAtAttach;
            internal Vector2 PlatformVel;
            internal float PlatformMass;
            internal Collider2D Platform;
            internal Vector2 PlatformLast;
            internal float SkateJumped = -99f;
            internal Vector2 SurfaceNormal = Vector2.down;
            internal float SurfaceDropped = -99f;
            internal float PlatformSeen = -99f;
        }

        static State Of(Player p)
        {
            if (!States.TryGetValue(p.playerID, out var s)) { s = new State(); States[p.playerID] = s; }
            return s;
        }

        internal static bool IsGliding(Player p) => p != null && States.TryGetValue(p.playerID, out var s) && s.Gliding;
        internal static bool IsSkating(Player p) => p != null && States.TryGetValue(p.playerID, out var s) && s.Skating;

        /// <summary>True while the player clings to a wall or ceiling.</summary>
        internal static bool IsOnCeiling(Player p) => p != null && States.TryGetValue(p.playerID, out var s) && s.OnSurface;

        /// <summary>Clears all movement state.</summary>
        internal static void ResetAll()
        {
            States.Clear();
            MoveFx.ClearAll();
            Stilts.ClearAll();
            Catapult.ClearAll();
            Plunge.ClearAll();
            Motion.ResetAll();
        }

        // ---------------------------------------------------------------- shared feel

        // Input via Controls.
        internal static bool Crouching(Player p) => Controls.CrouchHeld(p);

        internal static float SideInput(Player p)
        {
            float side = 0f;
            if (Controls.LeftHeld(p)) side -= 1f;
            if (Controls.RightHeld(p)) side += 1f;
            return side;
        }

        /// <summary>Ground straight below the player, ignoring players.</summary>
        internal static RaycastHit2D Ground(Player p, float dist)
        {
            var hit = Physics2D.Raycast(p.transform.position, Vector2.down, dist, Util.GroundMask);
            return hit && hit.collider != null && Util.PlayerFromCollider(hit.collider) == null ? hit : default;
        }

        /// <summary>A ray in any direction, the same exclusions as Ground.</summary>
        internal static RaycastHit2D Cast(Player p, Vector2 dir, float dist)
        {
            var hit = Physics2D.Raycast(p.transform.position, dir, dist, Util.GroundMask);
            return hit && hit.collider != null && Util.PlayerFromCollider(hit.collider) == null ? hit : default;
        }

        internal static void Tick()
        {
            if (PlayerManager.instance == null || PlayerManager.instance.players == null) return;
            foreach (var player in PlayerManager.instance.players)
            {
                if (player == null || player.data == null) continue;
                try
                {
                    TickPlayer(player);
                }
                catch (Exception ex) { Plugin.Warn($"Movement (player {player.playerID}): {ex.Message}"); }
            }
        }

        static void TickPlayer(Player player)
        {
            var weapons = Loadout.Of(player);
            // Card components are kept on every client; the moves themselves run only for the owner.
            if ((weapons & Weapon.Stilts) != 0) Stilts.Ensure(player);
            if ((weapons & Weapon.Catapult) != 0) Catapult.Ensure(player);
            if ((weapons & Weapon.Plunge) != 0) Plunge.Ensure(player);
            // Every remote player stops here, so State entries are only ever created for players
            // this client owns. On other clients IsGliding, IsSkating and IsOnCeiling return false
            // and effects come only through the RPCs.
            if (!Util.IsMine(player)) return;
            var s = Of(player);
            // While dead or not simulated, each active move is switched off through its setter, so
            // the RPC also hides its effect on every client.
            if (!Util.Alive(player) || !Motion.Simulated(player))
            {
                if (s.Gliding) SetGlide(player, s, false);
                if (s.Skating) SetSkate(player, s, false);
                if (s.OnSurface) SetSurface(player, s, false);
                return;
            }

            // Each move has its own try so a throw in one still lets the rest run. Surface runs
            // first, so the IsOnCeiling checks in Glide and Skate already see a cling made this
            // frame.
            try
            {
                if ((weapons & Weapon.Headroom) != 0) Surface(player, s);
                else if (s.OnSurface) SetSurface(player, s, false);
            }
            catch (Exception ex) { Plugin.Warn($"Headroom: {ex.Message}"); }
            try
            {
                if ((weapons & Weapon.Featherfall) != 0) Glide(player, s);
                else if (s.Gliding) SetGlide(player, s, false);
            }
            catch (Exception ex) { Plugin.Warn($"Featherfall: {ex.Message}"); }
            try
            {
                if ((weapons & Weapon.SkatingRink) != 0) Skate(player, s);
                else if (s.Skating) SetSkate(player, s, false);
            }
            catch (Exception ex) { Plugin.Warn($"Skating Rink: {ex.Message}"); }
            try
            {
                if ((weapons & Weapon.Passenger) != 0) TrackPlatform(player, s);
            }
            catch (Exception ex) { Plugin.Warn($"Passenger: {ex.Message}"); }
        }

        // ---------------------------------------------------------------- glide

        /// <summary>
        /// Featherfall: while jump is held in the air, the fall is slowed and the player
        /// can steer sideways.
        /// </summary>
        static void Glide(Player p, State s)
        {
            var v = Motion.Velocity(p);
            bool airborne = !Ground(p, GroundReach(p));

            // Glide while jump is held in the air and not rising fast.
            bool want = airborne && Controls.JumpHeld(p) && v.y < 1.5f && !Crouching(p) && !IsSkating(p) && !IsOnCeiling(p) && !Stilts.Raised(p) && !Plunge.Active(p) && p.GetComponent<Ride>() == null;
            // The RPC is sent only on a change, not every frame.
            if (want != s.Gliding) { SetGlide(p, s, want); Controls.Trace((want ? "Featherfall: glide on" : "Featherfall: glide off") + $" for player {p.playerID}"); }
            if (!s.Gliding) return;

            // The step is capped at 0.05 s, so a 0.2 s hitch applies only 0.05 s of steering and
            // drag. Skate and Surface use the same cap.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            float side = SideInput(p);
            if (Mathf.Abs(side) > 0.1f)
                // Steering: chase the side target speed.
                v.x = Mathf.MoveTowards(v.x, side * GlideSpeed * SpeedStat(p), GlideSteer * dt);
            else
                // No side held: bleed off horizontal speed.
                v.x = Mathf.MoveTowards(v.x, 0f, GlideDrag * dt);
            // Ease toward the glide fall speed.
            v.y = Mathf.Lerp(v.y, -GlideFall, Mathf.Clamp01(SkateAccel * dt));
            // The lerp alone would take several frames to slow a fast fall, so this clamps it in
            // the first frame.
            if (v.y < -4.5f) v.y = -4.5f;             // never fall faster than this while gliding

            s.GlideSide = side;                       // read through GlideSideOf
            Motion.SetVelocity(p, v);
            Motion.Grounded(p);
        }

        internal static float GlideSideOf(Player p) => p != null && States.TryGetValue(p.playerID, out var s) ? s.GlideSide : 0f;

        internal static float GroundReach(Player p)
        {
            float scale = p != null ? Mathf.Abs(p.transform.localScale.y) : 1f;
            // The scale is clamped to 0.5..4, so reach runs from 1.05 to 3.15. At scale 1 it is
            // 1.35.
            return 0.75f + 0.6f * Mathf.Clamp(scale, 0.5f, 4f);
        }

        /// <summary>
        /// Missing data counts as 1. Otherwise the stat is clamped to 0.3..3, so extreme stats
        /// cannot stall or explode the moves.
        /// </summary>
        internal static float SpeedStat(Player p) => Mathf.Clamp(p != null && p.data != null && p.data.stats != null ? p.data.stats.movementSpeed : 1f, 0.3f, 3f);

        /// <summary>
        /// True when something other than gravity currently controls the player's fall.
        /// </summary>
        internal static bool HoldsGravity(Player p)
        {
            if (p == null) return false;
            if (States.TryGetValue(p.playerID, out var s) && (s.Gliding || s.OnSurface || s.Skating)) return true;
            if (Stilts.Raised(p)) return true;
            if (p.GetComponent<Ride>() != null) return true;
            if (Plunge.Active(p)) return true;
            if (Tunnels.Riding(p)) return true;
            if (GunController.Surfing(p)) return true;
            if (GunController.Pulled(p)) return true;
            return BlackHoleOrb.Dragging(p);
        }

        /// <summary>
        /// True when the owner's jump should be swallowed: while clinging to a surface, or
        /// while stilts want to rise.
        /// </summary>
        internal static bool SwallowJump(Player p)
        {
            if (p == null || !Util.IsMine(p)) return false;
            if (IsOnCeiling(p)) return true;
            if (Stilts.WantsUp(p)) return true;
            return false;
        }

        static void SetGlide(Player p, State s, bool on)
        {
            s.Gliding = on;
            NetworkingManager.RPC(typeof(Movement), nameof(RPCA_MoveFx), p.playerID, (int)MoveFx.Kind.Glide, on);
        }

        // ---------------------------------------------------------------- skate

        static void Skate(Player p, State s)
        {
            // This reaches 0.35 past GroundReach, so ice is still found a little lower than the
            // glide's airborne test looks.
            var hit = Ground(p, GroundReach(p) + 0.35f);
            // No ice on steep ground, right after a jump, or while another move owns the body.
            if (!hit || hit.normal.y < SkateMinNormal || Time.time - s.SkateJumped <= SkateJumpGrace || Stilts.Raised(p) || Catapult.Busy(p) || Plunge.Active(p) || IsOnCeiling(p) || p.GetComponent<Ride>() != null)
            {
                if (s.Skating) SetSkate(p, s, false);
                return;
            }

            var n = hit.normal;
            // On flat ground n is (0,1) and the tangent is (1,0), so positive speed means
            // rightward. On a slope rising to the right the tangent's y is positive.
            var tangent = new Vector2(n.y, -n.x);

            if (!s.Skating)
            {
                // Entering the ice keeps the current velocity projected onto the slope, so a
                // landing carries its momentum.
                s.SkateSpeed = Vector2.Dot(Motion.Velocity(p), tangent);
                s.SkateHover = Mathf.Clamp(((Vector2)p.transform.position - hit.point).magnitude, 0.4f, 2.5f);
                SetSkate(p, s, true);
                Controls.Trace($"Skating Rink: on ice, player {p.playerID}");
            }

            float dt = Mathf.Min(Time.deltaTime, 0.05f);

            float side = SideInput(p);
            float speed = s.SkateSpeed;
            if (Crouching(p))
                speed = Mathf.MoveTowards(speed, 0f, SkateBrake * dt);
            else if (Mathf.Abs(side) > 0.1f)
            {
                // The counter rate applies only when already moving at 0.5 or more against the
                // input. Below that the normal acceleration applies.
                if (Mathf.Abs(speed) >= 0.5f && Mathf.Sign(side) != Mathf.Sign(speed))
                    speed += side * SkateCounter * dt;                              // turning around
                else
                    speed += side * (SkateAccel + SkateAccelGain * Mathf.Abs(speed)) * SpeedStat(p) * dt;
            }
            // Uphill has a positive tangent.y, so this slows a climb and speeds a descent.
            speed += -12f * tangent.y * dt;                                         // gravity along the slope
            // At 60 fps this multiplies by about 0.999 per frame.
            speed *= 1f - SkateFriction * dt;
            float max = SkateMax * Extras.Stacks.SkateScale(p) * SpeedStat(p);
            s.SkateSpeed = Mathf.Clamp(speed, -max, max);

            // Hold the body at its hover height above the ice.
            var target = hit.point + n * s.SkateHover;
            // Height error along the normal times 15, clamped to ±12. Sitting 0.5 below the hover
            // height gives 7.5 outward.
            var hold = n * Mathf.Clamp(Vector2.Dot(target - (Vector2)p.transform.position, n) * 15f, -12f, 12f);
            // The whole velocity is replaced each frame, so nothing else moves the body while it
            // is on ice.
            Motion.SetVelocity(p, tangent * s.SkateSpeed + hold);
            Motion.Grounded(p);
        }

        /// <summary>
        /// A jump ends the skating and keeps the player off the ice for a short grace.
        /// </summary>
        internal static void SkateJumped(Player p)
        {
            // This only acts while skating, so the grace starts only for a jump made from the ice.
            if (p == null || !States.TryGetValue(p.playerID, out var s) || !s.Skating) return;
            s.SkateJumped = Time.time;
            SetSkate(p, s, false);
        }

        internal static float SkateSpeedOf(Player p) => p != null && States.TryGetValue(p.playerID, out var s) ? s.SkateSpeed : 0f;

        static void SetSkate(Player p, State s, bool on)
        {
            s.Skating = on;
            NetworkingManager.RPC(typeof(Movement), nameof(RPCA_MoveFx), p.playerID, (int)MoveFx.Kind.Skate, on);
        }

        // ---------------------------------------------------------------- headroom

        static float Size(Player p) => Mathf.Clamp(Mathf.Abs(p.transform.localScale.y), 0.5f, 4f);

        static void Surface(Player p, State s)
        {
            float size = Size(p);
            var pos = (Vector2)p.transform.position;
            var v = Motion.Velocity(p);
            float side = SideInput(p);
            if (!s.OnSurface)
            {
                // SetSurface(false) stamps SurfaceDropped on every release, including a forced
                // one, so any drop blocks re-attaching for 0.4 s.
                if (Time.time - s.SurfaceDropped < SurfaceCooldown) return;       // dropping is not inviting a re-attach
                // Each of these already owns the body.
                if (Plunge.Active(p) || Stilts.Raised(p) || p.GetComponent<Ride>() != null) return;
                if (Controls.FireHeld(p)) return;

                bool grounded = Ground(p, GroundReach(p));

                // Rising into a roof, or pushing up under it, sticks to it.
                var roof = Cast(p, Vector2.up, 0.9f + 0.8f * size);
                // A normal.y below -0.6 means the face points downward, as under a roof.
                if (roof && roof.normal.y < -0.6f && (v.y > 0.5f || Controls.UpHeld(p)))
                {
                    Attach(p, s, roof);
                    return;
                }

                // Pushing into a wall in the air, or while holding up, sticks to it.
                if (Mathf.Abs(side) > 0.1f && (!grounded || Controls.UpHeld(p)))
                {
                    var dir = side > 0f ? Vector2.right : Vector2.left;
                    var wall = Cast(p, dir, 0.7f + 0.6f * size);
                    // The wall's normal must point against the pressed side, meaning the player is
                    // pushing into it.
                    if (wall && Mathf.Abs(wall.normal.x) > 0.6f && Mathf.Sign(wall.normal.x) != Mathf.Sign(side))
                        Attach(p, s, wall);
                }
                return;
            }

            var n = s.SurfaceNormal;
            // A wall attach accepts normal.y up to 0.8. A sloped face with normal.y above 0.5 can
            // therefore be attached, and it is released here on the next frame.
            if (n.y > 0.5f)
            {
                Drop(p, s, Vector2.zero, "floor");                               // reached the floor: done
                return;
            }

            if (Controls.FireHeld(p))
            {
                Drop(p, s, Vector2.zero, "fired");                               // firing lets go
                return;
            }

            // Jumping lets go: off a wall it launches away and up, off a roof it just drops.
            bool upside = n.y < -0.5f;
            bool want = Controls.JumpHeld(p);
            // Jump counts only on a fresh press. Holding jump through the attach does not drop at
            // once, because the key must be released first.
            if (!want)
                s.JumpHeldAtAttach = false; // any released frame re-arms edge detection
            if (want && !s.JumpHeldAtAttach)
            {
                bool walled = Mathf.Abs(n.x) > 0.5f;
                // Off a right-hand wall, n is (-1,0). (-1, 0.7) normalised is about (-0.82, 0.57),
                // times 14 gives about (-11.5, 8.0).
                Drop(p, s, walled ? (n + Vector2.up * 0.7f).normalized * SurfaceJumpOff : Vector2.zero, "jumped off");
                return;
            }
            if (upside && Crouching(p)) { Drop(p, s, Vector2.zero, "let go"); return; }
            // Pressing the side the normal points to, away from the wall, pushes off at n × 4.
            if (!upside && Mathf.Abs(side) > 0.1f && Mathf.Sign(side) == Mathf.Sign(n.x))
            {
                Drop(p, s, n * 4f, "pushed away");
                return;
            }

            // Still against the surface? Cast back along the outward normal.
            var under = Physics2D.Raycast(pos, -n, s.SurfaceGap + 0.9f, Util.GroundMask);
            if (!under || under.collider == null || Util.PlayerFromCollider(under.collider) != null) { Drop(p, s, Vector2.zero, "surface ended"); return; }
            // A dot product below 0.7 means the face turned by more than about 45 degrees.
            if (Vector2.Dot(under.normal, n) < 0.7f)
            {
                if (under.normal.y > 0.5f) { Drop(p, s, Vector2.zero, "reached the floor"); return; }
                // The surface turned: follow the new face.
                s.SurfaceNormal = n = under.normal;
                upside = n.y < -0.5f;
            }

            // Along the surface: sideways under a roof, up/down a wall.
            var tangent = new Vector2(-n.y, n.x);
            float step;
            if (upside) step = side * Mathf.Sign(tangent.x);
            else
            {
                float climb = 0f;
                if (Controls.UpHeld(p)) climb += 1f;
                if (Crouching(p)) climb -= 1f;
                step = climb * Mathf.Sign(tangent.y);
                // A tangent with almost no vertical part gives no climb, so Sign cannot flip on
                // noise.
                if (Mathf.Abs(tangent.y) < 0.01f) step = 0f;
            }
            float dt = Mathf.Min(Time.deltaTime, 0.05f);

            // Speed chases a target rather than snapping to it.
            float target = step * SurfaceRun * SpeedStat(p);
            s.SurfaceSpeed = Mathf.MoveTowards(s.SurfaceSpeed, target, SurfaceAccel * dt);

            // The path ahead is checked only once moving faster than 0.5.
            if (Mathf.Abs(s.SurfaceSpeed) > 0.5f)
            {
                var dir = tangent * Mathf.Sign(s.SurfaceSpeed);
                var block = Physics2D.Raycast(pos, dir, 0.55f + 0.5f * size, Util.GroundMask);
                // A dot product below -0.5 means the face ahead points back toward the player.
                if (block && block.collider != null && Util.PlayerFromCollider(block.collider) == null && Vector2.Dot(block.normal, dir) < -0.5f)
                {
                    // A floor ahead ends the cling; any other face ahead is taken over.
                    if (block.normal.y > 0.5f) { Drop(p, s, Vector2.zero, "reached the floor"); return; }
                    s.SurfaceNormal = block.normal;
                    // The gap is re-measured to the new face, clamped to 0.4..2.5 like on attach.
                    s.SurfaceGap = Mathf.Clamp(((Vector2)p.transform.position - block.point).magnitude, 0.4f, 2.5f);
                    s.SurfaceSpeed = 0f;
                    Motion.SetVelocity(p, Vector2.zero);
                    Motion.Grounded(p);
                    return;
                }
            }

            // Keep the clearance: push toward or away from the surface to hold the gap.
            float gap = Vector2.Dot(under.point + n * s.SurfaceGap - pos, n);
            var hold = n * Mathf.Clamp(gap * SurfaceJumpOff, -6f, 6f);

            Motion.SetVelocity(p, tangent * s.SurfaceSpeed + hold);
            Motion.Grounded(p);
        }

        static void Attach(Player p, State s, RaycastHit2D hit)
        {
            s.SurfaceNormal = hit.normal;
            // The 0.05 offset makes the held gap sit just inside the distance measured at contact.
            s.SurfaceGap = Mathf.Clamp(((Vector2)p.transform.position - hit.point).magnitude - 0.05f, 0.4f, 2.5f);
            s.SurfaceStart = Time.time;
            s.SurfaceSpeed = 0f;
            s.JumpHeldAtAttach = Controls.JumpHeld(p);
            SetSurface(p, s, true);
            Motion.SetVelocity(p, Vector2.zero);
            Motion.Grounded(p);
            Controls.Trace($"Headroom: stuck to surface with normal {hit.normal} for player {p.playerID}");
        }

        static void Drop(Player p, State s, Vector2 push, string why)
        {
            SetSurface(p, s, false);
            var v = Motion.Velocity(p);
            // A push longer than 0.1 replaces the velocity, and a zero push keeps it.
            if (push.sqrMagnitude > 0.01f) v = push;                                  // a launch replaces the velocity
            else if (s.SurfaceNormal.y < -0.5f) v.y = Mathf.Min(v.y, -SurfaceDropSpeed); // off a roof: fall away at once
            else v += s.SurfaceNormal * 1.5f;                                          // off a wall: ease away from it
            Motion.SetVelocity(p, v);
            Controls.Trace($"Headroom: dropped ({why}) for player {p.playerID}");
        }

        static void SetSurface(Player p, State s, bool on)
        {
            if (!on)
                s.SurfaceDropped = Time.time;
            s.OnSurface = on;
            NetworkingManager.RPC(typeof(Movement), nameof(RPCA_MoveFx), p.playerID, (int)MoveFx.Kind.Surface, on);
        }

        // ---------------------------------------------------------------- passenger carry

        /// <summary>
        /// Remember the moving platform under your feet, and how fast it is moving.
        /// </summary>
        static void TrackPlatform(Player p, State s)
        {
            var hit = Ground(p, 1.4f);
            var col = hit ? hit.collider : null;
            // Only something that can move counts as a platform.
            if (col == null || (col.attachedRigidbody == null && col.GetComponentInParent<NetworkPhysicsObject>() == null))
            {
                s.Platform = null;
                return;
            }

            var platformPos = (Vector2)col.transform.position;
            // Speed is measured only when the same collider was under the player last frame. The
            // first frame on a platform just records its position.
            if (s.Platform == col && Time.deltaTime > 0.0001f)
            {
                // Measured over frames rather than read off a rigidbody.
                var vel = (platformPos - s.PlatformLast) / Time.deltaTime;
                // Speeds of 0.5 or less do not refresh PlatformSeen, so a still platform never
                // arms the carry.
                if (vel.magnitude > 0.5f)
                {
                    s.PlatformVel = vel;
                    s.PlatformSeen = Time.time;
                    var rb = col.attachedRigidbody;
                    s.PlatformMass = rb != null ? rb.mass : 1f;
                }
            }
            s.Platform = col;
            s.PlatformLast = platformPos;
        }

        /// <summary>
        /// Passenger: a jump shortly after riding a moving platform carries the platform's
        /// speed, scaled up with its mass.
        /// </summary>
        internal static void AfterJump(Player p)
        {
            if (p == null || !Util.IsMine(p) || !Loadout.Has(p, Weapon.Passenger) || !States.TryGetValue(p.playerID, out var s)) return;
            // The carry is possible only within 0.3 s of the last moving sample.
            if (Time.time - s.PlatformSeen > PassengerWindow) return;

            // Mass 1 gives 1.05 and mass 4 gives 1.5. Masses up to about 0.67 give 1, and masses
            // from about 10.7 up give 2.5.
            float boost = Mathf.Clamp(0.9f + 0.15f * s.PlatformMass, 1f, 2.5f);
            var carry = s.PlatformVel * boost;

            if (carry.magnitude > 45f) carry = carry.normalized * 45f;

            Motion.SetVelocity(p, Motion.Velocity(p) + carry);
            // The sample is consumed here, so one ride gives at most one boost.
            s.PlatformSeen = -99f;
            NetworkingManager.RPC(typeof(Movement), nameof(RPCA_Launch), p.playerID, carry.x, carry.y);
        }

        /// <summary>The Passenger launch burst, shown on every client.</summary>
        [UnboundRPC]
        public static void RPCA_Launch(int pid, float bx, float by)
        {
            var p = Util.PlayerById(pid);
            if (p == null) return;
            var at = (Vector2)p.transform.position + Vector2.down * 0.8f;
            // The burst grows with the carry: at the 45 cap it is 1.2 + 1.35 = 2.55.
            Fx.Burst(at, 1.2f + new Vector2(bx, by).magnitude * 0.03f, new Color(1f, 0.85f, 0.4f, 0.9f));
            Perks.Sparks(at, new Vector2(bx, by).normalized, new Color(1f, 0.9f, 0.6f, 1f), 40f, 4f, 10f, 8, 0.3f, 0.06f, 15f);
            Sfx.Play(Sfx.PassengerLaunch, 0.6f);
        }

        [UnboundRPC]
        public static void RPCA_Stilts(int pid, bool up)
        {
            var s = Stilts.Of(Util.PlayerById(pid));
            if (s != null) { s.Remote(up); s.Sound(up); }
        }

        [UnboundRPC]
        public static void RPCA_Catapult(int pid, int state, float power)
        {
            var c = Catapult.Of(Util.PlayerById(pid));
            if (c != null) c.Remote(state, power);
        }

        /// <summary>Shows or hides a movement effect for a player on every client.</summary>
        [UnboundRPC]
        public static void RPCA_MoveFx(int pid, int kind, bool on)
        {
            var p = Util.PlayerById(pid);
            if (p != null) MoveFx.Set(p, kind, on);
        }

    }
}
