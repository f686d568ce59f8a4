using System;
using System.Collections.Generic;
using UnityEngine;

namespace JaldaVia.Runtime
{
    /// <summary>
    /// Vacuum Chamber's tunnels: straight rails the owner draws between two points. The owner, allies and loose objects close to a
    /// live segment are carried along its length at the segment's speed. Steering against a rail while crouching slips out of it.
    /// </summary>
    internal static class Tunnels
    {
        internal sealed class Seg
        {
            internal Player Owner;
            internal Vector2 A, B;
            internal Vector2 Dir;
            internal float Len;
            internal float Along;      // coordinate at A, so chained rails keep flowing past their shared corner
            internal float Born;
            internal float Speed;
            internal SpriteRenderer Fx, Core;
            internal SpriteRenderer ArrowL, ArrowR;   // chevrons pointing along the flow, so you can read the path at a glance
        }

        internal const float Life = 5f;      // seconds
        internal const float FadeTime = 1.2f;
        internal const float HalfWidth = 1.1f;
        internal const float Centre = 5f;
        internal const float MaxSpeed = 70f;
        internal const float ObjectShare = 0.55f;  // fraction of the flow that pushes loose things
        internal const float ArrowSpacing = 2.2f;  // distance between chevrons
        internal const float ArrowScroll = 7f;

        private static readonly List<Seg> Segs = new List<Seg>();
        private static readonly Dictionary<int, float> RidingUntil = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> ChainAlong = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> ChainSeen = new Dictionary<int, float>();
        private static float _nextPrune;
        private static float _nextScan;
        private const int MaxPerOwner = 220;

        internal static int Count { get { return Segs.Count; } }

        internal static bool Riding(Player p)
        {
            // A missing entry or a passed expiry both read as not riding.
            float u; return p != null && RidingUntil.TryGetValue(p.playerID, out u) && Time.time < u;
        }

        internal static void Add(Player owner, Vector2 a, Vector2 b, float speed)
        {
            Add(owner, a, b, speed, -1);
        }

        internal static void Add(Player owner, Vector2 a, Vector2 b, float speed, int chain)
        {
            // A frenzied owner can lay rails far faster than the five seconds they last, and every rail is a sprite plus an object sweep,
            // so cap what any one owner may have standing and drop their oldest.
            int mine = 0;
            foreach (var s in Segs) if (s.Owner == owner) mine++;
            // Segs is in insertion order, so the owner's first matches are their oldest. The loop
            // stops once they are under the cap, so after the add they hold at most 220.
            for (int i = 0; i < Segs.Count && mine >= MaxPerOwner; i++)
            {
                if (Segs[i].Owner == owner) { Kill(Segs[i]); Segs.RemoveAt(i); i--; mine--; }
            }

            // Continue from the rail it attaches to rather than maths about its own start, so chained rails scroll as one current.
            float along = 0f;
            // With no chain (-1), or one already pruned, along stays 0.
            if (chain >= 0) ChainAlong.TryGetValue(chain, out along);
            // Length and the divisor are floored at 0.01. A zero-length rail gets a zero Dir, so
            // it only pulls toward its point and never carries. Speed is held to 12..70.
            var rail = new Seg { Owner = owner, A = a, B = b, Len = Mathf.Max(0.01f, (b - a).magnitude), Dir = (b - a) / Mathf.Max(0.01f, (b - a).magnitude), Along = along, Born = Time.time, Speed = Mathf.Clamp(speed, 12f, MaxSpeed) };
            // The next rail on this chain starts where this one ends. Example: rails of length 4
            // then 6 get Along 0, 4, then 10.
            if (chain >= 0) { ChainAlong[chain] = along + rail.Len; ChainSeen[chain] = Time.time; }

            // Cool, but nudged toward the owner's own colour, because every reader distinguishes enemy fields by colour and a grey-blue
            // rail would sit right on top of everything that can read as hostile.
            Color owned = owner != null ? Util.ColourOf(owner) : new Color(0.75f, 0.9f, 1f, 1f);
            // Blends 35% from pale blue toward the owner. Example: a pure red owner gives (0.84,
            // 0.59, 0.65).
            Color pale = new Color(Mathf.Lerp(0.75f, owned.r, 0.35f), Mathf.Lerp(0.9f, owned.g, 0.35f), Mathf.Lerp(1f, owned.b, 0.35f), 0.22f);
            rail.Fx = Fx.MakeSprite("CGC_Tunnel", Fx.SoftLine, pale, 3);
            Fx.PlaceLine(rail.Fx, a, b, 2.2f);
            rail.Core = Fx.MakeSprite("CGC_TunnelCore", Fx.SoftLine, new Color(1f, 1f, 1f, 0.12f), 3);
            Fx.PlaceLine(rail.Core, a, b, 0.77f);
            // Chevrons are two Pixel limbs in a "<" shape, each replaced every frame by PlaceLine, so they scroll toward the stream's
            // flow and make the rail read as a channel with a direction rather than a line that happens to push you.
            rail.ArrowL = Fx.MakeSprite("CGC_TunnelArrow", Fx.Pixel, new Color(1f, 1f, 1f, 0.55f), 4);
            rail.ArrowR = Fx.MakeSprite("CGC_TunnelArrow", Fx.Pixel, new Color(1f, 1f, 1f, 0.55f), 4);
            rail.ArrowL.enabled = false; rail.ArrowR.enabled = false;
            Segs.Add(rail);
        }

