using System;
using System.Collections.Generic;
using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;
using JaldaVia.Core;

namespace JaldaVia.Extras
{
    /// <summary>
    /// Per-player state for Redline and Rubber Soul, keyed by playerID. The owning client
    /// simulates; RPCs copy the results to every client.
    /// </summary>
    public static class Boosts
    {
        internal static readonly Dictionary<int, State> States = new Dictionary<int, State>();

        internal sealed class State
        {
            internal int Level;                       // Redline, 0..10
            internal float Charge;
            internal float Rubber = 0;
            /// <summary>
            /// -99 puts the window far in the past, so a fresh state has no active buff and no
            /// recent bounce.
            /// </summary>
            internal float RubberUntil = -99f;
            internal bool ShotSent;
            internal float BouncedAt = -99f;
            internal Vector2 LastVelocity;
            internal float NextGlow;
            internal SpriteRenderer Bar, Back;
        }

        /// <summary>
        /// Creates the entry on first use; entries are never removed, only reset.
        /// </summary>
        internal static State Of(int playerId)
        {
            if (!States.TryGetValue(playerId, out State s)) { s = new State(); States[playerId] = s; }
            return s;
        }

        /// <summary>
        /// Sprites are hidden, not destroyed, so Draw can reuse them. BouncedAt and NextGlow are
        /// left as they are.
        /// </summary>
        internal static void ResetAll()
        {
            foreach (State s in States.Values)
            {
                Hide(s);
                s.Level = 0; s.Charge = 0; s.Rubber = 0; s.RubberUntil = -99f;
                s.ShotSent = false; s.LastVelocity = Vector2.zero;
            }
        }

        /// <summary> Bonus damage from Redline: up to a % of the level reached, per copy. </summary>
        internal const int RedlineSteps = 10;
        internal const float RedlineMax = 0.5f;        // at 10/10, +50% damage

        /// <summary> Redline gains building charge, and slowly loses it when holding still. </summary>
        internal const float RedlineBuildSpeed = 9f; // The speed at which the meter starts to build, at full speed stat.
        internal const float RedlineIdleSpeed = 3f; // Below this speed, you're idle.
        internal const float RedlineDrain = 1f / 6f;

        /// <summary>
        /// Charge stays in 0..1. With speedStat 1, it gains 0.14/s at speed 9 and 0.40/s at 34 or more.
        /// Between 3 and 9 it holds. Below 3 it drains from full to empty in 6 s.
        /// </summary>
        internal static float RevMeter(float charge, float speed, float dt, float speedStat)
        {
            // The stat is clamped to 0.4..1, so at the floor the thresholds drop to 3.6 and 1.2.
            float need = RedlineBuildSpeed * Mathf.Clamp(speedStat, 0.4f, 1f);
            float idle = RedlineIdleSpeed * Mathf.Clamp(speedStat, 0.4f, 1f);
            if (speed >= need)
            {
                float above = Mathf.Clamp01((speed - need) / 25f);
                charge += dt * (0.14f + 0.26f * above);
            }
            else if (speed < idle)
            {
                charge -= dt * RedlineDrain;
            }
            return Mathf.Clamp01(charge);
        }

        private static void Rev(Player p, State s, float speed, float dt)
        {
            s.Charge = RevMeter(s.Charge, speed, dt, Stat.Speed(p));
            // The 0.001 keeps float error from dropping a step, such as 0.3 * 10 landing just
            // under 3.
            int step = (int)(s.Charge * RedlineSteps + 0.001f);
            // Only step changes go over the network; the charge itself stays on the owner.
            if (step != s.Level)
            {
                s.Level = step;
                NetworkingManager.RPC(typeof(Boosts), nameof(RPC_Redline), p.playerID, step);
            }
        }

        /// <summary>
        /// E.g. level 4 with 2 copies gives 0.5 * 0.4 * 2 = +40% damage.
        /// </summary>
        internal static float RedlineBonus(int level, float copies)
        {
            return RedlineMax * Mathf.Clamp01(level / (float)RedlineSteps) * copies;
        }

        /// <summary>
        /// Rubber Soul: reverse the hard part of your velocity and add some.
        /// <para>Damps the tangential part, flips the normal part with at least a minimum push.</para>
        /// </summary>
        internal static Vector2 Reflect(Vector2 velocity, Vector2 normal, float copies)
        {
            // normal is taken as unit length; into is the speed toward the surface, along is the
            // sliding part.
            float into = -Vector2.Dot(velocity, normal);
            Vector2 along = velocity + normal * into;
            // Copies scale only the outward push. E.g. v (-20,0) off normal (1,0) gives shove
            // max(14, 17) = 17, and the wall lift makes the result (17,5).
            float shove = Mathf.Max(RubberMinOut, into * RubberRestitution) * copies;
            Vector2 result = along * RubberRestitution + normal * shove;
            // Off a wall or steep slope, lift a little, so you arc up.
            if (Mathf.Abs(normal.x) > 0.7f) result += new Vector2(0f, 5f);
            return result;
        }

