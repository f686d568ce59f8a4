using System.Collections.Generic;
using JaldaVia.Presentation;
using UnityEngine;

namespace JaldaVia.Runtime
{
    // the powder cards' clouds: grey dust dropped along a bullet's wake drifts and fades after Life. Bullets
    // passing through a cloud, a fuse run along a creator's line, or a call at a spot light it; a lit cloud bursts
    // a moment later, hurts and pushes nearby opponents once per chain, and lights sleeping clouds around it.
    internal sealed class PowderCloud : MonoBehaviour
    {
        internal const float Life = 6f;
        internal const float Radius = 0.55f;
        internal const float BlastRadius = 1.35f;
        internal const float ChainRadius = 0.95f;
        internal const float FuseStep = 0.012f;
        internal const float Share = 0.5f;
        internal const float StackShare = 0.25f;
        // a cloud must be this old before a passing bullet lights it
        internal const float MinAge = 0.25f;
        // the most clouds one player's powder holds afloat at once: past that, the owner's oldest sleeping clouds
        // fizzle to make room
        internal const int MaxPerOwner = 260;
        private static PowderCloud _host;
        private static readonly List<Cloud> Clouds = new List<Cloud>();
        private static readonly HashSet<long> Burned = new HashSet<long>();
        private static int _nextChain = 1;
        private static float _lastPop;
        // where each live bullet was last frame, so the sweep below can light the clouds along the path it covered
        private static readonly Dictionary<ProjectileHit, Vector2> LastSeen = new Dictionary<ProjectileHit, Vector2>();
        // the chain a bullet's sweep has lit, so every cloud that bullet lights counts as one chain
        private static readonly Dictionary<ProjectileHit, int> BulletChain = new Dictionary<ProjectileHit, int>();

        private sealed class Cloud
        {
            internal Player Owner; internal Vector2 Pos, Vel; internal float Born, Size; internal int Creator, Chain, Stacks;
            internal SpriteRenderer Sr; internal bool Done;
            internal float IgniteAt = -1f;
        }

        internal static int LiveCount { get { int n = 0; foreach (var c in Clouds) if (!c.Done) n++; return n; } }
        internal static int Lit { get { int n = 0; foreach (var c in Clouds) if (!c.Done && c.IgniteAt > 0f) n++; return n; } }

        // how far a point is from the body of a segment, whichever end it sits off (not just the line it lies on)
        private static float DistToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            // u is clamped to [0,1] so the nearest point stays on the segment. A zero-length
            // segment measures to a alone.
            float u = ab.sqrMagnitude < 1e-6f ? 0f : Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return (p - (a + ab * u)).magnitude;
        }

        /// <summary>
        /// One stack gives size 1, and each further stack adds 0.5, so 3 stacks give 2. Zero or
        /// negative stacks also give 1.
        /// </summary>
        internal static float SizeFor(int stacks) { return 1f + 0.5f * Mathf.Max(0, stacks - 1); }

        private static void Ensure()
        {
            if (_host != null) return;
            _host = new GameObject("CGC_PowderField").AddComponent<PowderCloud>();
        }

        internal static void Drop(Player owner, Vector2 at, int creator, int stacks)
        {
            Ensure();
            // an owner at its limit fizzles its oldest sleeping clouds first
            int live = 0;
            foreach (var c in Clouds) if (!c.Done && c.Owner == owner) live++;
            // Clouds is in drop order, so the oldest go first. Lit clouds are never fizzled, so an
            // owner whose clouds are all lit can go past the cap.
            for (int i = 0; i < Clouds.Count; i++)
            {
                if (live < MaxPerOwner) break;
                if (Clouds[i].Done || Clouds[i].Owner != owner || Clouds[i].IgniteAt >= 0f) continue;
                Fizzle(Clouds[i]); live--;
            }
            float scale = SizeFor(stacks);
            var sr = Fx.MakeSprite("CGC_Powder", Fx.Glow, new Color(0.32f, 0.30f, 0.30f, 0f), 4);
            sr.transform.position = at;
            sr.transform.localScale = Vector3.one * Random.Range(1.1f, 1.4f) * scale;
            Clouds.Add(new Cloud
            {
                Owner = owner, Pos = at, Born = Time.time, Creator = creator, Stacks = stacks, Size = scale,
                Sr = sr, Vel = new Vector2(Random.Range(-0.15f, 0.15f), Random.Range(0.02f, 0.15f)),
            });
        }