        internal static int NewChain()
        {
            // The cast binds before %, so this is count + 1 + (milliseconds mod 100000). The id
            // then steps up until it is free.
            int id = ChainAlong.Count + 1 + (int)(Time.time * 1000f) % 100000;
            while (ChainAlong.ContainsKey(id)) id++;
            // Stamped as seen so the prune keeps an empty chain for 6s before dropping it.
            ChainAlong[id] = 0f; ChainSeen[id] = Time.time;
            return id;
        }

        private static void Kill(Seg s)
        {
            if (s.Fx != null) UnityEngine.Object.Destroy(s.Fx.gameObject);
            if (s.Core != null) UnityEngine.Object.Destroy(s.Core.gameObject);
            if (s.ArrowL != null) UnityEngine.Object.Destroy(s.ArrowL.gameObject);
            if (s.ArrowR != null) UnityEngine.Object.Destroy(s.ArrowR.gameObject);
        }

        internal static void ClearAll()
        {
            foreach (var s in Segs) Kill(s);
            Segs.Clear(); RidingUntil.Clear(); ChainAlong.Clear(); ChainSeen.Clear(); OwnedAt.Clear();
        }

        internal static void Tick()
        {
            float now = Time.time;
            // Walk backwards so RemoveAt never skips the next rail.
            for (int i = Segs.Count - 1; i >= 0; i--)
            {
                Seg s = Segs[i];
                // This is the rail's age. The rail dies past Life.
                float age = now - s.Born;
                if (age > Life) { Kill(s); Segs.RemoveAt(i); continue; }
                // The rail fades over the last FadeTime seconds. Example: age 4.4 gives k = (5 -
                // 4.4) / 1.2 = 0.5; before age 3.8, k is 1.
                float k = Mathf.Clamp01((Life - age) / FadeTime);
                // Pulse runs 0.7..1.0. The Along term shifts its phase along a chain.
                float pulse = 0.85f + 0.15f * Mathf.Sin(now * 6f + s.Along * 0.8f);
                // Only alpha is rewritten, from the 0.22 base, so the owner-tinted colour
                // survives.
                if (s.Fx != null) { Color c = s.Fx.color; s.Fx.color = new Color(c.r, c.g, c.b, 0.22f * k * pulse); }
                if (s.Core != null) s.Core.color = new Color(1f, 1f, 1f, 0.12f * k);
                DrawArrow(s, now, k);
            }
            // Every 3s, drop chains unused for 6s. Ownership stamps are only cleared once no rail
            // stands.
            if (now >= _nextPrune)
            {
                _nextPrune = now + 3f;
                List<int> dead = new List<int>();
                foreach (KeyValuePair<int, float> kv in ChainSeen) if (now - kv.Value > 6f) dead.Add(kv.Key);
                foreach (int id in dead) { ChainSeen.Remove(id); ChainAlong.Remove(id); }
                if (Segs.Count == 0) OwnedAt.Clear();
            }
            if (Segs.Count == 0) return;
            // Cap how far one frame's drift can reach, so a hitch cannot fling a player the length of the pipe all at once.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            SweepPlayers(dt);
            SweepObjects(dt);
        }