        internal const float RubberMinInto = 8f;     // Below this, the wall barely registers.
        internal const float RubberRestitution = 0.85f;
        internal const float RubberMinOut = 14f;     // At least this much outward speed after.
        internal const float RubberMinBonus = 0.2f;
        internal const float RubberMaxBonus = 0.8f;
        internal const float RubberFullSpeed = 40f;
        internal const float RubberHold = 5f;        // The buff lasts this long, until you shoot.
        internal const float RubberFlight = 1.5f;    // After the shot, the buff lasts this long.
        internal const float RubberAfterHit = 0.2f;  // After the first hit, the bonus lasts this long.

        /// <summary>How hard a wall was hit sets the size of the bonus.</summary>
        internal static float RubberBonus(float speedInto, float copies)
        {
            // E.g. 20 into the wall gives k 0.5, so 0.2 + 0.6 * 0.5 = 0.5 per copy; 40 or more
            // gives 0.8.
            float k = Mathf.Clamp01(speedInto / RubberFullSpeed);
            return (RubberMinBonus + (RubberMaxBonus - RubberMinBonus) * k) * copies;
        }

        /// <summary> Damage from Redline and Rubber Soul, for a bullet. </summary>
        internal static float Damage(Player attacker)
        {
            // Players with no state deal normal damage.
            if (attacker == null || !States.TryGetValue(attacker.playerID, out State s)) return 1f;
            float scale = 1f;
            if (s.Level > 0 && Runtime.Loadout.Has(attacker, Stacks.Redline))
                scale *= 1f + RedlineBonus(s.Level, Stacks.Scale(attacker, Stacks.Redline));
            if (s.Rubber > 0f && Time.time < s.RubberUntil)
            {
                scale *= 1f + s.Rubber;
                // The first hit cuts the window to 0.2 s, so hits in that span share the bonus;
                // Min never lengthens it.
                s.RubberUntil = Mathf.Min(s.RubberUntil, Time.time + RubberAfterHit);
            }
            return scale;
        }

        internal static void Tick()
        {
            if (PlayerManager.instance == null || PlayerManager.instance.players == null) return;
            // Capped at 0.05 s, so a frame hitch cannot add a large jump of charge.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            List<Player> players = PlayerManager.instance.players;
            for (int i = 0; i < players.Count; i++)
            {
                Player p = players[i];
                if (p == null || p.data == null) continue;
                // Caught per player, so one failure does not skip the rest of the list.
                try
                {
                    Weapon w = Runtime.Loadout.Of(p);
                    bool revOn = (w & Stacks.Redline) != 0;
                    bool rubOn = (w & Stacks.RubberSoul) != 0;
                    // Without either card the meter is hidden, but its state is kept.
                    if (!revOn && !rubOn) { if (States.TryGetValue(p.playerID, out State old)) Hide(old); continue; }
                    State s = Of(p.playerID);
                    bool alive = Runtime.Util.Alive(p);
                    // Only the owner simulates; other clients just draw the level that RPC_Redline
                    // sent.
                    if (Runtime.Util.IsMine(p) && alive)
                    {
                        Vector2 v = Runtime.Motion.Velocity(p);
                        if (revOn) Rev(p, s, v.magnitude, dt);
                        if (rubOn) Bounce(p, s, dt);
                        // Stored after both steps, since Bounce reads it on the next frame.
                        s.LastVelocity = Runtime.Motion.Velocity(p);
                    }
                    Draw(p, s, revOn && alive);
                    if (rubOn && alive && s.Rubber > 0f && Time.time < s.RubberUntil && Time.time >= s.NextGlow)
                    {
                        // Limits the glow to one burst every 0.35 s while the buff lasts.
                        s.NextGlow = Time.time + 0.35f;
                        Runtime.Fx.Burst(p.transform.position, 0.9f, new Color(1f, 0.6f, 0.2f, 0.7f));
                    }
                }
                catch (Exception e) { Guard.Warn("Rubber Soul / Redline", e); }
            }
        }

        private static void Bounce(Player p, State s, float dt)
        {
            Vector2 v = s.LastVelocity;
            float speed = v.magnitude;
            if (speed < RubberMinInto) return;
            // One bounce at a time, and never while on a ceiling, skating, plunging or riding.
            if (Time.time - s.BouncedAt < 0.3f) return;
            if (Runtime.Movement.IsOnCeiling(p) || Runtime.Movement.IsSkating(p) || Runtime.Plunge.Active(p)
                || p.GetComponent<Runtime.Ride>() != null) return;

            Vector2 pos = p.transform.position;
            Vector2 dir = v * (1f / speed);
            // Reach covers the ground probe, this frame's travel and a 0.25 margin, so the ray
            // reaches at least as far as the player moves this frame.
            float reach = Runtime.Movement.GroundReach(p) + speed * dt + 0.25f;
            RaycastHit2D hit = Physics2D.Raycast(pos, dir, reach, Runtime.Util.GroundMask);
            if (!hit) return;
            // Normals with y above 0.5 are slopes under 60 degrees.
            Vector2 normal = hit.normal;
            // A floor or a gentle slope is not a wall.
            if (normal.y > 0.5f) return;
            float into = -Vector2.Dot(v, normal);
            // The part of the speed into the wall must pass the threshold too; a glancing hit at
            // high speed does not count.
            if (into < RubberMinInto) return;

            float copies = Stacks.Scale(p, Stacks.RubberSoul);
            Vector2 bounced = Reflect(v, normal, copies);
            s.BouncedAt = Time.time;
            Slip.Cancel(p);
            Runtime.Motion.SetVelocity(p, bounced);
            Runtime.Motion.Grounded(p);
            s.LastVelocity = bounced;
            Runtime.Controls.Trace("Rubber Soul: bounce at " + into.ToString("0.0") + " for player " + p.playerID);
            // The bonus is sent, not set locally, so every client's state takes the same value and
            // window.
            NetworkingManager.RPC(typeof(Boosts), nameof(RPC_Rubber), p.playerID, RubberBonus(into, copies),
                hit.point.x, hit.point.y);
        }

