/*
 * Three static helpers share process-wide state and are driven by per-frame Tick calls. Quiet
 * lowers the volume of four named clips with per-kind cooldowns and caps, filters and synthesises
 * sample buffers, fades surface loops by how fast they move, and splits a fixed volume budget
 * across registered saw sounds. RideSafe records when each player was last seen riding, turns
 * projectile speed into a clamped scale, and puts the rider's own health handler on its bullet's
 * hit list so the bullet passes over them. Pen keeps one sprite renderer per string key for
 * drawing dots and lines, which can be hidden by key prefix or destroyed together. SawStarted must
 * register a saw before Tick can rebalance it.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Reflection;
using JaldaVia.Runtime;
using Sonigon;
using UnityEngine;

namespace JaldaVia.Extras
{
    /// <summary>
    /// All state below is static; Kinds and LastPlayed are only ever added to or overwritten, never
    /// cleared.
    /// </summary>
    internal static class Quiet
    {
        // One entry per sound kind:
        //   0 not one of these clips (left alone)
        //   1 ball hit
        //   2 ball swish
        //   3 saw shatter
        //   4 ceiling stick
        private const int None = 0;

        private const int BallHit = 1;

        private const int BallSwish = 2;
        private const int SawShatter = 3;
        private const int CeilingStick = 4;

        /// <summary>
        /// Loudest level the surface loop is driven to; speeds at or below 1 unit per second give
        /// 0, and SurfaceFullSpeed or faster gives this value.
        /// </summary>
        internal const float SurfaceMax = 0.06f;

        internal const float SurfaceFullSpeed = 10f;

        /// <summary>
        /// Total volume shared by all live saws, so each saw gets less as more play at once.
        /// </summary>
        internal const float SawBudget = 0.14f;

        /// <summary>
        /// Envelope lengths in seconds used by Tick; a saw older than SawLife gets volume 0.
        /// </summary>
        internal const float SawFadeIn = 0.15f;
        internal const float SawFadeOut = 0.35f;
        internal const float SawLife = 5f;
        private static readonly Dictionary<int, Vector2> SurfaceAt = new Dictionary<int, Vector2>();
        private static readonly Dictionary<int, int> Kinds = new Dictionary<int, int>();
        /// <summary>
        /// Indexed by kind; -99 lets the first play of each kind pass its cooldown. Slot 0 is never
        /// read because None returns early.
        /// </summary>
        private static readonly float[] LastPlayed = { -99f, -99f, -99f, -99f, -99f };
        /// <summary>
        /// Minimum seconds between audible plays of the same kind.
        /// </summary>
        private static readonly float[] Cooldown = { 0f, 0.35f, 1f, 0.25f, 0.6f };

        private static readonly float[] Scale = { 1f, 0.4f, 0.4f, 0.4f, 0.3f };

        private static readonly float[] Cap = { 1f, 0.13f, 0.1f, 0.25f, 0.15f };

        /// <summary>
        /// For a BallHit clip asked at 1.0: 1.0 × 0.4 = 0.4, capped to 0.13. A repeat within 0.35 s
        /// returns 0 without touching the timestamp, so the cooldown runs from the last audible
        /// play.
        /// </summary>
        internal static float Volume(AudioClip? clip, float volume)
        {
            try
            {
                if (clip == null)
                {
                    return volume;
                }

                int kind = KindOf(clip);
                if (kind == None)
                {
                    return volume; // a game sound: leave it alone
                }

                // Unscaled time keeps cooldowns working while the game's time scale is slowed or
                // zero.
                float now = Time.unscaledTime;
                if (now - LastPlayed[kind] < Cooldown[kind])
                {
                    return 0f;
                }

                LastPlayed[kind] = now;
                return Mathf.Min(Cap[kind], Mathf.Max(0f, volume) * Scale[kind]);
            }
            catch
            {
                // Any failure falls back to the caller's volume unchanged.
                return volume;
            }
        }

        /// <summary>
        /// One-pole low-pass applied in place: each output moves a quarter of the way toward its
        /// input, so a run of 1s gives 0.25, 0.4375, 0.578. Filter state starts at 0 on every call.
        /// NaN and infinite samples count as 0, and the same array is returned.
        /// </summary>
        internal static float[] Soften(float[] samples)
        {
            if (samples == null)
            {
                return samples;
            }

            float filtered = 0f;
            for (int i = 0; i < samples.Length; i++)
            {
                float raw = samples[i];
                if (float.IsNaN(raw) || float.IsInfinity(raw))
                {
                    raw = 0f;
                }

                filtered += 0.25f * (raw - filtered);
                samples[i] = filtered;
            }

            return samples;
        }

        internal static float[] SawLoop()
        {
            // One second of audio at Dsp.Rate. Every component (120, 240, 360, 720, 960 Hz and the
            // 4 Hz swell) completes whole cycles in that second, so the buffer loops without a
            // seam.
            float[] samples = new float[Dsp.Rate];
            for (int i = 0; i < samples.Length; i++)
            {
                double time = i / (double)Dsp.Rate;

                double hum = Math.Sin(2 * Math.PI * 120 * time) + (0.3 * Math.Sin(2 * Math.PI * 240 * time)) + (0.12 * Math.Sin(2 * Math.PI * 360 * time));

                double arcs = (0.08 * Math.Sin(2 * Math.PI * 720 * time)) + (0.04 * Math.Sin(2 * Math.PI * 960 * time));

                double swell = 0.85 + (0.15 * Math.Cos(2 * Math.PI * 4.0 * time));
                // Peak magnitude is at most (1.42 + 0.12) × 1 × 0.12 ≈ 0.185.
                samples[i] = (float)((hum + arcs) * swell * 0.12);
            }

            return samples;
        }

        internal static bool NoGameSound(SoundEvent ev, Vector2 at)
        {
            return false;
        }

        internal static void SawStarted(SawHazard? saw)
        {
            try
            {
                if (saw == null || saw._sound == null)
                {
                    return;
                }

                // Starts very quiet so the saw is not loud before the next Tick sets its share of
                // the budget; a saw is added only once.
                saw._sound.volume = 0.035f;
                if (!Saws.Contains(saw))
                {
                    Saws.Add(saw);
                }
            }
            catch (Exception error)
            {
                Guard.Warn("Saw sound", error);
            }
        }

        /// <summary>
        /// Only the saw list is cleared; clip kinds, cooldowns and surface positions persist.
        /// </summary>
        internal static void ResetAll()
        {
            Saws.Clear();
        }

        private static readonly List<SawHazard> Saws = new List<SawHazard>();

        /// <summary>
        /// The target rises linearly from speed 1 to SurfaceFullSpeed; speed 5.5 gives 0.5 × 0.06 =
        /// 0.03. MoveTowards limits change to 0.5 per second, so going from 0 to the full 0.06
        /// takes 0.12 s.
        /// </summary>
        internal static float SurfaceVolume(float current, float speed, float dt)
        {
            float target = SurfaceMax * Mathf.Clamp01((speed - 1f) / (SurfaceFullSpeed - 1f));
            return Mathf.MoveTowards(current, target, dt * 0.5f);
        }

        internal static void SurfaceTick()
        {
            var alive = MoveFx.All;
            if (alive.Count == 0)
            {
                if (SurfaceAt.Count > 0)
                {
                    SurfaceAt.Clear();
                }

                return;
            }

            // The floor on dt avoids dividing by zero on a zero-length frame.
            float dt = Mathf.Max(0.0001f, Time.deltaTime);
            for (int i = 0; i < alive.Count; i++)
            {
                MoveFx fx = alive[i];
                if (fx == null || fx._kind != 2 || fx._loop == null)
                {
                    continue;
                }

                int key = fx.GetInstanceID();
                Vector2 now = fx.transform.position;
                // Speed is the distance moved since the previous frame divided by dt; an object
                // seen for the first time reads speed 0.
                float speed = SurfaceAt.TryGetValue(key, out Vector2 before) ? (now - before).magnitude / dt : 0f;
                SurfaceAt[key] = now;

                fx._loop.volume = Quiet.SurfaceVolume(fx._loop.volume, speed, dt);
                fx._loop.pitch = 0.8f;
            }

            // Clearing past 64 tracked objects makes every surface loop read speed 0 for one
            // frame.
            if (SurfaceAt.Count > 64)
            {
                SurfaceAt.Clear();
            }
        }

        internal static void Tick()
        {
            try
            {
                // A surface failure is logged and does not stop the saw step below.
                SurfaceTick();
            }
            catch (Exception error)
            {
                Guard.Warn("Headroom sound", error);
            }

            if (Saws.Count == 0)
            {
                return;
            }

            // Walking backwards lets RemoveAt drop dead saws without skipping the next entry.
            for (int i = Saws.Count - 1; i >= 0; i--)
            {
                SawHazard saw = Saws[i];
                if (saw == null || saw._sound == null)
                {
                    Saws.RemoveAt(i);
                }
            }

            int active = Saws.Count;
            if (active == 0)
            {
                return;
            }

            // With two saws each gets 0.07. At age 0.075 s the fade-in is 0.5, giving 0.035; at
            // age 4.9 s the fade-out is 0.1 / 0.35 ≈ 0.29. Age uses scaled Time.time, unlike the
            // clip cooldowns.
            float each = SawBudget / active;
            for (int i = 0; i < active; i++)
            {
                SawHazard saw = Saws[i];
                float age = Time.time - saw.Born;
                float fade = Mathf.Clamp01(age / SawFadeIn) * Mathf.Clamp01((SawLife - age) / SawFadeOut);
                saw._sound.volume = each * fade;
            }
        }

        /// <summary>
        /// Each clip instance is matched once by exact name, and the result, including None for
        /// other clips, is cached by instance id.
        /// </summary>
        private static int KindOf(AudioClip clip)
        {
            int id = clip.GetInstanceID();
            if (Kinds.TryGetValue(id, out int cached))
            {
                return cached;
            }

            string name = clip.name ?? string.Empty;
            cached = None;
            if (name == "CGC_BallHit")
            {
                cached = BallHit;
            }
            else if (name == "CGC_BallSwish")
            {
                cached = BallSwish;
            }
            else if (name == "CGC_SawShatter")
            {
                cached = SawShatter;
            }
            else if (name == "CGC_CeilingStick")
            {
                cached = CeilingStick;
            }

            Kinds[id] = cached;
            return cached;
        }
    }

    internal static class RideSafe
    {
        /// <summary>
        /// Seconds after a player was last seen riding during which Riding still returns true.
        /// </summary>
        internal const float Grace = 0.5f;
        private static readonly Dictionary<int, float> RodeAt = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> BulletScale = new Dictionary<int, float>();
        private static FieldInfo? _playersHit;
        private static bool _resolved;

        internal const float MinSpeedScale = 0.5f;
        internal const float MaxSpeedScale = 3f;

        internal static void ResetAll()
        {
            RodeAt.Clear();
            BulletScale.Clear();
        }

        internal static float SpeedScale(float projectileSpeed)
        {
            // NaN, zero or negative speeds give a neutral 1; otherwise the speed is clamped, so 5
            // becomes 3 and 0.2 becomes 0.5. Positive infinity clamps to 3.
            if (float.IsNaN(projectileSpeed) || projectileSpeed <= 0f)
            {
                return 1f;
            }

            return Mathf.Clamp(projectileSpeed, MinSpeedScale, MaxSpeedScale);
        }

        internal static float SpeedScale(Player? p)
        {
            try
            {
                Gun? gun = JaldaVia.Runtime.Util.GunOf(p);
                return gun != null ? SpeedScale(gun.projectileSpeed) : 1f;
            }
            catch
            {
                return 1f;
            }
        }

        internal static float SpeedScale(RiddenBullet bullet)
        {
            try
            {
                // The scale is fixed at a bullet's first lookup. Past 200 entries the whole cache
                // is dropped and entries are rebuilt on demand.
                int id = bullet.GetInstanceID();
                if (BulletScale.TryGetValue(id, out float cached))
                {
                    return cached;
                }

                ProjectileHit? hit = bullet.GetComponent<ProjectileHit>();
                float scale = hit != null && hit.ownPlayer != null ? SpeedScale(hit.ownPlayer) : 1f;
                if (BulletScale.Count > 200)
                {
                    BulletScale.Clear();
                }

                BulletScale[id] = scale;
                return scale;
            }
            catch
            {
                return 1f;
            }
        }

        internal static float SpeedScale(Ride? ride) => ride != null ? SpeedScale(ride._p) : 1f;

        internal static bool Riding(Player? p)
        {
            if (p == null)
            {
                return false;
            }

            // A player counts as riding if they carry a Ride or RideFx component, or were stamped
            // by Tick within Grace seconds.
            bool strict = p.GetComponent<Ride>() != null || p.GetComponent<RideFx>() != null;
            bool loose = RodeAt.TryGetValue(p.playerID, out float at) && Time.time - at < Grace;

            return strict || loose;
        }

        internal static bool Protects(HealthHandler victim, Player attacker)
        {
            Player? player = victim.GetComponent<Player>() ?? victim.GetComponentInParent<Player>();

            // True only for self-damage: the victim's player is the attacker and is riding.
            return player != null && player == attacker && Riding(player);
        }

        /// <summary>
        /// Stamps the current time for every player with a RideFx glow or a live Ride, which keeps
        /// Riding true for Grace seconds after those components go away.
        /// </summary>
        internal static void Tick()
        {
            var glow = RideFx.All;
            for (int i = 0; i < glow.Count; i++)
            {
                if (glow[i] == null)
                {
                    continue;
                }

                Player? player = glow[i].GetComponent<Player>();
                if (player != null)
                {
                    RodeAt[player.playerID] = Time.time;
                }
            }

            var live = Ride.Live;
            for (int i = 0; i < live.Count; i++)
            {
                Ride? ride = live[i];
                if (ride == null || ride._p == null)
                {
                    continue;
                }

                RodeAt[ride._p.playerID] = Time.time;
                try
                {
                    Hold(ride._bullet, ride._p);
                }
                catch (Exception error)
                {
                    Guard.Warn("Bullet Rider", error);
                }
            }
        }

        /// <summary>
        /// Adds the rider's HealthHandler to the bullet's hit list so the projectile treats the
        /// rider as already hit.
        /// </summary>
        internal static void Hold(GameObject? bullet, Player rider)
        {
            if (bullet == null)
            {
                return;
            }

            ProjectileHit? hit = bullet.GetComponent<ProjectileHit>();
            HealthHandler ownHealth = rider.GetComponent<HealthHandler>();
            if (hit == null || ownHealth == null)
            {
                return;
            }

            // The field is looked up only once; if it is absent, the warning is logged once and
            // every later call returns here.
            if (!_resolved)
            {
                _resolved = true;
                _playersHit = typeof(ProjectileHit).GetField(
                    "playersHit",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (_playersHit == null)
                {
                    Plugin.Warn("Bullet Rider: this game build has no ProjectileHit.playersHit; self-hits are still blocked at the damage step.");
                }
            }

            if (_playersHit == null)
            {
                return;
            }

            // Added only when the field holds an IList that lacks the handler, so repeated calls
            // never add duplicates.
            if (_playersHit.GetValue(hit) is System.Collections.IList hitPlayers && !hitPlayers.Contains(ownHealth))
            {
                hitPlayers.Add(ownHealth);
            }
        }
    }

    internal static class Pen
    {
        private static readonly Dictionary<string, SpriteRenderer> Sprites =
            new Dictionary<string, SpriteRenderer>();

        /// <summary>
        /// A renderer is created on a cache miss or when the cached one was destroyed, since
        /// Unity's == treats destroyed objects as null. Sprite and order apply only at creation;
        /// enable and colour are reapplied on every call.
        /// </summary>
        internal static SpriteRenderer Get(string key, Sprite sprite, Color colour, int order)
        {
            if (!Sprites.TryGetValue(key, out SpriteRenderer? sr) || sr == null)
            {
                sr = Fx.MakeSprite($"CGC_Spell_{key}", sprite, colour, order);
                Sprites[key] = sr;
            }

            sr.enabled = true;

            sr.color = colour;
            return sr;
        }

        internal static void Dot(string key, Vector2 at, float scale, Color colour, int order)
        {
            SpriteRenderer sr = Get(key, Fx.Disc, colour, order);
            sr.transform.position = at;
            sr.transform.localScale = Vector3.one * scale;
        }

        internal static void Line(string key, Vector2 a, Vector2 b, float width, Color colour, int order)
        {
            Fx.PlaceLine(Get(key, Fx.Pixel, colour, order), a, b, width);
        }

        /// <summary>
        /// Hides, but keeps, every renderer whose key starts with the prefix, using ordinal
        /// comparison.
        /// </summary>
        internal static void Off(string prefix)
        {
            foreach (KeyValuePair<string, SpriteRenderer> entry in Sprites)
            {
                if (entry.Value != null && entry.Key.StartsWith(prefix, StringComparison.Ordinal))
                {
                    entry.Value.enabled = false;
                }
            }
        }

        /// <summary>
        /// Destroys each renderer's GameObject and empties the cache, so the next Get creates a
        /// fresh renderer.
        /// </summary>
        internal static void ClearAll()
        {
            foreach (SpriteRenderer sr in Sprites.Values)
            {
                if (sr != null)
                {
                    UnityEngine.Object.Destroy(sr.gameObject);
                }
            }

            Sprites.Clear();
        }
    }
}