        private static void DrawArrow(Seg seg, float now, float fade)
        {
            if (seg.ArrowL == null || seg.ArrowR == null) return;
            // Scroll toward B at a constant speed. Keeping the two renderers here, rather than spawning and culling them, is what
            // keeps this off the per-frame allocation path.
            float from = (now * ArrowScroll % ArrowSpacing - seg.Along) % ArrowSpacing;
            if (from < 0f) from += ArrowSpacing;
            // Only one chevron per rail is drawn. On a rail shorter than this frame's offset it is
            // hidden rather than drawn past B.
            if (from >= seg.Len) { seg.ArrowL.enabled = false; seg.ArrowR.enabled = false; return; }
            Vector2 tip = seg.A + seg.Dir * from;
            Vector2 perp = new Vector2(-seg.Dir.y, seg.Dir.x);
            // Each limb reaches 0.55 back and 0.55 out.
            float w = 0.55f; Vector2 back = tip - seg.Dir * w;
            seg.ArrowL.enabled = true; seg.ArrowR.enabled = true;
            Fx.PlaceLine(seg.ArrowL, back + perp * w, tip, 0.11f);
            Fx.PlaceLine(seg.ArrowR, back - perp * w, tip, 0.11f);
            // This alpha replaces the 0.55 set at creation.
            Color c = new Color(1f, 1f, 1f, 0.6f * fade);
            seg.ArrowL.color = c; seg.ArrowR.color = c;
        }

        private static void SweepPlayers(float dt)
        {
            if (PlayerManager.instance == null || PlayerManager.instance.players == null) return;
            foreach (Player p in PlayerManager.instance.players)
            {
                // Each machine moves only its own players.
                if (!Util.Alive(p) || !Util.IsMine(p)) continue;
                // A swim player is already in a fluid and Stilts riders are standing on the wall top, neither of which is a carry.
                if (Plunge.Active(p) || Stilts.Raised(p)) continue;
                Vector2 pos = p.transform.position;
                Vector2 v0 = Motion.Velocity(p);
                float steer = Movement.SideInput(p);
                // Starting at HalfWidth means only rails within 1.1 units count. With <=, an equal
                // distance goes to the later rail.
                Seg best = null; float bv = HalfWidth;
                foreach (Seg s in Segs)
                {
                    // A player rides their own and non-enemy rails, never an enemy's.
                    if (s.Owner != p && Util.IsEnemy(s.Owner, p)) continue;
                    float d = DistToSeg(pos, s.A, s.B);
                    if (d <= bv) { bv = d; best = s; }
                }
                if (best == null) continue;
                // Steering against the current while crouching is the one way out.
                if (Mathf.Abs(steer) > 0.1f && Mathf.Abs(best.Dir.x) > 0.3f && Mathf.Sign(steer) != Mathf.Sign(best.Dir.x) && Crouching(p)) continue;
                Vector2 closest = Closest(pos, best.A, best.B);
                // The second term pulls back to the centreline. Example: 0.4 units off gives 2
                // units/s inward.
                Vector2 target = best.Dir * Extras.Stacks.TunnelSpeed(best) + (closest - pos) * Centre;
                // At 60 fps this blends about 0.15 of the way each frame. At the 0.05 dt cap,
                // 0.45.
                Motion.SetVelocity(p, Vector2.Lerp(v0, target, Mathf.Clamp01(9f * dt)));
                Motion.Grounded(p);   // standing on it is a ground read
                bool fresh = !Riding(p);
                // The 0.12s grace keeps Riding true between frames, so fresh only fires after a
                // real gap.
                RidingUntil[p.playerID] = Time.time + 0.12f;
                if (fresh)
                {
                    Controls.Trace("Vacuum Chamber: carrying player " + p.playerID);
                    // One shared timer limits the whoosh to once per 0.25s across all players.
                    if (Time.time - _lastWhoosh > 0.25f) { _lastWhoosh = Time.time; Sfx.Play(Sfx.TunnelWhoosh, 0.45f); }
                }
                if (UnityEngine.Random.Range(0f, 1f) < 0.5f)
                {
                    Spark.Emit(pos + new Vector2(UnityEngine.Random.Range(-0.5f, 0.5f), UnityEngine.Random.Range(-0.5f, 0.5f)),
                        -best.Dir, new Color(0.85f, 0.95f, 1f, 0.8f), 0.05f, 6f, 12f, 0.12f, 0.18f, 0.04f, 0f);
                }
            }
        }