        internal static void ClearAll()
        {
            foreach (var c in Clouds) if (c.Sr) Destroy(c.Sr.gameObject);
            Clouds.Clear();
            Burned.Clear();
            LastSeen.Clear();
            BulletChain.Clear();
        }

        internal static void Scatter(Vector2 at, float radius)
        {
            foreach (var c in Clouds)
            {
                if (c.Done) continue;
                var d = c.Pos - at; float m = d.magnitude;
                // Clouds past 2.2*radius are left alone, and so are those at the centre, which
                // have no direction to be pushed in. The push runs from 9 near the centre down to
                // 2 at the edge.
                if (m > radius * 2.2f || m < 0.01f) continue;
                c.Vel += d / m * Mathf.Lerp(9f, 2f, m / (radius * 2.2f));
            }
        }

        // the creator id an owner's laser lays its clouds under
        internal static int LaserCreator(Player owner) { return -2147483647 + (owner != null ? owner.playerID : 0); }

        internal static void IgniteAlong(Vector2 a, Vector2 b, int except)
        {
            float now = Time.time;
            int chain = 0;
            for (int i = 0; i < Clouds.Count; i++)
            {
                var c = Clouds[i];
                if (c.Done || c.IgniteAt > 0f || c.Creator == except) continue;
                if (now - c.Born < MinAge) continue;
                if (DistToSegment(c.Pos, a, b) > Radius * c.Size) continue;
                if (chain == 0) chain = _nextChain++;
                Light(c, chain);
            }
        }

        // lays one cloud every spacing metres along a line, skipping any spot where a sleeping cloud of the same
        // creator already sits
        internal static int LayLine(Player owner, Vector2 a, Vector2 b, int creator, int stacks, float spacing)
        {
            float len = (b - a).magnitude;
            if (len < 0.01f) return 0;
            var dir = (b - a) / len;
            int made = 0;
            // The first cloud sits half a step in. With len 1 and spacing 0.4, clouds land at 0.2,
            // 0.6 and 1.0. Spacing must be positive or the loop never ends.
            for (float t = spacing * 0.5f; t <= len; t += spacing)
            {
                var at = a + dir * t;
                bool held = false;
                for (int i = 0; i < Clouds.Count; i++)
                {
                    var s = Clouds[i];
                    if (s.Done || s.Creator != creator || s.IgniteAt >= 0f) continue;
                    // A spot counts as taken within spacing/√2 (squared distance below half of
                    // spacing²).
                    if ((s.Pos - at).sqrMagnitude < spacing * spacing * 0.5f) { held = true; break; }
                }
                if (held) continue;
                Drop(owner, at, creator, stacks);
                made++;
            }
            return made;
        }

        // lights every sleeping cloud of one creator as one chain, each catching later the farther it lies from
        // where the fuse was lit
        internal static int Fuse(int creator, Vector2 from)
        {
            int chain = _nextChain++;
            int n = 0;
            float now = Time.time;
            for (int i = 0; i < Clouds.Count; i++)
            {
                var c = Clouds[i];
                if (c.Done || c.IgniteAt > 0f || c.Creator != creator) continue;
                // The delay grows 0.02 s per metre. A cloud 5 m away bursts after 0.012 + 0.1 =
                // 0.112 s.
                c.IgniteAt = now + FuseStep + 0.02f * (c.Pos - from).magnitude;
                c.Chain = chain;
                n++;
            }
            if (n > 0) Sfx.Play(Sfx.PowderHiss, 0.45f);
            return n;
        }