        /// <summary> The next shot starts the flight; then the buff ends, whatever happens to the bullet. </summary>
        internal static void OnBullet(Player owner, GameObject bullet, bool child)
        {
            // Each handler has its own guard, so one throwing does not stop the others.
            try { Wild.OnBullet(owner, bullet, child); } catch (Exception e) { Guard.Warn("Wild Magic", e); }
            try { Spells.OnBullet(owner, bullet, child); } catch (Exception e) { Guard.Warn("Spell cards", e); }

            try
            {
                // Child bullets are skipped, so split shots do not count as the one shot.
                if (child || owner == null || !States.TryGetValue(owner.playerID, out State s)) return;
                // ShotSent makes this fire once per bounce; RPC_Rubber clears it.
                if (s.ShotSent || s.Rubber <= 0f || Time.time >= s.RubberUntil || !Runtime.Util.IsMine(owner)) return;
                s.ShotSent = true;
                NetworkingManager.RPC(typeof(Boosts), nameof(RPC_RubberShot), owner.playerID);
            }
            catch (Exception e) { Guard.Warn("Rubber Soul", e); }
        }

        // ------- The meter under the player -------

        private static void Hide(State s)
        {
            if (s.Bar != null) s.Bar.enabled = false;
            if (s.Back != null) s.Back.enabled = false;
        }

        private static void Draw(Player p, State s, bool show)
        {
            // Level 0 hides the meter, so it shows only once charge reaches 0.1.
            if (!show || s.Level <= 0) { Hide(s); return; }
            // Made once per player, then reused.
            if (s.Bar == null)
            {
                s.Back = Runtime.Fx.MakeSprite("CGC_RedlineBack", Runtime.Fx.Pixel, new Color(0f, 0f, 0f, 0.45f), 7);
                s.Bar = Runtime.Fx.MakeSprite("CGC_Redline", Runtime.Fx.Pixel, new Color(1f, 0.8f, 0.2f, 1f), 8);
            }
            // Keeps the meter between 0.6 and 3 times its base size.
            float sz = Mathf.Clamp(Mathf.Abs(p.transform.localScale.x), 0.6f, 3f);
            float frac = s.Level / (float)RedlineSteps;
            Vector2 a = (Vector2)p.transform.position + new Vector2(-0.6f * sz, -1.4f * sz);
            Vector2 b = a + new Vector2(1.2f * sz, 0f);
            s.Back.enabled = true; s.Bar.enabled = true;
            Runtime.Fx.PlaceLine(s.Back, a, b, 0.14f);
            Runtime.Fx.PlaceLine(s.Bar, a, a + new Vector2(1.2f * sz * frac, 0f), 0.1f);
            // Colour runs from (1, 0.8, 0.2) at level 0 toward (1, 0.15, 0.1) at full.
            s.Bar.color = new Color(1f, 0.8f - 0.65f * frac, 0.2f - 0.1f * frac, 1f);
        }

        [UnboundRPC]
        public static void RPC_Redline(int pid, int level)
        {
            State s = Of(pid);
            // Network input is clamped to 0..10 before it is stored.
            s.Level = Math.Max(0, Math.Min(RedlineSteps, level));
        }

        [UnboundRPC]
        public static void RPC_Rubber(int pid, float bonus, float x, float y)
        {
            State s = Of(pid);
            // Clamped to 0..4, which is five copies' worth at 0.8 each.
            s.Rubber = Mathf.Clamp(bonus, 0f, 4f);
            s.RubberUntil = Time.time + RubberHold;
            // A new bounce re-arms the shot and lets the glow fire at once.
            s.ShotSent = false;
            s.NextGlow = 0f;
            try
            {
                Runtime.Fx.Burst(new Vector2(x, y), 1.6f, new Color(1f, 0.6f, 0.2f, 0.9f));
                Runtime.Sfx.Play(Runtime.Sfx.CounterRelease, 0.3f);
            }
            catch (Exception e) { Guard.Warn("Rubber Soul", e); }
        }

        [UnboundRPC]
        public static void RPC_RubberShot(int pid)
        {
            State s = Of(pid);
            s.ShotSent = true;
            // Min, so a late or repeated shot message never extends the window.
            s.RubberUntil = Mathf.Min(s.RubberUntil, Time.time + RubberFlight);
        }
    }
}