        private static bool Crouching(Player p) { return Movement.Crouching(p); }
        private static float _lastWhoosh = -99f;

        private static void SweepObjects(float dt)
        {
            // FindObjectsOfType searches the whole scene, so it runs every 0.2s. The cached array
            // can hold destroyed bodies until then.
            if (Time.time >= _nextScan)
            {
                _nextScan = Time.time + 0.2f;
                try { _bodies = UnityEngine.Object.FindObjectsOfType<Rigidbody2D>(); }
                catch (Exception) { _bodies = new Rigidbody2D[0]; }
            }
            foreach (Rigidbody2D rb in _bodies)
            {
                // A destroyed body compares equal to null in Unity.
                if (rb == null) continue;
                if (rb.bodyType != RigidbodyType2D.Dynamic) continue;
                var col = rb.GetComponent<Collider2D>();
                if (Util.PlayerFromCollider(col) != null) continue;
                if (rb.GetComponent<Player>() != null || rb.GetComponentInParent<Player>() != null) continue;
                Vector2 pos = rb.transform.position;
                // Objects follow any rail within 1.6, enemy or not.
                Seg best = null; float bv = 1.6f;   // a wider test for loose things than for players
                foreach (Seg s in Segs)
                {
                    float d = DistToSeg(pos, s.A, s.B);
                    if (d <= bv) { bv = d; best = s; }
                }
                if (best == null) continue;
                Vector2 closest = Closest(pos, best.A, best.B);
                // Objects take ObjectShare of the rail's base Speed. Example: speed 40 pushes at
                // 22 along, with half the players' centring pull.
                Vector2 target = best.Dir * best.Speed * ObjectShare + (closest - pos) * (Centre * 0.5f);
                try
                {
                    // Whoever is inside their own stream claims what is in it, so the physics runs on one machine and is not fought over.
                    var net = rb.GetComponentInParent<NetworkPhysicsObject>();
                    // Only the rail owner's machine claims, and only in an online room.
                    if (net != null && best.Owner != null && best.Owner.data != null && Util.IsMine(best.Owner) && !Photon.Pun.PhotonNetwork.OfflineMode)
                    {
                        int oid = rb.GetInstanceID();
                        // Keyed by instance id and repeated at most every 0.5s, so a body that
                        // stays in the stream is re-claimed.
                        float had; if (!OwnedAt.TryGetValue(oid, out had) || Time.time - had > 0.5f) { OwnedAt[oid] = Time.time; net.RequestOwnership(best.Owner.data); }
                    }
                    // A body that throws is skipped and the sweep goes on.
                    rb.velocity = Vector2.Lerp(rb.velocity, target, Mathf.Clamp01(5f * dt));
                }
                catch (Exception) { }
            }
        }