        internal static void IgniteAt(Player owner, Vector2 at)
        {
            // Only a sleeping cloud closer than 0.8 is lit, whoever owns it.
            Cloud best = null; float bestMag = 0.8f;
            for (int i = 0; i < Clouds.Count; i++)
            {
                var c = Clouds[i];
                if (c.Done || c.IgniteAt > 0f) continue;
                float m = (c.Pos - at).magnitude;
                if (m >= bestMag) continue;
                bestMag = m; best = c;
            }
            if (best != null) Light(best, _nextChain++);
        }

        private static void Light(Cloud s, int chain)
        {
            if (s.Done || s.IgniteAt > 0f) return;
            s.IgniteAt = Time.time + FuseStep;
            s.Chain = chain;
            // The hiss plays at most every 0.25 s. It shares _lastPop with the burst pop.
            if (Time.time - _lastPop > 0.25f) { _lastPop = Time.time; Sfx.Play(Sfx.PowderHiss, 0.4f); }
        }

        private static void Fizzle(Cloud s)
        {
            s.Done = true;
            if (s.Sr != null) Destroy(s.Sr.gameObject);
            s.Sr = null;
        }

        private void Update()
        {
            float now = Time.time;
            // The step is capped at 0.05 s so a frame hitch cannot fling clouds far.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);

            // every live bullet lights the sleeping clouds along the path it covered since last frame, except
            // clouds its own trail laid; a bullet shrunk to nothing lights none
            if (Clouds.Count > 0)
            {
                var alive = new HashSet<ProjectileHit>();
                foreach (var hit in Object.FindObjectsOfType<ProjectileHit>())
                {
                    if (hit == null) continue;
                    alive.Add(hit);
                    var at = (Vector2)hit.transform.position;
                    // On a bullet's first frame the sweep is just its current point, with no
                    // stretch behind it.
                    if (!LastSeen.TryGetValue(hit, out var from)) from = at;
                    LastSeen[hit] = at;
                    // Its position is still recorded before skipping, so the next sweep starts
                    // from where it is now.
                    if (hit.transform.localScale.sqrMagnitude < 0.0001f) continue;
                    var trail = hit.GetComponent<PowderTrail>();
                    // With no PowderTrail this is 0, so clouds laid under creator 0 are never lit
                    // by that bullet.
                    int except = trail != null ? trail.GetInstanceID() : 0;
                    BulletChain.TryGetValue(hit, out int c);
                    for (int i = 0; i < Clouds.Count; i++)
                    {
                        var s = Clouds[i];
                        if (s.Done || s.IgniteAt > 0f || s.Creator == except) continue;
                        if (now - s.Born < MinAge) continue;
                        float r = Radius * s.Size;
                        if (DistToSegment(s.Pos, from, at) > r) continue;
                        // The chain is taken only once this bullet lights something, then kept for
                        // the bullet's whole life. Every cloud it lights on later frames joins
                        // that chain, so its blasts hurt each player once.
                        if (c == 0) { c = _nextChain++; BulletChain[hit] = c; }
                        Light(s, c);
                    }
                }

                // forget bullets that are gone, so neither map outlasts them
                var gone = new List<ProjectileHit>();
                foreach (var hit in LastSeen.Keys)
                    if (hit == null || !alive.Contains(hit)) gone.Add(hit);
                // Removal happens after the enumeration, since the map cannot change while its
                // keys are walked.
                foreach (var hit in gone) { LastSeen.Remove(hit); BulletChain.Remove(hit); }
            }
            else { LastSeen.Clear(); BulletChain.Clear(); }

            for (int i = 0; i < Clouds.Count; i++)
            {
                var cloud = Clouds[i]; if (cloud.Done) continue;
                float age = now - cloud.Born;
                // The burst is checked before the Life timeout, so a lit cloud still bursts even
                // if it is past Life.
                if (cloud.IgniteAt > 0f && now >= cloud.IgniteAt) { Explode(cloud); continue; }
                // a cloud that has not burst goes out after Life
                if (age > Life) { Fizzle(cloud); continue; }
                cloud.Vel *= 1f - Mathf.Clamp01(1.5f * dt);
                cloud.Pos += cloud.Vel * dt;
                if (cloud.Sr == null) continue;
                cloud.Sr.transform.position = cloud.Pos;
                // The cloud fades in over its first 0.25 s and out over its last second. At age
                // 5.5 the factor is 0.5.
                float fade = Mathf.Clamp01(age / 0.25f) * Mathf.Clamp01((Life - age) / 1.0f);
                bool burning = cloud.IgniteAt > 0f;
                cloud.Sr.color = burning
                    ? new Color(1f, 0.6f, 0.2f, 0.80f)
                    : new Color(0.32f, 0.30f, 0.30f, 0.42f * fade);
            }

            // Removal waits until after the pass, because Explode marks clouds Done mid-loop and
            // indices must not shift.
            Clouds.RemoveAll(c => c.Done);
        }

