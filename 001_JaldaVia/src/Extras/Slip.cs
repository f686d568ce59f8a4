/*
 * Turns a block into a short aimed dash for players who hold the Slipstream stack, after first
 * passing the block to Spells and Wild. OnBlock adds a Dash record to Live, and Tick advances each
 * record. For Duration, Tick holds the dash velocity, spawns trail effects and calls Strike, which
 * damages and knocks aside each enemy in reach once per dash. Only the client that owns the player
 * moves it and hits; other clients keep a record for the effects alone.
 */
using System.Collections.Generic;
using JaldaVia.Core;
using JaldaVia.Runtime;
using UnityEngine;

namespace JaldaVia.Extras
{
    internal static class Slip
    {
        internal const float Speed = 60f;
        internal const float MaxSpeed = 100f;
        internal const float Duration = 0.2f;
        /// <summary>
        /// Caps the velocity a local dash keeps once it ends.
        /// </summary>
        internal const float ExitSpeed = 24f;
        internal const float HitDamage = 0.6f;
        internal const float HitReach = 1.5f;
        internal const float Knock = 4500f;

        internal sealed class Dash
        {
            internal Player P;
            internal Vector2 Dir;
            internal float Speed;
            internal float Until;
            internal bool Local;
            internal float NextTrail;
            /// <summary>
            /// Player IDs already struck during this dash, so each enemy is hit once per dash.
            /// </summary>
            internal readonly HashSet<int> Hit = new HashSet<int>();
        }

        internal static readonly List<Dash> Live = new List<Dash>();

        internal static void ResetAll()
        {
            Live.Clear();
        }

        /// <summary>
        /// e.g. copies 1.2 gives 72; copies 2 would give 120 and is capped at 100. OnBlock passes
        /// stack scale times move speed clamped to 0.6 to 2.
        /// </summary>
        internal static float SpeedFor(float copies)
        {
            return Mathf.Min(MaxSpeed, Speed * copies);
        }

        internal static void Cancel(Player p)
        {
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                if (Live[i].P == p) Live.RemoveAt(i);
            }
        }

        internal static void OnBlock(Player p)
        {
            try
            {
                try { Spells.OnBlock(p); }
                catch (System.Exception e) { Guard.Warn("Spell cards", e); }
                try { Wild.OnBlock(p); }
                catch (System.Exception e) { Guard.Warn("Wild Magic", e); }
                if (p == null || !Util.Alive(p) || !Loadout.Has(p, Stacks.Slipstream)) return;

                // Drops any running dash for this player first, so blocking again restarts the
                // dash instead of stacking one.
                Cancel(p);

                var d = new Dash();
                d.P = p;
                d.Local = Util.IsMine(p);
                d.Until = Time.time + Duration;

                if (d.Local)
                {
                    Gun gun = Util.GunOf(p);
                    // A local dash with no gun or no aim returns before it is added, so no effect
                    // or sound plays either.
                    if (gun == null) return;
                    Vector2 aim = Util.AimDirection(gun);
                    if (aim.sqrMagnitude < 0.0001f) return;
                    d.Dir = aim.normalized;
                    d.Speed = SpeedFor(Stacks.Scale(p, Stacks.Slipstream)
                        * Mathf.Clamp(Stat.Speed(p), 0.6f, 2f));
                    Motion.SetVelocity(p, d.Dir * d.Speed);
                    Motion.Grounded(p);
                    Controls.Trace("Slipstream: dash for player " + p.playerID);
                }

                Live.Add(d);
                Fx.Burst(p.transform.position, 1.4f, new Color(0.8f, 0.95f, 1f, 0.8f));
                Sfx.Play(Sfx.TunnelWhoosh, 0.3f);
            }
            catch (System.Exception e)
            {
                Guard.Warn("Slipstream", e);
            }
        }

        internal static void Tick()
        {
            // Iterates backwards so RemoveAt does not skip records.
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                Dash d = Live[i];
                try
                {
                    if (d.P == null || !Util.Alive(d.P))
                    {
                        Live.RemoveAt(i);
                        continue;
                    }

                    Vector2 pos = d.P.transform.position;

                    if (Time.time >= d.NextTrail)
                    {
                        d.NextTrail = Time.time + 0.04f;
                        Fx.Burst(pos, 0.7f, new Color(0.8f, 0.95f, 1f, 0.5f));
                    }

                    if (Time.time >= d.Until)
                    {
                        // On expiry the local player keeps its dash direction, but no faster than
                        // ExitSpeed.
                        if (d.Local) Motion.SetVelocity(d.P, d.Dir * Mathf.Min(d.Speed, ExitSpeed));
                        Live.RemoveAt(i);
                        continue;
                    }

                    if (!d.Local) continue;

                    Motion.SetVelocity(d.P, d.Dir * d.Speed);
                    Motion.Grounded(d.P);
                    Strike(d, pos);
                }
                catch (System.Exception e)
                {
                    Guard.Warn("Slipstream", e);
                    // A record that throws is dropped instead of being retried next frame.
                    Live.RemoveAt(i);
                }
            }
        }

        private static void Strike(Dash d, Vector2 pos)
        {
            if (PlayerManager.instance == null || PlayerManager.instance.players == null) return;

            // Reach scales with the dasher's horizontal scale clamped to 0.6 to 3, e.g. scale 2
            // reaches 3 units.
            float size = Mathf.Clamp(Mathf.Abs(d.P.transform.localScale.x), 0.6f, 3f);
            List<Player> all = PlayerManager.instance.players;
            for (int i = 0; i < all.Count; i++)
            {
                Player enemy = all[i];
                if (enemy == null || enemy == d.P) continue;
                if (!Util.Alive(enemy) || !Util.IsEnemy(d.P, enemy)) continue;
                if (d.Hit.Contains(enemy.playerID)) continue;

                Vector2 there = enemy.transform.position;
                Vector2 off = there - pos;
                if (off.magnitude > HitReach * size) continue;

                d.Hit.Add(enemy.playerID);
                Stat.Hit(d.P, enemy, Util.BulletDamage(Util.GunOf(d.P)) * HitDamage, pos);

                // Knockback blends the dash direction with a sideways push toward the side of the
                // path the enemy is on, normalised and scaled to Knock.
                Vector2 side = new Vector2(-d.Dir.y, d.Dir.x);
                float lean = Vector2.Dot(off, side) >= 0f ? 1f : -1f;
                Util.Push(enemy, (d.Dir * 0.6f + side * 0.8f * lean).normalized * Knock, 0.4f);
                Fx.Burst(enemy.transform.position, 1.5f, new Color(1f, 1f, 1f, 0.9f));
            }
        }
    }
}