        private static Vector2 Closest(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float l2 = ab.sqrMagnitude;
            // A near-zero segment collapses to A. Clamping measures to the segment, not the
            // infinite line.
            float t = l2 < 1e-6f ? 0f : Mathf.Clamp01(Vector2.Dot(p - a, ab) / l2);
            return a + ab * t;
        }

        private static float DistToSeg(Vector2 p, Vector2 a, Vector2 b)
        {
            return (p - Closest(p, a, b)).magnitude;
        }

        private static Rigidbody2D[] _bodies = new Rigidbody2D[0];
        // Claims each tunnelled body at most every 0.5s, often enough to stop a second machine fighting the drift.
        private static readonly Dictionary<int, float> OwnedAt = new Dictionary<int, float>();
    }    // Vacuum Chamber's tunnels
}       // Runtime

namespace JaldaVia.Runtime
{
    /// <summary>
    /// Sound cues synthesised in code, coming out as float buffers the rest of the synth already speaks.
    /// </summary>
    internal static class ModeSound
    {
        // A plain rising saw, phase in cycles.
        private static float Saw(double ph)
        {
            // Example: phase 0.25 gives -0.5. Output spans -1..1.
            double frac = ph - Math.Floor(ph);
            return (float)(2.0 * frac - 1.0);
        }

        // One brass voice: two detuned saws and a sine an octave down, low-passed by brightness, with vibrato that eases in.
        private static void Note(float[] d, float at, float freq, float len, float gain, float bright)
        {
            // A start at or past the buffer's end writes nothing.
            int start = (int)(at * Dsp.Rate);
            // Example: bright 0.35 gives a 1810 Hz cutoff.
            Dsp.Biquad lp = Dsp.Biquad.LowPass(900 + 2600 * bright, 0.8);
            // Staggered start phases keep the three voices from lining up on sample one.
            double ph = 0, p2 = 0.3, pm = 0.6;
            for (int i = start; i < d.Length; i++)
            {
                float t = (i - start) / (float)Dsp.Rate;
                // The tail gets 0.6s after len, by which point it is under 1%.
                if (t > len + 0.6f) break;
                // 35 ms attack, then after len an exponential tail. Example: 0.12s past release it
                // is at about 37%.
                float env = Mathf.Min(1f, t / 0.035f) * (t < len ? 1f : Mathf.Exp(-(t - len) / 0.12f));
                // 0.4% pitch wobble at 5.5 Hz, fully in after a third of a second.
                float vib = 1f + 0.004f * Mathf.Sin(2f * Mathf.PI * 5.5f * t) * Mathf.Min(1f, t * 3f);
                // The second saw is 0.4% sharp for beating. The under-sine runs at half freq and
                // skips the vibrato.
                ph += freq * vib / (double)Dsp.Rate; p2 += freq * 1.004 * vib / Dsp.Rate; pm += freq * 0.5 / Dsp.Rate;
                float src = Saw(ph) * 0.45f + Saw(p2) * 0.4f + Dsp.Sin((float)pm) * 0.3f;
                d[i] += lp.Run(src) * env * gain;
            }
        }

        // A struck bell: four inharmonic partials, the higher ones dying away sooner.
        private static void Bell(float[] d, float at, float freq, float gain, float decay)
        {
            int start = (int)(at * Dsp.Rate);
            float[] ratios = { 1f, 2.01f, 2.76f, 4.07f };
            float[] amps = { 1f, 0.45f, 0.25f, 0.12f };
            for (int i = start; i < d.Length; i++)
            {
                float t = (i - start) / (float)Dsp.Rate;
                float s = 0f;
                for (int k = 0; k < ratios.Length; k++)
                    s += Dsp.Sin(freq * ratios[k] * t) * amps[k] * Mathf.Exp(-t / (decay / (1f + k * 0.8f)));
                // A 2 ms ramp avoids a click at the strike.
                d[i] += s * gain * Mathf.Min(1f, t / 0.002f);
            }
        }