        private static void Explode(Cloud s)
        {
            Fizzle(s);
            var p = s.Pos;
            // The blast grows with the square root of size. At size 2 it is 1.35 * 1.414 ≈ 1.91.
            float blast = BlastRadius * Mathf.Sqrt(s.Size);
            Fx.Burst(p, blast * 1.2f, new Color(1f, 0.55f, 0.15f, 0.85f));
            if (Random.Range(0f, 1f) < 0.35f)
                Perks.Sparks(p, Vector2.up, new Color(1f, 0.65f, 0.2f, 1f), 180f, 3f, 9f, 3, 0.30f, 0.06f, 10f);
            if (Time.time - _lastPop > 0.07f) { _lastPop = Time.time; Sfx.Play(Sfx.PowderPop, 0.45f); }

            // only the authority deals the blast's damage, and each player is hurt at most once per chain
            if (Util.IsAuthority() && s.Owner != null && PlayerManager.instance != null)
            {
                // With 3 stacks the blast deals 0.5 * 1.5 = 0.75 of the owner's bullet damage.
                float dmg = Util.BulletDamage(Util.GunOf(s.Owner)) * Share * (1f + StackShare * (s.Stacks - 1));
                foreach (var q in PlayerManager.instance.players)
                {
                    if (!Util.Alive(q) || !Util.CanHurt(s.Owner, q)) continue;
                    var d = (Vector2)q.transform.position - p;
                    if (d.sqrMagnitude > blast * blast) continue;
                    // Each player is hurt at most once per chain, tracked by this key. Keys stay
                    // distinct while playerID is between 0 and 4095. For example, chain 3 and
                    // player 2 give 3*4096+2 = 12290.
                    long key = (long)s.Chain * 4096L + q.playerID;
                    if (!Burned.Add(key)) continue;
                    Util.Damage(q, dmg, p, s.Owner);
                    // The push points away from the blast, tilted upward, or straight up when the
                    // player is at its centre.
                    Util.Push(q, ((d.sqrMagnitude < 0.01f ? Vector2.up : d.normalized) + Vector2.up * 0.4f).normalized * 3500f, 0.3f);
                }
            }

            // the flash lights every sleeping cloud within its size-scaled chain radius, on the same chain
            float r = ChainRadius * s.Size;
            foreach (var c in Clouds)
            {
                if (c.Done || c.IgniteAt > 0f) continue;
                // Clouds lit by the flash join the burst's own chain, so a chain reaction never
                // hurts the same player twice.
                if ((c.Pos - p).sqrMagnitude <= r * r) Light(c, s.Chain);
            }
        }

        /// <summary>
        /// Dropping the reference lets the next Drop build a new host.
        /// </summary>
        private void OnDestroy() { if (_host == this) _host = null; }
    }
}