        internal static float[] WaveHorn()
        {
            var r = new Dsp(901); float[] d = Dsp.Buf(2.2f);
            // Each pair is roughly a 3:2 fifth, the upper voice 20 ms late.
            Note(d, 0f, 110f, 0.55f, 0.55f, 0.35f);
            Note(d, 0.02f, 164.8f, 0.55f, 0.35f, 0.35f);
            Note(d, 0.62f, 146.8f, 0.9f, 0.6f, 0.55f);
            Note(d, 0.64f, 220f, 0.9f, 0.4f, 0.55f);
            Dsp.Thump(d, 0f, 80f, 45f, 0.08f, 0.35f, 0.7f);
            Dsp.Thump(d, 0.62f, 80f, 45f, 0.08f, 0.4f, 0.8f);
            Dsp.Biquad bp = Dsp.Biquad.BandPass(500, 0.5);
            for (int i = 0; i < d.Length; i++)
            {
                float t = Dsp.T(i);
                d[i] += bp.Run(r.Noise()) * 0.05f * Dsp.Env(t, 0.3f, 0.6f);
            }
            Dsp.Saturate(d, 1.3f);
            Dsp.Reverb(d, 0.75f, 0.30f, 0.4f);
            return d;
        }

        internal static float[] WaveClear()
        {
            float[] d = Dsp.Buf(2f);
            Bell(d, 0.0f, 523.3f, 0.35f, 0.9f);
            Bell(d, 0.12f, 659.3f, 0.32f, 0.9f);
            Bell(d, 0.24f, 784f, 0.34f, 1.2f);
            Bell(d, 0.36f, 1046.5f, 0.28f, 1.4f);
            var r = new Dsp(902); var hp = Dsp.Biquad.HighPass(5000, 0.707);
            for (int i = 0; i < d.Length; i++)
            {
                float t = Dsp.T(i);
                // The noise is gated off until 0.3s, and its envelope is timed from there.
                d[i] += hp.Run(r.Noise()) * 0.05f * Dsp.Env(Mathf.Max(0f, t - 0.3f), 0.2f, 0.5f) * (t > 0.3f ? 1f : 0f);
            }
            Dsp.Reverb(d, 0.7f, 0.35f, 0.4f);
            return d;
        }

        internal static float[] Portal()
        {
            var r = new Dsp(903); float[] d = Dsp.Buf(1f);
            var bp = Dsp.Biquad.BandPass(300, 0.9);
            for (int i = 0; i < d.Length; i++)
            {
                float t = Dsp.T(i);
                if (t >= 0.45f) continue;
                // Squaring the progress makes the sweep hold low, then rush up, from 250 to 3050
                // Hz.
                float f = t / 0.45f;
                bp.SetBandPass(250 + 2800 * f * f, 1.2);
                d[i] += bp.Run(r.Noise()) * 0.9f * f * f;
            }
            Dsp.Thump(d, 0.45f, 140f, 50f, 0.05f, 0.22f, 1.3f);
            r.Transient(d, 0.45f, 1800f, 0.8f, 0.02f, 0.8f);
            for (int i = 0; i < 6; i++) r.Transient(d, 0.46f + r.Rand() * 0.2f, 3000 + r.Rand() * 3000, 3.0f, 0.01f, 0.25f);
            Dsp.Saturate(d, 1.4f);
            Dsp.Reverb(d, 0.5f, 0.25f, 0.4f);
            return d;
        }

        // Boss sounds: same brass body, lower and meaner, with band-passed noise growling underneath.
        internal static float[] BossRoar()
        {
            var r = new Dsp(904); float[] d = Dsp.Buf(2.4f);
            double ph = 0, p2 = 0;
            var lp = Dsp.Biquad.LowPass(700, 1.2); var bp = Dsp.Biquad.BandPass(600, 0.8);
            for (int i = 0; i < d.Length; i++)
            {
                float t = Dsp.T(i);
                if (t > 1.9f) break;
                // Pitch falls from 95 to 55 Hz over 1.9s with a ±6 Hz wobble at 7 Hz. The second
                // saw sits a fifth up.
                float freq = 95f - 40f * Mathf.Min(1f, t / 1.9f) + 6f * Mathf.Sin(2f * Mathf.PI * 7f * t);
                ph += freq / (double)Dsp.Rate; p2 += freq * 1.5 / Dsp.Rate;
                // Ramps in over 0.12s and fades over the last 0.5s, reaching zero at 1.9s.
                float env = Mathf.Min(1f, t / 0.12f) * Mathf.Min(1f, (1.9f - t) / 0.5f);
                float src = Saw(ph) * 0.6f + Saw(p2) * 0.25f;
                // A 23 Hz flutter between 0.7 and 1.0 gives the growl.
                src *= 0.7f + 0.3f * Mathf.Sin(2f * Mathf.PI * 23f * t);
                bp.SetBandPass(500 + 400 * Mathf.Sin(2 * Mathf.PI * 1.3f * t), 0.8);
                d[i] += (lp.Run(src) * 0.8f + bp.Run(r.Noise()) * 0.35f) * env;
            }
            Dsp.Thump(d, 0f, 70f, 30f, 0.2f, 0.6f, 1.2f);
            Dsp.Saturate(d, 2.2f);
            Dsp.Reverb(d, 0.8f, 0.3f, 0.4f);
            return d;
        }

        internal static float[] BossDown()
        {
            var r = new Dsp(905); float[] d = Dsp.Buf(2.8f);
            Dsp.Thump(d, 0f, 110f, 28f, 0.25f, 0.9f, 1.8f);
            r.Transient(d, 0f, 900f, 0.6f, 0.05f, 1.2f);
            var bp = Dsp.Biquad.BandPass(800, 0.6);
            for (int i = 0; i < d.Length; i++)
            {
                float t = Dsp.T(i);
                // The noise centre sinks from 1720 Hz toward 120 Hz with a 0.5s time constant.
                bp.SetBandPass(1600 * Mathf.Exp(-t / 0.5f) + 120, 0.6);
                d[i] += bp.Run(r.Noise()) * 1.1f * Dsp.Env(t, 0.01f, 0.6f);
            }
            for (int i = 0; i < 14; i++) r.Transient(d, 0.1f + r.Rand() * 1.2f, 1500 + r.Rand() * 4000, 2.5f, 0.012f, 0.35f * (1f - i / 16f));
            Note(d, 0.35f, 196f, 0.35f, 0.3f, 0.6f);
            Note(d, 0.7f, 261.6f, 0.35f, 0.3f, 0.6f);
            Note(d, 1.05f, 392f, 0.8f, 0.35f, 0.8f);
            Dsp.Saturate(d, 1.6f);
            Dsp.Reverb(d, 0.85f, 0.35f, 0.4f);
            return d;
        }

        internal static float[] Enrage()
        {
            float[] d = Dsp.Buf(1f);
            for (int k = 0; k < 2; k++)
            {
                // Two 0.26s chirps, 0.32s apart, each rising 620 to 1000 Hz.
                float at = k * 0.32f; int start = (int)(at * Dsp.Rate); double ph = 0;
                for (int i = start; i < d.Length; i++)
                {
                    float t = Dsp.T(i) - at; if (t > 0.26f) break;
                    ph += (620f + 380f * t / 0.26f) / (double)Dsp.Rate;
                    float env = Mathf.Min(1f, t / 0.01f) * Mathf.Min(1f, (0.26f - t) / 0.04f);
                    d[i] += (Saw(ph) * 0.35f + Dsp.Sin((float)ph * 2f) * 0.15f) * env;
                }
            }
            Dsp.Thump(d, 0f, 90f, 50f, 0.05f, 0.2f, 0.8f);
            Dsp.Saturate(d, 1.8f);
            Dsp.Reverb(d, 0.4f, 0.2f, 0.4f);
            return d;
        }

        // ---- smaller cues built from pitched pops and noise sweeps ----

        private static void Pop(float[] d, float at, float from, float to, float len, float gain)
        {
            int start = (int)(at * Dsp.Rate); double ph = 0;
            for (int i = start; i < d.Length; i++)
            {
                float t = (i - start) / (float)Dsp.Rate; if (t > len) break;
                // The glide is exponential. Example: 520 to 140 Hz passes about 270 Hz halfway.
                float f = t / len; float freq = from * Mathf.Pow(to / from, f);
                ph += freq / (double)Dsp.Rate;
                // 4 ms attack, then a (1 - f)^1.6 decay that reaches zero at len.
                float env = Mathf.Min(1f, t / 0.004f) * Mathf.Pow(1f - f, 1.6f);
                d[i] += (Dsp.Sin((float)ph) * 0.8f + Dsp.Sin((float)ph * 2) * 0.2f) * env * gain;
            }
        }

        private static void Whoosh(float[] d, Dsp r, float at, float len, float from, float to, float gain)
        {
            int start = (int)(at * Dsp.Rate);
            var bp = Dsp.Biquad.BandPass(from, 1.1);
            for (int i = start; i < d.Length; i++)
            {
                float t = (i - start) / (float)Dsp.Rate; if (t > len) break;
                float f = t / len;
                bp.SetBandPass(from + (to - from) * f, 1.1);
                // The sine envelope starts and ends at zero, so the sweep has no edges.
                d[i] += bp.Run(r.Noise()) * gain * Mathf.Sin(Mathf.PI * f);
            }
        }

        internal static float[] GameOver()
        {
            var r = new Dsp(911); float[] d = Dsp.Buf(1.6f);
            // a falling noise sweep, then a two-note descent
            Whoosh(d, r, 0f, 0.35f, 2400, 500, 0.7f);
            Dsp.Thump(d, 0.3f, 120f, 40f, 0.02f, 0.3f, 1.2f);
            Pop(d, 0.30f, 520f, 140f, 0.45f, 0.6f);
            Pop(d, 0.62f, 300f, 90f, 0.60f, 0.45f);
            Dsp.Reverb(d, 0.5f, 0.25f, 0.4f);
            return d;
        }

        internal static float[] Whoosh()
        {
            var r = new Dsp(912); float[] d = Dsp.Buf(0.8f);
            Whoosh(d, r, 0f, 0.45f, 600, 3200, 0.9f);
            Pop(d, 0.42f, 900f, 1400f, 0.08f, 0.35f);
            Dsp.Reverb(d, 0.3f, 0.2f, 0.4f);
            return d;
        }

        internal static float[] Expand()
        {
            var r = new Dsp(913); float[] d = Dsp.Buf(1f);
            Pop(d, 0f, 200f, 700f, 0.25f, 0.55f);
            Whoosh(d, r, 0.05f, 0.4f, 800f, 2600f, 0.5f);
            Dsp.Thump(d, 0.25f, 90f, 50f, 0.02f, 0.2f, 0.7f);
            Dsp.Reverb(d, 0.4f, 0.22f, 0.4f);
            return d;
        }

        // The victory tune: three brass pips building to a held C chord, a bell over it and a low C to hold it down.
        internal static float[] Victory()
        {
            float[] d = Dsp.Buf(3.0f);
            Note(d, 0f, 261.6f, 0.14f, 0.4f, 0.7f);
            Note(d, 0.16f, 329.6f, 0.14f, 0.4f, 0.7f);
            Note(d, 0.32f, 392f, 0.14f, 0.4f, 0.7f);
            Note(d, 0.48f, 523.3f, 1.1f, 0.5f, 0.9f);
            Note(d, 0.50f, 329.6f, 1.1f, 0.3f, 0.7f);
            Note(d, 0.50f, 130.8f, 1.1f, 0.35f, 0.5f);
            Bell(d, 0.48f, 1046.5f, 0.12f, 1.4f);
            Dsp.Thump(d, 0.48f, 90f, 45f, 0.1f, 0.4f, 0.8f);
            Dsp.Saturate(d, 1.2f);
            Dsp.Reverb(d, 0.8f, 0.35f, 0.4f);
            return d;
        }
    }    // sounds
}        // Runtime
