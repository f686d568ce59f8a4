using System;
using UnityEngine;

namespace JaldaVia.Runtime
{
    /// <summary>
    /// Procedural sound effect recipes for the perk cards. Each method returns one rendered
    /// mono buffer built from the shared Dsp helpers.
    /// </summary>
    internal static class PerkSound
    {
        // --- CATEGORY 1: CRACK SHELLS ---

        internal static float[] ShellBreak()
        {
            // Porcelain shattering: glassy hash up front, mid crack pop at the crack instant, and a
            // falling mineral tinkle tail over the reverb.
            var d = new Dsp(301);
            float[] buf = Dsp.Buf(1f);
            d.Transient(buf, 0f, 2600f, 0.8f, 0.018f, 1.8f);             // glassy shard hash
            d.Transient(buf, 0.003f, 900f, 0.9f, 0.03f, 1.0f);           // mid crack pop at the instant
            Dsp.Metal(buf, 0f, 520f, 0.12f, 0.35f);                      // brittle porcelain ring
            Dsp.Thump(buf, 0f, 170f, 60f, 0.02f, 0.08f, 0.9f);           // small body under the break
            for (int i = 0; i < 9; i++)                                  // falling mineral tinkle tail
            {
                // With Rand in [0,1), shards land between 0.04 and 0.34 s, pitched at 2.5–6 kHz.
                float at = 0.04f + d.Rand() * 0.30f;
                float f = 2500f + d.Rand() * 3500f;
                // Level falls with the loop index: 0.45 for the first shard down to 0.09 for the
                // ninth. Start times are random, so a quieter shard can land earlier than a louder
                // one.
                d.Transient(buf, at, f, 2.5f, 0.006f, 0.45f * (1f - i / 10f));
            }
            // hiss whose band falls from about 2 kHz toward 250 Hz
            var hiss = Dsp.Biquad.BandPass(1200, 0.6);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                // Center starts at 2050 Hz (1800 + 250), passes about 910 Hz at 0.2 s and
                // approaches 250 Hz. It is set on every sample, so the 1200 Hz given at
                // construction is replaced from the first sample on.
                hiss.SetBandPass(1800.0 * Math.Exp(-t / 0.20) + 250.0, 0.7);
                buf[i] += hiss.Run(d.Noise()) * 0.6f * Dsp.Env(t, 0.020f, 0.18f);
            }
            // Saturate runs before Reverb, so the tail Reverb adds is never passed through
            // Saturate. Swapping the two changes what gets saturated.
            Dsp.Saturate(buf, 1.5f);
            Dsp.Reverb(buf, 0.4f, 0.20f, 0.4f);                          // stone stairwell tail
            return buf;
        }

        // --- CATEGORY 2: SWITCH ---

        internal static float[] SwitchArm()
        {
            // Arm: two plunger clicks and a 750 ms rising blip, 500→1400 Hz.
            const int sr = Dsp.Rate;
            var d = new Dsp(311);
            float[] buf = Dsp.Buf(0.85f);
            d.Transient(buf, 0f, 1500f, 2.5f, 0.006f, 1.2f);             // felt plunger clack
            d.Transient(buf, 0.110f, 1500f, 2.5f, 0.006f, 1.0f);         // second click
            // rising blip, 500 -> 1400 Hz
            double p = 0;
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                if (t > 0.75f)
                {
                    break;
                }
                float f = 500f + 900f * (t / 0.75f);
                // Integrating frequency in cycles per sample keeps the 500→1400 Hz rise
                // continuous. Dsp.Sin takes cycles here, as in the Dsp.Sin(freq * t) calls
                // elsewhere. If sr differed from the buffer rate, every pitch would scale by the
                // ratio.
                p += f / sr;
                // Gain ramps up over the first 50 ms (t × 20) and down over the last ~33 ms before
                // 0.75 s ((0.75 − t) × 30). The blip therefore reaches zero exactly where the loop
                // breaks, instead of stopping at full level.
                float v = Mathf.Min(1f, t * 20f) * Mathf.Min(1f, (0.75f - t) * 30f);
                buf[i] += Dsp.Sin((float)p) * 0.18f * v;
            }
            Dsp.Reverb(buf, 0.2f, 0.12f, 0.4f);
            return buf;
        }

        internal static float[] SwitchPulse()
        {
            // Ready lamp: transformer hum, relay snap and a falling breath of noise.
            Dsp d = new Dsp(312);
            float[] buf = Dsp.Buf(1.1f);
            Dsp.Thump(buf, 0f, 95f, 30f, 0.06f, 0.30f, 1.6f);            // transformer hum
            d.Transient(buf, 0f, 700f, 0.7f, 0.03f, 1.0f);            // relay snap
            var hiss = Dsp.Biquad.BandPass(900, 0.7);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                // The band starts at 1550 Hz and falls toward 150 Hz with a 300 ms time constant.
                hiss.SetBandPass(1400.0 * Math.Exp(-t / 0.3) + 150.0, 0.7);
                buf[i] += hiss.Run(d.Noise()) * 0.9f * Dsp.Env(t, 0.030f, 0.25f); // lit breath
            }
            Dsp.Saturate(buf, 1.8f);
            Dsp.Reverb(buf, 0.6f, 0.30f, 0.4f);
            return buf;
        }

        // --- CATEGORY 3: QUILL ---

        internal static float[] QuillStick()
        {
            // Strip stick: tool click, plastic tick and a small metal ring.
            var d = new Dsp(321);
            float[] buf = Dsp.Buf(0.35f);
            Dsp.Thump(buf, 0f, 320f, 150f, 0.01f, 0.04f, 1.0f);          // tool click
            d.Transient(buf, 0f, 1300f, 2.0f, 0.008f, 0.9f);             // plastic tick
            Dsp.Metal(buf, 0.001f, 1700f, 0.03f, 0.12f);                 // adhesive metal ring
            Dsp.Reverb(buf, 0.15f, 0.1f, 0.4f);
            return buf;
        }

        internal static float[] QuillVolley()
        {
            // 7 volleyed needle ticks in about 70 ms + hiss tail.
            var d = new Dsp(322);
            float[] buf = Dsp.Buf(0.75f);
            for (int i = 0; i < 7; i++)
            {
                // A 12 ms base spacing plus up to 6 ms of jitter (with Rand in [0,1)) puts the
                // seventh tick at 72–78 ms.
                float at = i * 0.012f + (d.Rand() * 0.006f);    // volley with micro-jitter (anti-robot)
                float f = 2800f + d.Rand() * 1600f;
                d.Transient(buf, at, f, 1.8f, 0.007f, 1.1f);
            }
            Dsp.Thump(buf, 0f, 240f, 90f, 0.015f, 0.06f, 0.7f);          // tool whack body
            var hiss = Dsp.Biquad.BandPass(3000, 0.8);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                // Center runs 4200→1700 Hz over the first 0.2 s and then holds at 1700 Hz.
                hiss.SetBandPass(4200.0 - 2500.0 * Math.Min(1.0, t / 0.20), 0.8); // falling band
                buf[i] += hiss.Run(d.Noise()) * 0.7f * Dsp.Env(t, 0.005f, 0.12f);
            }
            Dsp.Reverb(buf, 0.35f, 0.2f, 0.4f);
            return buf;
        }

        // --- CATEGORY 4: ARM BLADES ---

        internal static float[] SlabRise()
        {
            // Manhole slab rising on plunger teeth: scrape-up noise, stone grind, deep clang, slab rumble.
            var d = new Dsp(331);
            float[] buf = Dsp.Buf(0.9f);
            var stone = Dsp.Biquad.LowPass(300, 0.707);
            var lift = Dsp.Biquad.BandPass(500, 0.9);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                if (t > 0.16f)
                {
                    break;
                }
                float u = t / 0.16f;
                // Center rises 300→1000 Hz over the 0.16 s scrape.
                lift.SetBandPass(300f + 700f * u, 1.0);               // rising scrape
                // |sin| at 45 Hz gives 90 tooth pulses per second, with gain held between 0.6 and
                // 1.0.
                float tooth = 0.6f + 0.4f * Mathf.Abs(Mathf.Sin(t * 2f * Mathf.PI * 45f)); // plunger teeth
                // Both layers scale by u, so the scrape ramps linearly from silence to full level
                // at 0.16 s. The 0.15 s landing thud overlaps its last 10 ms.
                buf[i] += (lift.Run(d.Noise()) * 1.2f * tooth + stone.Run(d.Noise()) * 1.5f) * u;
            }
            Dsp.Thump(buf, 0.15f, 110f, 45f, 0.02f, 0.12f, 1.6f);        // slab landing thud
            d.Transient(buf, 0.15f, 600f, 0.8f, 0.03f, 1.0f);
            for (int i = 0; i < 6; i++)                                   // slab rubble settling
            {
                // Arguments evaluate left to right, so the first Rand draw sets each fragment's
                // time and the second its pitch. With Rand in [0,1) that gives 0.17–0.42 s and
                // 1.5–4 kHz.
                d.Transient(buf, 0.17f + (d.Rand() * 0.25f), 1500f + d.Rand() * 2500f, 2.0f, 0.008f, 0.35f);
            }
            Dsp.Saturate(buf, 1.6f);
            Dsp.Reverb(buf, 0.4f, 0.22f, 0.4f);
            return buf;
        }

        internal static float[] BridgeMark()
        {
            // Ice-bridge mark: a short ice crack and a struck steel ring.
            var d = new Dsp(341);
            float[] buf = Dsp.Buf(0.55f);
            d.Transient(buf, 0f, 3200f, 2.0f, 0.004f, 0.8f);             // ice crack
            Dsp.Metal(buf, 0f, 1900f, 0.12f, 0.5f);                      // struck steel in ice
            Dsp.Reverb(buf, 0.3f, 0.20f, 0.4f);
            return buf;
        }

        internal static float[] BridgeBuild()
        {
            // Ice Bridge build: two rising saw sweeps (180→440 / 271→661 Hz) with bandpassed noise,
            // then a quake thud.
            const int sr = Dsp.Rate;
            var d = new Dsp(342);
            float[] buf = Dsp.Buf(1.0f);
            var ice = Dsp.Biquad.BandPass(800, 1.2);
            double p1 = 0, p2 = 0;
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                if (t > 0.22f)
                {
                    break;
                }
                float u = t / 0.22f;
                // Phase moves forward by frequency / sr on each sample, so the sweep has no jumps.
                // Over 0.22 s the voices rise 180→440 Hz and 271→661 Hz, keeping close to a 3:2
                // ratio throughout.
                p1 += (180f + 260f * u) / sr;
                p2 += (271f + 390f * u) / sr;
                // Center rises 500→3000 Hz alongside the saws.
                ice.SetBandPass(500f + 2500f * u, 1.2);                  // intonation rising
                // two saw oscillators
                double saw1 = 2.0 * (p1 - Math.Floor(p1 + 0.5));
                double saw2 = 2.0 * (p2 - Math.Floor(p2 + 0.5));
                // u² fades both saws and the ice noise in from silence, reaching full level at
                // 0.22 s. That is 10 ms after the 0.21 s quake thud starts, so the build overlaps
                // the hit.
                buf[i] += ((float)saw1 * 0.25f + (float)saw2 * 0.18f + ice.Run(d.Noise()) * 0.8f) * u * u;
            }
            Dsp.Thump(buf, 0.21f, 140f, 55f, 0.02f, 0.10f, 1.4f);        // quake thud
            d.Transient(buf, 0.21f, 1400f, 1.0f, 0.015f, 1.1f);
            Dsp.Metal(buf, 0.212f, 640f, 0.10f, 0.25f);                  // steel settling in ice
            Dsp.Saturate(buf, 1.6f);
            Dsp.Reverb(buf, 0.45f, 0.25f, 0.4f);
            return buf;
        }

        internal static float[] ExitMark()
        {
            // Portal Mark: holographic twin ping, a portal click and a soft sine sheen.
            var d = new Dsp(351);
            float[] buf = Dsp.Buf(0.9f);
            Dsp.Metal(buf, 0f, 1650f, 0.10f, 0.45f);                    // hologram ping
            Dsp.Metal(buf, 0.09f, 2200f, 0.12f, 0.40f);                  // inter-dimensional out-ping
            d.Transient(buf, 0f, 2500f, 2.0f, 0.004f, 0.5f);            // tool portal click
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                buf[i] += Dsp.Sin(880f * t) * 0.12f * Dsp.Env(t, 0.020f, 0.25f); // holographic sheen
            }
            Dsp.Reverb(buf, 0.55f, 0.30f, 0.4f);
            return buf;
        }

        internal static float[] ExitWarp()
        {
            // Cosmic Warp: 250 ms rising bandpass whoosh from 400 Hz to 3.9 kHz, then a
            // thump, a crack and a steel ring.
            var d = new Dsp(352);
            float[] buf = Dsp.Buf(1.0f);
            var sweep = Dsp.Biquad.BandPass(600, 0.8);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                if (t > 0.25f)
                {
                    break;
                }
                float u = t / 0.25f;
                // u² keeps the center low at first: 400 Hz at 0, 1275 Hz at half time (0.125 s),
                // 3900 Hz at 0.25 s.
                sweep.SetBandPass(400f + 3500f * u * u, 0.8);            // rising center
                // Gain follows the same u², so the whoosh is loudest at the 0.25 s cutoff, exactly
                // where the thump and crack start.
                buf[i] += sweep.Run(d.Noise()) * 1.4f * u * u;
            }
            Dsp.Thump(buf, 0.25f, 260f, 80f, 0.015f, 0.08f, 1.3f);      // impact body
            d.Transient(buf, 0.25f, 1800f, 1.0f, 0.010f, 1.0f);         // shatter crack
            Dsp.Metal(buf, 0.26f, 2400f, 0.25f, 0.20f);                  // steel aircraft tube
            Dsp.Reverb(buf, 0.5f, 0.30f, 0.4f);
            return buf;
        }

        // --- CATEGORY 5: COUNTER PAIR (PenaltyPair) ---

        internal static float[] CounterStore()
        {
            // Counter store: bronze lock thud with a gong ring.
            var d = new Dsp(361);
            float[] buf = Dsp.Buf(0.55f);
            Dsp.Thump(buf, 0f, 90f, 50f, 0.02f, 0.10f, 1.4f);            // bronze lock body
            Dsp.Metal(buf, 0f, 310f, 0.08f, 0.35f);                       // bronze gong ring
            d.Transient(buf, 0f, 900f, 1.2f, 0.012f, 0.7f);
            Dsp.Saturate(buf, 1.5f);
            Dsp.Reverb(buf, 0.25f, 0.15f, 0.4f);
            return buf;
        }

        internal static float[] CounterRelease()
        {
            // Penalty released: crackling noise sweeping upward over a kettle thud and a warbling tone.
            const int sr = Dsp.Rate;
            var d = new Dsp(362);
            float[] buf = Dsp.Buf(0.8f);
            Dsp.Thump(buf, 0f, 70f, 140f, 0.05f, 0.10f, 1.2f);           // kettle thud
            d.Transient(buf, 0f, 1100f, 1.0f, 0.015f, 0.9f);
            var snap = Dsp.Biquad.BandPass(600, 0.8);
            double p = 0;
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                // Center rises 500→3000 Hz over 0.3 s and then holds.
                snap.SetBandPass(500.0 + 2500.0 * Math.Min(1.0, t / 0.30), 0.8); // notes releasing upward
                buf[i] += snap.Run(d.Noise()) * 0.9f * Dsp.Env(t, 0.030f, 0.18f);
                // Frequency swings 220 ± 60 Hz at 18 Hz (36π·t). Accumulating it into p keeps the
                // phase continuous while it swings.
                p += (220.0 + 60.0 * Math.Sin(36.0 * Math.PI * t)) / sr;    // warbling tone
                buf[i] += (float)Math.Sin(2.0 * Math.PI * p) * 0.25f * (float)Math.Exp(-t / 0.12);
            }
            Dsp.Reverb(buf, 0.3f, 0.18f, 0.4f);
            return buf;
        }

        // --- CATEGORY 6: HOLEY THUMB ---

        internal static float[] Pickpocket()
        {
            // Counterfeit trade: dime glint + coin-exchange hand-to-hand clack.
            var d = new Dsp(371);
            float[] buf = Dsp.Buf(0.6f);
            var glint = Dsp.Biquad.BandPass(3000, 0.9);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                if (t > 0.09f)
                {
                    break;
                }
                // Center runs 2000→5000 Hz across 90 ms under a half-sine gain. The gain returns
                // to zero at 0.09 s, where the dime clack and wet tick begin.
                glint.SetBandPass(2000f + 3000f * t / 0.09f, 0.9);       // rising glint
                buf[i] += glint.Run(d.Noise()) * 0.9f * Mathf.Sin(Mathf.PI * t / 0.09f);
            }
            Dsp.Metal(buf, 0.09f, 2600f, 0.05f, 0.5f);                   // dime clack
            Dsp.Metal(buf, 0.13f, 3100f, 0.04f, 0.35f);                  // hand-to-hand
            d.Transient(buf, 0.09f, 4000f, 2.0f, 0.003f, 0.6f);          // wet tick
            Dsp.Reverb(buf, 0.2f, 0.12f, 0.4f);
            return buf;
        }

        internal static float[] DudPop()
        {
            // Dud shot: blunt crack, small body, tremolo sizzle and a low ring.
            var d = new Dsp(372);
            float[] buf = Dsp.Buf(0.9f);
            d.Transient(buf, 0f, 2200f, 0.7f, 0.010f, 2.2f);             // blunt crack
            Dsp.Thump(buf, 0f, 420f, 160f, 0.01f, 0.05f, 1.0f);          // cursed body
            var sizzle = Dsp.Biquad.BandPass(5000, 0.8);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                // |sin(46π·t)| pulses 46 times per second, keeping gain between 0.5 and 1.0.
                float trem = 0.5f + 0.5f * Mathf.Abs(Mathf.Sin(46f * Mathf.PI * t)); // fibrillation
                buf[i] += sizzle.Run(d.Noise()) * 0.6f * trem * Dsp.Env(t, 0.010f, 0.18f);
            }
            Dsp.Thump(buf, 0.03f, 120f, 70f, 0.02f, 0.12f, 0.9f);        // whiff of rot
            Dsp.Metal(buf, 0.03f, 380f, 0.10f, 0.25f);
            Dsp.Reverb(buf, 0.3f, 0.18f, 0.4f);
            return buf;
        }

        internal static float[] DudPlant()
        {
            // Planted dud: short tick and a faint metal ring.
            var d = new Dsp(373);
            float[] buf = Dsp.Buf(0.25f);
            d.Transient(buf, 0f, 3500f, 3.0f, 0.003f, 0.8f);
            Dsp.Metal(buf, 0f, 2900f, 0.02f, 0.2f);
            return buf;
        }

        // --- CATEGORY 6: UNZIP LINE ---

        internal static float[] UnzipRip()
        {
            // Zip-teeth rip speeding up, with a noise tail and a body thump.
            var d = new Dsp(381);
            float[] buf = Dsp.Buf(0.6f);
            double at = 0;
            for (int i = 0; i < 26; i++)                                 // zip teeth, unstitching
            {
                // Gaps shrink from 14 ms to 6.5 ms (i = 25), so the teeth speed up. at is advanced
                // before use, so the first tooth sits at 14 ms and the last at about 0.267 s,
                // ahead of the 0.30 s body thump.
                at += 0.014 - 0.0003 * i;
                d.Transient(buf, (float)at, 2400f + d.Rand() * 800f, 2.5f, 0.0025f, 1.0f);
            }
            var rip = Dsp.Biquad.BandPass(1800, 0.7);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                buf[i] += rip.Run(d.Noise()) * 0.5f * Dsp.Env(t, 0.020f, 0.18f);
            }
            Dsp.Thump(buf, 0.30f, 200f, 90f, 0.02f, 0.06f, 0.7f);       // body thump
            Dsp.Reverb(buf, 0.25f, 0.15f, 0.4f);
            return buf;
        }

        internal static float[] UnzipReform()
        {
            // Seam reforms: rising zip-back, then a lock-down thud and glint.
            var d = new Dsp(382);
            float[] buf = Dsp.Buf(0.6f);
            double at = 0;
            for (int i = 0; i < 20; i++)                                 // zip back up, sealing
            {
                // Gaps widen from 6 ms to 13.6 ms while pitch climbs 2000→3140 Hz (integer math,
                // converted on the call). The last tooth lands at about 0.196 s.
                at += 0.006 + 0.0004 * i;
                d.Transient(buf, (float)at, 2000 + 60 * i, 2.5f, 0.0025f, 0.9f);
            }
            // The lock-down is tied to at rather than to a fixed time, so it stays 10 ms after the
            // last tooth if the step constants change.
            Dsp.Thump(buf, (float)at + 0.01f, 300f, 140f, 0.01f, 0.05f, 1.2f); // lock-down thud
            d.Transient(buf, (float)at + 0.01f, 1600f, 1.2f, 0.01f, 0.9f);
            Dsp.Metal(buf, (float)at + 0.01f, 1300f, 0.15f, 0.25f);    // lock-down glint
            Dsp.Reverb(buf, 0.35f, 0.20f, 0.4f);
            return buf;
        }

        internal static float[] SlideLoop()
        {
            // Breath through the neck-flap: breathy 1.4 kHz band plus rushing 250 Hz lows with a
            // swell, and sparse crackle.
            var d = new Dsp(391);
            float[] buf = Dsp.Buf(0.75f);
            var breath = Dsp.Biquad.BandPass(1400, 0.9);                  // broad filtered noise body
            var rush = Dsp.Biquad.LowPass(250, 0.707);                   // low rushing
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                // Gain stays between 0.55 and 1.0 and pulses 34 times per second, with a 3 Hz bend
                // on the phase so the pulses drift.
                float swell = 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(34f * Mathf.PI * t + Mathf.Sin(6f * Mathf.PI * t))); // swell
                // Assigns rather than adds, so this loop has to be the first writer into buf;
                // anything written earlier would be lost.
                buf[i] = breath.Run(d.Noise()) * 0.8f * swell + rush.Run(d.Noise()) * 0.5f;
                // With Rand in [0,1), about 0.15% of samples get a +0.3 step, which is roughly 50
                // across the 0.75 s buffer.
                if (d.Rand() < 0.0015f)
                {
                    buf[i] += 0.3f;                                          // sparse unzip crackle
                }
            }
            Dsp.Saturate(buf, 1.4f);
            return Dsp.Loop(buf, 0.12f);
        }

        // --- CATEGORY 7: GUN BOW ---

        internal static float[] MagEject()
        {
            // Magazine review: press detent, latch open, spring slaps, rattly inner check.
            var d = new Dsp(401);
            float[] buf = Dsp.Buf(0.6f);
            d.Transient(buf, 0f, 3000f, 2.0f, 0.004f, 1.2f);             // detent press
            Dsp.Metal(buf, 0.002f, 1400f, 0.06f, 0.35f);                 // latch release
            Dsp.Thump(buf, 0f, 260f, 140f, 0.01f, 0.03f, 0.6f);
            for (int i = 0; i < 4; i++)                                   // rattly checks
            {
                // Rattles start near 0.08, 0.15, 0.22 and 0.29 s, each with up to 20 ms of jitter.
                // Levels fall 0.2, 0.16, 0.12, 0.08.
                Dsp.Metal(buf, 0.08f + i * 0.07f + (d.Rand() * 0.02f), 1100f + d.Rand() * 600f, 0.03f, 0.2f * (1f - i / 5f));
            }
            Dsp.Reverb(buf, 0.25f, 0.15f, 0.4f);
            return buf;
        }

        internal static float[] MagCatch()
        {
            // Last-round spring catch: short rising squeak, bang, thud.
            var d = new Dsp(402);
            float[] buf = Dsp.Buf(0.6f);
            var squeak = Dsp.Biquad.BandPass(1500, 1.0);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                if (t > 0.06f)
                {
                    break;
                }
                // Center runs 900→2900 Hz over 60 ms. Gain rises linearly, so the squeak is cut
                // off at full level at 0.06 s, the instant the bang and thud start.
                squeak.SetBandPass(900f + 2000f * t / 0.06f, 1.0);       // rising squeak
                buf[i] += squeak.Run(d.Noise()) * 0.8f * (t / 0.06f);
            }
            d.Transient(buf, 0.06f, 1900f, 1.2f, 0.008f, 1.5f);          // bang
            Dsp.Thump(buf, 0.06f, 280f, 120f, 0.01f, 0.05f, 1.1f);       // thud
            Dsp.Metal(buf, 0.061f, 900f, 0.07f, 0.35f);
            d.Transient(buf, 0.14f, 2600f, 2.0f, 0.004f, 0.6f);          // tool whack
            Dsp.Reverb(buf, 0.25f, 0.15f, 0.4f);
            return buf;
        }

        // --- CATEGORY 7½: LIVE FUSE ---

        internal static float[] FuseLoop()
        {
            // Cordite sizzle: crackling powder snap with sparse sparks.
            var d = new Dsp(411);
            float[] buf = Dsp.Buf(0.9f);
            var sizzle = Dsp.Biquad.HighPass(3000, 0.707);
            var sparks = Dsp.Biquad.BandPass(6000, 0.8);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                // 0.75 ± 0.25 at 5.5 Hz, so the sizzle never drops below half level.
                float trem = 0.75f + 0.25f * Mathf.Sin(11f * Mathf.PI * t); // surface flicker
                // Assigns rather than adds, so this loop has to stay the first writer into buf.
                buf[i] = sizzle.Run(d.Noise()) * 0.45f * trem + sparks.Run(d.Noise()) * 0.3f;
            }
            for (int i = 0; i < 14; i++)                                  // even sparse crackle
            {
                // With Rand in [0,1), start times span 0–0.85 s of the 0.9 s buffer and pitches
                // 3.5–6.5 kHz.
                d.Transient(buf, d.Rand() * 0.85f, 3500f + d.Rand() * 3000f, 2.0f, 0.002f, 0.9f);
            }
            return Dsp.Loop(buf, 0.10f);
        }

        // --- CATEGORY 8: POTATO MAN ACTIVATED ---

        internal static float[] PotatoStick()
        {
            // Wet sticking + hiss wearing off.
            var d = new Dsp(412);
            float[] buf = Dsp.Buf(0.6f);
            Dsp.Thump(buf, 0f, 200f, 90f, 0.015f, 0.06f, 1.2f);          // sticky thud
            d.Transient(buf, 0f, 900f, 1.0f, 0.012f, 1.0f);              // wet stick
            var hiss = Dsp.Biquad.HighPass(3500, 0.707);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                // The envelope is delayed by 20 ms and then multiplied by a 0/1 gate, so the hiss
                // stays silent until 0.02 s. hiss.Run still runs on every sample, so the filter is
                // already running when the gate opens.
                buf[i] += hiss.Run(d.Noise()) * 0.7f * Dsp.Env((t > 0.02f) ? t - 0.02f : 0f, 0.030f, 0.15f) * (t > 0.02f ? 1f : 0f);
            }
            Dsp.Reverb(buf, 0.25f, 0.15f, 0.4f);
            return buf;
        }

        internal static float[] PotatoPass()
        {
            // Hand-off while active: rising squish then a sticky hit.
            var d = new Dsp(413);
            float[] buf = Dsp.Buf(0.45f);
            var squish = Dsp.Biquad.BandPass(1200, 0.8);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                if (t > 0.10f)
                {
                    break;
                }
                squish.SetBandPass(700f + 2200f * t / 0.10f, 0.8);
                // Center runs 700→2900 Hz over 0.1 s under a half-sine gain. The stick body at
                // 0.09 s overlaps its last 10 ms.
                buf[i] += squish.Run(d.Noise()) * 1.0f * Mathf.Sin(Mathf.PI * t / 0.10f);
            }
            Dsp.Thump(buf, 0.09f, 220f, 100f, 0.012f, 0.05f, 1.0f);      // stick body
            d.Transient(buf, 0.09f, 1000f, 1.2f, 0.010f, 0.8f);          // sticky hit
            Dsp.Reverb(buf, 0.2f, 0.12f, 0.4f);
            return buf;
        }

        // --- CATEGORY 9: UNDERTOW ---

        internal static float[] HoleHum()
        {
            // Drain hum: beating 46/48.5 Hz low end, low rumble, warbling band noise.
            var d = new Dsp(421);
            float[] buf = Dsp.Buf(1.6f);
            var sh = Dsp.Biquad.LowPass(400, 0.707);
            var st = Dsp.Biquad.BandPass(900, 1.5);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                // Dsp.Sin takes cycles here too, so the warble runs at 2.5 Hz and sweeps the band
                // center 600–1300 Hz.
                float warble = 0.5f + 0.5f * Dsp.Sin(t * 2.5f);
                st.SetBandPass(600f + 700f * warble, 1.5);
                // The 46 Hz and 48.5 Hz sines beat at 2.5 Hz, the same rate as the warble; 92 Hz
                // is twice 46 Hz. The loop assigns, so nothing written to buf before it survives.
                buf[i] = Dsp.Sin(46f * t) * 0.5f + Dsp.Sin(48.5f * t) * 0.5f + Dsp.Sin(92f * t) * 0.15f
                       + sh.Run(d.Noise()) * 0.6f + st.Run(d.Noise()) * 0.35f * warble;
            }
            Dsp.Saturate(buf, 1.8f);
            return Dsp.Loop(buf, 0.30f);
        }

        internal static float[] HoleSwallow()
        {
            // Hole swallow: short falling inhale and a soft thump.
            var d = new Dsp(422);
            float[] buf = Dsp.Buf(0.35f);
            var inh = Dsp.Biquad.BandPass(3000, 1.0);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                if (t > 0.12f)
                {
                    break;
                }
                inh.SetBandPass(3500.0 * Math.Exp(-t / 0.05) + 250.0, 1.0);
                // The band starts at 3750 Hz and is near 570 Hz when the half-sine gain closes at
                // 0.12 s. The 0.10 s thump overlaps the end.
                buf[i] += inh.Run(d.Noise()) * 1.2f * Mathf.Sin(Mathf.PI * t / 0.12f);
            }
            Dsp.Thump(buf, 0.10f, 150f, 60f, 0.01f, 0.04f, 0.6f);
            return buf;
        }

        internal static float[] HoleCollapse()
        {
            // Collapse: falling noise build-up, release thud, long hiss out.
            const int sr = Dsp.Rate;
            var d = new Dsp(423);
            float[] buf = Dsp.Buf(1.4f);
            var bp = Dsp.Biquad.BandPass(500, 0.8);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                if (t > 0.30f)
                {
                    break;
                }
                // Center falls linearly 2650→150 Hz over 0.3 s. Meanwhile the squared gain climbs
                // to 1.3, arriving just as the release thud starts.
                bp.SetBandPass(2500f * (1f - t / 0.3f) + 150f, 0.8);    // falling to a whisper
                buf[i] += bp.Run(d.Noise()) * 1.3f * (t / 0.3f) * (t / 0.3f);
            }
            Dsp.Thump(buf, 0.30f, 120f, 28f, 0.06f, 0.30f, 1.8f);        // release thud
            d.Transient(buf, 0.30f, 1400f, 0.8f, 0.030f, 1.4f);
            var hissOut = Dsp.Biquad.BandPass(3000, 0.7);
            // Starts at sample 13230 (0.30 s × 44100) and shifts t back by 0.30 s, so the hiss
            // envelope and its falling band start together with the release thud. sr has to match
            // the rate behind Dsp.T, or the start index and the shifted clock disagree.
            for (int i = (int)(0.30 * sr); i < buf.Length; i++)
            {
                float t = Dsp.T(i) - 0.30f;
                // The band starts at 3800 Hz and falls toward 300 Hz with a 300 ms time constant,
                // measured from the thud.
                hissOut.SetBandPass(3500.0 * Math.Exp(-t / 0.30) + 300.0, 0.7); // releasing hole hiss
                buf[i] += hissOut.Run(d.Noise()) * 0.8f * Dsp.Env(t, 0.005f, 0.25f);
            }
            Dsp.Saturate(buf, 2.0f);
            Dsp.Reverb(buf, 0.75f, 0.35f, 0.4f);
            return buf;
        }

        // --- CATEGORY 10: SLIME TIME - move-skills ---

        internal static float[] SlickEnter()
        {
            // Glide-mode: wobbling rising tone + a long wet slip.
            const int sr = Dsp.Rate;
            var d = new Dsp(431);
            float[] buf = Dsp.Buf(0.6f);
            double p = 0;
            for (int i = 0; i < buf.Length; i++)                          // wobbling rising tone
            {
                float t = Dsp.T(i);
                if (t > 0.14f)
                {
                    break;
                }
                // Pitch climbs 1400→2300 Hz over 0.14 s, with a ±120 Hz wobble on top. The
                // half-sine gain below reaches zero at 0.14 s, where the loop exits.
                float f = 1400f + 900f * (t / 0.14f) + 120f * Mathf.Sin(80f * Mathf.PI * t); // 40 Hz wobble
                p += f / sr;
                buf[i] += (float)Math.Sin(2.0 * Math.PI * p) * 0.35f * Mathf.Sin(Mathf.PI * t / 0.14f);
            }
            var slip = Dsp.Biquad.BandPass(2500, 0.8);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                // Center falls 3500→1500 Hz over 0.35 s and then holds.
                slip.SetBandPass(3500.0 - 2000.0 * Math.Min(1.0, t / 0.35), 0.8);
                buf[i] += slip.Run(d.Noise()) * 0.6f * Dsp.Env(t, 0.010f, 0.20f); // long wet slip
            }
            Dsp.Reverb(buf, 0.3f, 0.18f, 0.4f);
            return buf;
        }

        internal static float[] Heartbeat()
        {
            // Heartbeat: two lowpassed thumps.
            float[] buf = Dsp.Buf(0.5f);
            Dsp.Thump(buf, 0f, 90f, 50f, 0.02f, 0.06f, 1.2f);            // thump
            Dsp.Thump(buf, 0.14f, 75f, 45f, 0.02f, 0.07f, 0.8f);         // lub
            var lp = Dsp.Biquad.LowPass(300, 0.707);
            for (int i = 0; i < buf.Length; i++)
            {
                // Filters the summed thumps in place, so both Thump calls have to come before this
                // loop. Anything added after it is left unfiltered.
                buf[i] = lp.Run(buf[i]);                          // dull the thumps
            }
            return buf;
        }

        internal static float[] BeatHit()
        {
            // Beat hit: tick, soft metallic tock and a chorus tail.
            Dsp d = new Dsp(441);
            float[] buf = Dsp.Buf(0.9f);
            d.Transient(buf, 0f, 3000f, 2.0f, 0.004f, 0.6f);
            Dsp.Metal(buf, 0f, 1320f, 0.25f, 0.35f);                     // soft metallic tock
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                buf[i] += (Dsp.Sin(880f * t) * 0.3f + Dsp.Sin(1320f * t) * 0.18f) * Dsp.Env(t, 0.004f, 0.22f); // chorus tail
            }
            Dsp.Reverb(buf, 0.5f, 0.28f, 0.4f);
            return buf;
        }

        internal static float[] BeatMiss()
        {
            // Beat miss: dull wet drum + ghost click for an off-beat press.
            Dsp d = new Dsp(442);
            float[] buf = Dsp.Buf(0.4f);
            Dsp.Thump(buf, 0f, 160f, 90f, 0.02f, 0.06f, 1f);
            d.Transient(buf, 0f, 500f, 1f, 0.020f, 0.6f);
            Dsp.Reverb(buf, 0.2f, 0.12f, 0.4f);
            return buf;
        }

        // --- CATEGORY 10: SLIME TIME - support skills ---

        internal static float[] Possess()
        {
            // Soul-slime release: swelling two-voice choir over rising misty noise.
            const int sr = Dsp.Rate;
            var d = new Dsp(451);
            float[] buf = Dsp.Buf(1.3f);
            var mist = Dsp.Biquad.BandPass(500, 1.2);
            double p1 = 0, p2 = 0;
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                float env = Dsp.Env(t, 0.35f, 0.40f);                    // swell, held, fade
                // The mist center and both choir voices share the t / 0.5 ramp. They finish rising
                // together at 0.5 s and stay fixed for the remaining 0.8 s.
                mist.SetBandPass(300.0 + 2200.0 * Math.Min(1.0, t / 0.5), 1.2);
                p1 += (220.0 + 330.0 * Math.Min(1.0, t / 0.5) + 6.0 * Math.Sin(10.0 * Math.PI * t)) / sr; // choir rises from 220 to 550 Hz with slight vibrato
                p2 += (331.0 + 495.0 * Math.Min(1.0, t / 0.5) + 7.0 * Math.Sin(8.6 * Math.PI * t)) / sr; // rises a fifth above, with slight vibrato
                buf[i] += (mist.Run(d.Noise()) * 0.7f
                         + (float)Math.Sin(2.0 * Math.PI * p1) * 0.22f
                         + (float)Math.Sin(2.0 * Math.PI * p2) * 0.14f) * env;
            }
            Dsp.Metal(buf, 0.35f, 1900f, 0.30f, 0.2f);                   // faint otherworld sparkle
            Dsp.Reverb(buf, 0.8f, 0.40f, 0.4f);
            return buf;
        }

        internal static float[] GhostHum()
        {
            // Possession lasting: ghostly looping hum.
            var d = new Dsp(452);
            float[] buf = Dsp.Buf(1.4f);
            var mist = Dsp.Biquad.BandPass(700, 2.0);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                float warble = 0.5f + 0.5f * Dsp.Sin(t * 2.2f);                 // slow warble
                mist.SetBandPass(500f + 500f * warble, 2.0);
                // The inner Dsp.Sin adds up to ±0.3 cycle of phase at 5 Hz. The 110 Hz voice
                // wavers in pitch without its average moving.
                buf[i] = Dsp.Sin(110f * t + 0.3f * Dsp.Sin(t * 5f)) * 0.3f      // wavering ghost voice
                       + Dsp.Sin(165.5f * t) * 0.18f
                       + mist.Run(d.Noise()) * 0.45f * warble;
            }
            return Dsp.Loop(buf, 0.30f);
        }

        internal static float[] GhostRelease()
        {
            // Possession released: falling glassy noise + ghost voice parting.
            var d = new Dsp(453);
            float[] buf = Dsp.Buf(0.9f);
            var glass = Dsp.Biquad.BandPass(2000, 1.0);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                // The band starts at 2700 Hz and falls toward 200 Hz with a 200 ms time constant.
                glass.SetBandPass(2500.0 * Math.Exp(-t / 0.2) + 200.0, 1.0);
                // The voice is computed as Sin((440 − 200t)·t) directly, so its instantaneous
                // frequency is 440 − 400t: 440 Hz at the start and about 80 Hz at 0.9 s.
                buf[i] += glass.Run(d.Noise()) * 0.8f * Dsp.Env(t, 0.010f, 0.25f)
                        + Dsp.Sin(((440f - 200f * t)) * t) * 0.15f * Dsp.Env(t, 0.010f, 0.20f);   // ghost voice parting
            }
            Dsp.Reverb(buf, 0.6f, 0.30f, 0.4f);
            return buf;
        }

        internal static float[] GhostSlam()
        {
            // Ghost Twin landing: heavy thud, dull bang and a low ring.
            var d = new Dsp(454);
            float[] buf = Dsp.Buf(0.9f);
            Dsp.Thump(buf, 0f, 120f, 40f, 0.03f, 0.18f, 1.6f);           // impact
            d.Transient(buf, 0f, 900f, 0.8f, 0.030f, 1.3f);
            d.Transient(buf, 0.002f, 2600f, 1.4f, 0.008f, 0.8f);         // dull heavy bang
            Dsp.Metal(buf, 0f, 480f, 0.12f, 0.25f);
            Dsp.Saturate(buf, 1.8f);
            Dsp.Reverb(buf, 0.45f, 0.25f, 0.4f);
            return buf;
        }

        // --- CATEGORY 10: SLIME TIME - ultimate skills ---

        internal static float[] CrownThud()
        {
            // Blood Crown toll: bone rings over a meaty muted thud.
            var d = new Dsp(461);
            float[] buf = Dsp.Buf(1.0f);
            Dsp.Thump(buf, 0f, 100f, 45f, 0.03f, 0.15f, 1.3f);           // meaty body hit
            d.Transient(buf, 0f, 1200f, 1.0f, 0.015f, 0.8f);
            Dsp.Metal(buf, 0.005f, 37f * 20f, 0.40f, 0.45f);             // bone ring (740 Hz)
            Dsp.Metal(buf, 0.010f, 37f * 30f, 0.30f, 0.30f);             // resonant fifth (1110 Hz)
            Dsp.Reverb(buf, 0.55f, 0.30f, 0.4f);
            return buf;
        }

        internal static float[] CrownShift()
        {
            // Crown swap: softer ring + low conduit throb under it.
            Dsp d = new Dsp(462);
            float[] buf = Dsp.Buf(1.0f);
            d.Transient(buf, 0f, 2600f, 2f, 0.004f, 0.6f);
            Dsp.Metal(buf, 0f, 990f, 0.35f, 0.4f);                       // bone ring (55 Hz * 18)
            Dsp.Metal(buf, 0.08f, 1320f, 0.35f, 0.35f);                  // landing ring (55 Hz * 24)
            Dsp.Thump(buf, 0.08f, 140f, 70f, 0.02f, 0.08f, 0.6f);        // low conduit throb under the ring
            Dsp.Reverb(buf, 0.55f, 0.30f, 0.4f);
            return buf;
        }

        internal static float[] KickClack()
        {
            // Moontack Kick: solenoid clack + spring body + plastic impact.
            var d = new Dsp(471);
            float[] buf = Dsp.Buf(0.6f);
            d.Transient(buf, 0f, 1800f, 1.0f, 0.010f, 1.6f);             // solenoid clack
            Dsp.Thump(buf, 0f, 260f, 120f, 0.01f, 0.05f, 1.1f);          // spring body
            Dsp.Metal(buf, 0.002f, 1500f, 0.08f, 0.35f);                 // plastic impact shell
            var spin = Dsp.Biquad.BandPass(2000, 0.8);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                // Center rises 1200→4200 Hz over 0.2 s and then holds.
                spin.SetBandPass(1200.0 + 3000.0 * Math.Min(1.0, t / 0.20), 0.8);
                buf[i] += spin.Run(d.Noise()) * 0.7f * Dsp.Env(t, 0.020f, 0.15f);
            }
            Dsp.Reverb(buf, 0.3f, 0.18f, 0.4f);
            return buf;
        }

        internal static float[] RideMount()
        {
            // Mount: docking tick, metal landing, turbine spool.
            var d = new Dsp(472);
            float[] buf = Dsp.Buf(0.6f);
            d.Transient(buf, 0f, 2600f, 1.5f, 0.006f, 1.0f);             // docking tick
            Dsp.Metal(buf, 0f, 1900f, 0.10f, 0.3f);                      // metal landing
            var spool = Dsp.Biquad.BandPass(1500, 0.8);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                // Center rises 800→4300 Hz over 0.25 s and then holds.
                spool.SetBandPass(800.0 + 3500.0 * Math.Min(1.0, t / 0.25), 0.8); // turbine spool
                buf[i] += spool.Run(d.Noise()) * 0.8f * Dsp.Env(t, 0.030f, 0.20f);
            }
            Dsp.Reverb(buf, 0.3f, 0.18f, 0.4f);
            return buf;
        }

        internal static float[] RideLoop()
        {
            // Mounted hum: thruster rumble with warble and a high hiss.
            var d = new Dsp(473);
            float[] buf = Dsp.Buf(1.0f);
            var rumble = Dsp.Biquad.BandPass(900, 0.7);
            var cell = Dsp.Biquad.HighPass(2500, 0.707);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                // Warble runs 0.4–1.0 at 3 Hz, moving the rumble center between 860 and 1100 Hz
                // along with its gain.
                float warble = 0.7f + 0.3f * Dsp.Sin(t * 3f);
                rumble.SetBandPass(700f + 400f * warble, 0.7);
                buf[i] = rumble.Run(d.Noise()) * 0.8f * warble + cell.Run(d.Noise()) * 0.25f;
            }
            return Dsp.Loop(buf, 0.20f);
        }

        // --- CATEGORY: BUMP ---

        internal static float[] Bump()
        {
            // A simple bonk: a felt body thud + a gentle tick + a soft ring-off.
            Dsp d = new Dsp(474);
            float[] buf = Dsp.Buf(0.7f);
            Dsp.Thump(buf, 0f, 150f, 60f, 0.02f, 0.10f, 1.6f);     // warm felt body
            d.Transient(buf, 0f, 700f, 0.8f, 0.030f, 1.3f);        // gentle tick
            d.Transient(buf, 0.001f, 2200f, 1.4f, 0.008f, 0.7f);   // soft air ring-off
            Dsp.Saturate(buf, 1.7f);
            Dsp.Reverb(buf, 0.3f, 0.18f, 0.4f);
            return buf;
        }

        // --- WEATHERED HAMMER ---

        internal static float[] HammerWind()
        {
            // charge wind-up: 750 ms rising rush with a throbbing beat
            Dsp d = new Dsp(475);
            float[] buf = Dsp.Buf(0.9f);
            var rush = Dsp.Biquad.BandPass(400, 1.5);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                if (t > 0.75f)
                {
                    break;
                }
                float u = t / 0.75f;
                rush.SetBandPass(250f + 900f * u, 1.5);
                // Because the rate multiplies t, the instantaneous throb rate is 18 + 53.3·t Hz:
                // 18 Hz at the start and 58 Hz at 0.75 s. |sin| doubles the pulse count and keeps
                // the gain between 0.6 and 1.0.
                float beat = 0.6f + 0.4f * Mathf.Abs(Mathf.Sin(2f * Mathf.PI * (18f + 20f * u) * t)); // throb
                buf[i] += rush.Run(d.Noise()) * (0.3f + 0.9f * u) * beat;        // amplitude from 0.3 to 1.2
            }
            Dsp.Metal(buf, 0f, 420f, 0.3f, 0.15f);
            Dsp.Fade(buf, 0.01f, 0.05f);
            return buf;
        }

        internal static float[] KatanaDraw()
        {
            // 220 ms whisper sweep 2500→7000 Hz into a bright steel clang
            Dsp d = new Dsp(491);
            float[] buf = Dsp.Buf(0.7f);
            var sweep = Dsp.Biquad.BandPass(3000, 2.5);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                if (t > 0.22f)
                {
                    break;
                }
                float u = t / 0.22f;
                // Center runs 2500→7000 Hz across 0.22 s. The clang at 0.18 s overlaps the last 40
                // ms of the half-sine.
                sweep.SetBandPass(2500f + 4500f * u, 2.5);
                buf[i] += sweep.Run(d.Noise()) * 0.9f * Mathf.Sin(Mathf.PI * u);
            }
            Dsp.Metal(buf, 0.18f, 3100f, 0.25f, 0.22f);                         // softened bright clang
            Dsp.Reverb(buf, 0.25f, 0.15f, 0.4f);
            return buf;
        }

        internal static float[] KatanaSlash()
        {
            // 160 ms hollow swoosh, center swept up and back
            Dsp d = new Dsp(492);
            float[] buf = Dsp.Buf(0.45f);
            var swoosh = Dsp.Biquad.BandPass(1500, 1.2);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                if (t > 0.16f)
                {
                    break;
                }
                float u = t / 0.16f;
                // Center runs 900→5100→900 Hz. sin(π·u) is back at zero at 0.16 s, where the gain
                // also ends.
                swoosh.SetBandPass(900f + 4200f * Mathf.Sin(Mathf.PI * u), 1.2);  // swept carrier, returning to the start color
                buf[i] += swoosh.Run(d.Noise()) * 1.2f * Mathf.Sin(Mathf.PI * u);
            }
            Dsp.Reverb(buf, 0.15f, 0.1f, 0.4f);
            return buf;
        }

        internal static float[] KatanaParry()
        {
            // Parry: sharp crack and two overlapping steel rings
            Dsp d = new Dsp(493);
            float[] buf = Dsp.Buf(1.0f);
            d.Transient(buf, 0f, 3200f, 1.2f, 0.006f, 1.4f);                    // closing crack
            Dsp.Metal(buf, 0f, 2350f, 0.45f, 0.5f);                              // main ring
            Dsp.Metal(buf, 0.001f, 3720f, 0.3f, 0.3f);                           // upper partial, 1 ms later
            Dsp.Reverb(buf, 0.4f, 0.22f, 0.4f);
            return buf;
        }

        internal static float[] KatanaSheathe()
        {
            // 240 ms falling hush, then a catch click and a thin ring
            Dsp d = new Dsp(494);
            float[] buf = Dsp.Buf(0.45f);
            var settle = Dsp.Biquad.BandPass(2200, 1.5);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                if (t > 0.24f)
                {
                    break;
                }
                float u = t / 0.24f;
                settle.SetBandPass(3600f - 1800f * u, 1.5);                      // swept downward
                buf[i] += settle.Run(d.Noise()) * 0.8f * Mathf.Sin(Mathf.PI * Mathf.Min(1f, u * 1.15f));
            }
            d.Transient(buf, 0.24f, 1400f, 1.0f, 0.006f, 0.8f);                 // catch click
            Dsp.Metal(buf, 0.241f, 1700f, 0.08f, 0.2f);                         // thin ring a hair later
            Dsp.Reverb(buf, 0.2f, 0.12f, 0.4f);
            return buf;
        }

        internal static float[] HammerSwing()
        {
            // 300 ms hollow swing whoosh
            Dsp d = new Dsp(476);
            float[] buf = Dsp.Buf(0.6f);
            var air = Dsp.Biquad.BandPass(600, 0.9);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                if (t > 0.30f)
                {
                    break;
                }
                float u = t / 0.30f;
                // Center runs 300→1700→300 Hz, returning to its start value as the gain closes at
                // 0.30 s.
                air.SetBandPass(300f + 1400f * Mathf.Sin(Mathf.PI * u), 0.9);     // center swept up and back
                buf[i] += air.Run(d.Noise()) * 1.3f * Mathf.Sin(Mathf.PI * u);
            }
            Dsp.Reverb(buf, 0.2f, 0.12f, 0.4f);                                  // dry handle swing, no long tail
            return buf;
        }

        internal static float[] HammerHit()
        {
            // heavy 110 Hz body, wood crack and a two-tone chime
            Dsp d = new Dsp(477);
            float[] buf = Dsp.Buf(1.0f);
            Dsp.Thump(buf, 0f, 110f, 45f, 0.03f, 0.18f, 1.8f);            // heavier log body
            d.Transient(buf, 0f, 900f, 0.8f, 0.030f, 1.4f);              // wood crack
            Dsp.Metal(buf, 0f, 330f, 0.3f, 0.45f);                       // bell chime
            Dsp.Metal(buf, 0.002f, 870f, 0.15f, 0.25f);                  // upper chime
            Dsp.Saturate(buf, 1.9f);                                      // a touch more steel growl
            Dsp.Reverb(buf, 0.45f, 0.25f, 0.4f);
            return buf;
        }

        internal static float[] HammerQuake()
        {
            // one log tick + 10 scattered spark transients over a heavy body
            Dsp d = new Dsp(478);
            float[] buf = Dsp.Buf(1.2f);
            Dsp.Thump(buf, 0f, 80f, 28f, 0.05f, 0.30f, 1.9f);             // heavy body
            d.Transient(buf, 0f, 500f, 0.7f, 0.050f, 1.2f);              // one distinct log tick
            for (int i = 0; i < 10; i++)                                  // scattered spin sparks
            {
                d.Transient(buf, 0.03f + d.Rand() * 0.35f, 900f + d.Rand() * 2000f, 2.0f, 0.010f, 0.35f);
            }
            Dsp.Saturate(buf, 1.8f);
            Dsp.Reverb(buf, 0.55f, 0.30f, 0.4f);
            return buf;
        }

        internal static float[] PaintSplat()
        {
            // 190 Hz body + falling plop noise, then 5 drops 40-200 ms in 900-2300 Hz
            Dsp d = new Dsp(501);
            float[] buf = Dsp.Buf(0.45f);
            Dsp.Thump(buf, 0f, 190f, 70f, 0.015f, 0.07f, 1.1f);          // soft body
            var plop = Dsp.Biquad.BandPass(900, 0.8);
            var rain = Dsp.Biquad.LowPass(1400, 0.707);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                // The band starts at 1750 Hz and falls toward 350 Hz with a 40 ms time constant.
                plop.SetBandPass(1400.0 * Math.Exp(-t / 0.04) + 350.0, 0.8); // plop falling
                // One noise sample feeds both filters, so the plop band and the lowpassed rain
                // share a single source instead of two independent ones.
                float n = d.Noise();
                buf[i] += (plop.Run(n) * 1.0f + rain.Run(n) * 0.5f) * Dsp.Env(t, 0.003f, 0.09f);
            }
            for (int i = 0; i < 5; i++) // 5-drop cluster in the [0.04,0.20) window
            {
                d.Transient(buf, 0.04f + d.Rand() * 0.16f, 900f + d.Rand() * 1400f, 3.0f, 0.008f, 0.22f);
            }
            Dsp.Saturate(buf, 1.3f);
            Dsp.Reverb(buf, 0.18f, 0.1f, 0.4f);
            return buf;
        }

        internal static float[] PaintPop()
        {
            // short rounded drop body + liquid tick, 0.16 s
            Dsp d = new Dsp(516);
            float[] buf = Dsp.Buf(0.16f);
            Dsp.Thump(buf, 0f, 320f, 140f, 0.008f, 0.03f, 0.9f);           // rounded body
            var popf = Dsp.Biquad.BandPass(1100, 1.0);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                buf[i] += popf.Run(d.Noise()) * 0.8f * Dsp.Env(t, 0.002f, 0.035f); // soft liquid tick
            }
            Dsp.Fade(buf, 0.002f, 0.04f);
            return buf;
        }

        internal static float[] PaintWash()
        {
            // rising pulsing wash with scattered droplet ticks
            Dsp d = new Dsp(502);
            float[] buf = Dsp.Buf(0.8f);
            var wash = Dsp.Biquad.BandPass(3000, 0.7);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                // Center rises 2000→4500 Hz over 0.3 s and then holds.
                wash.SetBandPass(2000.0 + 2500.0 * Math.Min(1.0, t / 0.3), 0.7);
                // |sin(74π·t)| pulses 74 times per second, keeping gain between 0.6 and 1.0.
                float swell = 0.6f + 0.4f * Mathf.Abs(Mathf.Sin(74f * Mathf.PI * t));
                buf[i] += wash.Run(d.Noise()) * 0.9f * swell * Dsp.Env(t, 0.03f, 0.25f);
            }
            for (int i = 0; i < 8; i++) // 8 ticks in the [0.0,0.4) window
            {
                // With Rand in [0,1), ticks start anywhere in 0–0.4 s at 3–6 kHz.
                d.Transient(buf, d.Rand() * 0.4f, 3000.0f + d.Rand() * 3000.0f, 3.0f, 0.004f, 0.4f);
            }
            Dsp.Reverb(buf, 0.3f, 0.18f, 0.4f);
            return buf;
        }

        internal static float[] PowderPop()
        {
            // 140 Hz body + flash + crackle with sparse residual clicks
            Dsp d = new Dsp(503);
            float[] buf = Dsp.Buf(0.9f);
            Dsp.Thump(buf, 0f, 140f, 55f, 0.02f, 0.10f, 1.4f);            // body
            d.Transient(buf, 0f, 1200f, 0.7f, 0.020f, 1.3f);            // flash
            var crackle = Dsp.Biquad.BandPass(2500, 0.8);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                // Rand is drawn on every sample, even when the residual stays 0. With Rand in
                // [0,1), about 1% of samples (roughly 400 over 0.9 s) get a 0.5 step.
                float residual = (d.Rand() < 0.010f) ? 1f : 0f;          // brief quantized residual
                buf[i] += crackle.Run(d.Noise()) * 0.6f * Dsp.Env(t, 0.010f, 0.20f) + residual * 0.5f * Dsp.Env(t, 0.010f, 0.30f);
            }
            Dsp.Saturate(buf, 1.8f);
            Dsp.Reverb(buf, 0.4f, 0.22f, 0.4f);
            return buf;
        }

        internal static float[] LastWordShot()
        {
            // single flash + body + warm ring + falling whisper tone
            Dsp d = new Dsp(504);
            float[] buf = Dsp.Buf(1.1f);
            d.Transient(buf, 0f, 2400f, 0.8f, 0.012f, 1.6f);             // flash
            Dsp.Thump(buf, 0f, 180f, 50f, 0.03f, 0.18f, 1.6f);          // vacuum body
            Dsp.Metal(buf, 0.002f, 260f, 0.4f, 0.35f);                   // warm relief
            for (int i = 0; i < buf.Length; i++)                          // whisper body
            {
                float t = Dsp.T(i);
                // The instantaneous frequency of (220 − 80t)·t is 220 − 160t: 220 Hz at the start
                // and about 44 Hz at 1.1 s.
                buf[i] += Dsp.Sin((220f - 80f * t) * t) * 0.2f * Dsp.Env(t, 0.010f, 0.35f);
            }
            Dsp.Saturate(buf, 2.0f);
            Dsp.Reverb(buf, 0.6f, 0.3f, 0.4f);
            return buf;
        }

        internal static float[] LastWordTick()
        {
            // short tick with a faint ring
            Dsp d = new Dsp(505);
            float[] buf = Dsp.Buf(0.3f);
            d.Transient(buf, 0f, 1800f, 3.0f, 0.004f, 0.8f);
            Dsp.Metal(buf, 0f, 820f, 0.05f, 0.25f);
            return buf;
        }

        internal static float[] TunnelWhoosh()
        {
            // 300 ms drain whoosh, bandpassed 800→4800 Hz over the rush window
            Dsp d = new Dsp(506);
            float[] buf = Dsp.Buf(0.5f);
            var drain = Dsp.Biquad.BandPass(1500, 1.2);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                if (t > 0.30f)
                {
                    break;
                }
                float u = t / 0.30f;
                drain.SetBandPass(800f + 4000f * u, 1.2);
                buf[i] += drain.Run(d.Noise()) * Mathf.Sin(Mathf.PI * u);     // half-sine draw in/out of the mouth
            }
            return buf;
        }

        internal static float[] ChainLoop()
        {
            // chain rattling loop: 16 staggered clacks + a lowpassed noise floor
            Dsp d = new Dsp(507);
            float[] buf = Dsp.Buf(0.8f);
            for (int i = 0; i < 16; i++)
            {
                // One clack every 50 ms plus up to 10 ms of jitter spreads the 16 clacks across
                // the 0.8 s buffer; the sixteenth lands at 0.75–0.76 s.
                float at = i * 0.05f + d.Rand() * 0.01f;
                Dsp.Metal(buf, at, 1800f + d.Rand() * 900f, 0.03f, 0.3f);
                d.Transient(buf, at, 3500f, 3.0f, 0.002f, 0.4f);
            }
            // subtle lowpassed noise floor linking clacks
            var lp = Dsp.Biquad.LowPass(500, 0.707);
            for (int i = 0; i < buf.Length; i++)
            {
                buf[i] += lp.Run(d.Noise()) * 0.2f;
            }
            return Dsp.Loop(buf, 0.05f);
        }

        internal static float[] BallSwish()
        {
            // casting swish: 0.42 s bandpass swept 500→2400 Hz and back, half-sine squared envelope
            Dsp d = new Dsp(515);
            float[] buf = Dsp.Buf(0.42f);
            var swish = Dsp.Biquad.BandPass(600, 1.2);
            for (int i = 0; i < buf.Length; i++)
            {
                // Clamp01 keeps u at most 1, so the half-sine laws below never run past their zero
                // end.
                float u = Mathf.Clamp01(Dsp.T(i) / 0.42f);
                // raised-sine frequency law
                float freq = 500f + 1900f * Mathf.Sin(u * Mathf.PI);
                swish.SetBandPass(freq, 1.2);
                // raised-sine amplitude law zero at both ends
                float amp = Mathf.Sin(u * Mathf.PI);
                // Squared half-sine gives zero level and zero slope at both ends. Assigns, so it
                // has to be the first writer into buf.
                buf[i] = swish.Run(d.Noise()) * amp * amp * 1.6f;
            }
            Dsp.Fade(buf, 0.01f, 0.08f);
            return JaldaVia.Extras.Quiet.Soften(buf);
        }

        internal static float[] BallHit()
        {
            // reverberant hit: thump + two metal ping partials + diffuse tail
            Dsp d = new Dsp(508);
            float[] buf = Dsp.Buf(1.0f);
            Dsp.Thump(buf, 0f, 100f, 40f, 0.03f, 0.2f, 1.8f);            // body impact
            Dsp.Metal(buf, 0f, 210f, 0.45f, 0.5f);       // 210 Hz ping
            Dsp.Metal(buf, 0.001f, 560f, 0.25f, 0.3f);   // overtone ping
            d.Transient(buf, 0f, 800f, 0.8f, 0.020f, 1.2f);
            Dsp.Saturate(buf, 1.8f);
            Dsp.Reverb(buf, 0.5f, 0.25f, 0.4f);
            return JaldaVia.Extras.Quiet.Soften(buf);
        }

        internal static float[] HandshakeSound()
        {
            // arrival chime: crack and body, then 1320 Hz and 1760 Hz chimes at 80 and 160 ms
            Dsp d = new Dsp(509);
            float[] buf = Dsp.Buf(0.9f);
            d.Transient(buf, 0f, 1400f, 0.9f, 0.012f, 1.4f);             // crack
            Dsp.Thump(buf, 0f, 260f, 150f, 0.010f, 0.040f, 0.8f);        // body
            Dsp.Metal(buf, 0.08f, 1320f, 0.25f, 0.3f);   // 1320 Hz chime
            Dsp.Metal(buf, 0.16f, 1760f, 0.3f, 0.3f);    // overtone chime
            Dsp.Reverb(buf, 0.5f, 0.28f, 0.4f);
            return buf;
        }

        internal static float[] GlideLoop()
        {
            // low, soft bandpassed noise loop with a slow wobble
            Dsp d = new Dsp(510);
            float[] buf = Dsp.Buf(1.2f);
            var bp = Dsp.Biquad.BandPass(500, 0.6);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                float shift = 0.75f + 0.25f * Dsp.Sin(t * 6f);            // slow wobble
                // shift ranges 0.5–1.0 at 6 Hz. The band center (525–650 Hz) and the gain move
                // together with it.
                bp.SetBandPass(400f + 250f * shift, 0.6);
                buf[i] = bp.Run(d.Noise()) * shift;
            }
            return Dsp.Loop(buf, 0.25f);
        }

        internal static float[] SkateLoop()
        {
            // faint low wood-skimming loop
            Dsp d = new Dsp(511);
            float[] buf = Dsp.Buf(1.4f);
            var wood = Dsp.Biquad.BandPass(320, 0.7);
            var drag = Dsp.Biquad.LowPass(900, 0.707);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                // h ranges 0.6–1.0 at 2.2 Hz, moving the wood band center between 332 and 380 Hz
                // along with the gain.
                float h = 0.8f + 0.2f * Dsp.Sin(t * 2.2f);               // soft speed wobble
                wood.SetBandPass(260f + 120f * h, 0.7);
                // One noise sample drives both filters, so the wood band and the drag share a
                // single source.
                float n = d.Noise();
                buf[i] = (wood.Run(n) * 0.9f + drag.Run(n) * 0.25f) * h;
            }
            return Dsp.Loop(buf, 0.3f);
        }

        internal static float[] CeilingStick()
        {
            // ceiling-stick: thud + tick
            Dsp d = new Dsp(512);
            float[] buf = Dsp.Buf(0.5f);
            Dsp.Thump(buf, 0f, 200f, 100f, 0.01f, 0.05f, 1.2f);
            d.Transient(buf, 0f, 900f, 1.0f, 0.012f, 1.0f);
            Dsp.Reverb(buf, 0.25f, 0.15f, 0.4f);
            return buf;
        }

        internal static float[] PassengerLaunch()
        {
            // occupant launch: thud, tick and a 300 ms rising whoosh 600→3600 Hz
            Dsp d = new Dsp(513);
            float[] buf = Dsp.Buf(0.8f);
            Dsp.Thump(buf, 0f, 110f, 190f, 0.05f, 0.08f, 1.3f);          // launch thud
            d.Transient(buf, 0f, 900f, 1.0f, 0.020f, 1.0f);              // tick
            var thr = Dsp.Biquad.BandPass(800, 0.8);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                // Center rises 600→3600 Hz over 0.3 s and then holds.
                thr.SetBandPass(600.0 + 3000.0 * Math.Min(1.0, t / 0.3), 0.8);
                buf[i] += thr.Run(d.Noise()) * 0.8f * Dsp.Env(t, 0.030f, 0.20f);
            }
            Dsp.Reverb(buf, 0.3f, 0.18f, 0.4f);
            return buf;
        }

        internal static float[] StiltsCreak()
        {
            // rail bind: 350 ms 500→1100 Hz bandpass with a speeding beat, then a relief click
            Dsp d = new Dsp(514);
            float[] buf = Dsp.Buf(0.6f);
            var rail = Dsp.Biquad.BandPass(700, 3.0);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                if (t > 0.35f)
                {
                    break;
                }
                // The phase is 2π(40t + 60t²), so the beat rate runs 40 + 120t Hz: 40 Hz at the
                // start and 82 Hz at 0.35 s. |sin| gives twice as many pulses.
                float h = Mathf.Abs(Mathf.Sin(2f * Mathf.PI * (40f + 60f * t) * t));
                // Center rises 500→1100 Hz over the 0.35 s window, under a half-sine gain that
                // closes just after the 0.33 s relief click starts.
                rail.SetBandPass(500f + 600f * t / 0.35f, 3.0);                  // swept carrier
                buf[i] += rail.Run(d.Noise()) * 1.4f * h * Mathf.Sin(Mathf.PI * t / 0.35f);
            }
            d.Transient(buf, 0.33f, 800f, 1.0f, 0.010f, 0.6f);                   // relief click
            Dsp.Reverb(buf, 0.2f, 0.12f, 0.4f);
            return buf;
        }

        internal static float[] CatapultCreak()
        {
            // tensioning: 1.2 s swelling creak, bandpass swept 250→750 Hz
            Dsp d = new Dsp(515);
            float[] buf = Dsp.Buf(1.3f);
            var tension = Dsp.Biquad.BandPass(300, 3.0);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                if (t > 1.2f)
                {
                    break;
                }
                float u = t / 1.2f;
                // The phase works out to 2π(18t + 33.3t²), so the creak rate rises 18→98 Hz across
                // the 1.2 s window, with |sin| doubling the pulses.
                float h = Mathf.Abs(Mathf.Sin(2f * Mathf.PI * (18f + 40f * u) * t));
                // Center rises 250→750 Hz while the gain ramps from 0.4 to 1.5. The loop stops at
                // full level, and the fade below handles the end.
                tension.SetBandPass(250f + 500f * u, 3.0);                      // swept carrier
                buf[i] += tension.Run(d.Noise()) * (0.4f + 1.1f * u) * h;       // linear ramp
            }
            Dsp.Fade(buf, 0.02f, 0.10f);                                        // gentle end, no click
            return buf;
        }

        internal static float[] CatapultTwang()
        {
            // spring twang: tone falling from 125 Hz to 95 Hz with a slight vibrato, plus a thump and a click
            Dsp d = new Dsp(516);
            float[] buf = Dsp.Buf(1.0f);
            double x = 0;
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                // Pitch starts at 125 Hz (95 + 30) and settles toward 95 Hz with a 50 ms time
                // constant. The ±4 Hz vibrato runs at 7 Hz (14π·t). Dividing by Dsp.Rate keeps
                // it in step with the buffer rate.
                x += (95.0 + 30.0 * Math.Exp(-t / 0.05) + 4.0 * Math.Sin(14 * Mathf.PI * t)) / Dsp.Rate;
                buf[i] += (float)(Math.Sin(2.0 * Math.PI * x) * 0.6 * Math.Exp(-t / 0.30));
            }
            Dsp.Thump(buf, 0f, 150f, 60f, 0.020f, 0.080f, 1.2f);
            d.Transient(buf, 0f, 1500f, 1.0f, 0.010f, 1.0f);
            Dsp.Saturate(buf, 1.6f);
            Dsp.Reverb(buf, 0.35f, 0.2f, 0.4f);
            return buf;
        }

        // --- Plunge Dash ---

        internal static float[] PlungeStart()
        {
            // Start: falling metallic glide (4.4 kHz to 2.6 kHz) + falling air noise + one click.
            const int sr = Dsp.Rate;
            var d = new Dsp(1201);
            float[] buf = Dsp.Buf(0.8f);
            double p = 0;
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                if (t > 0.45f)
                {
                    break;
                }
                // Falls from 4400 Hz toward 2600 Hz with an 80 ms time constant, reaching about
                // 2750 Hz by 0.2 s. The 2.71× partial runs from about 11.9 kHz down to 7.0 kHz.
                float f = 2600f + 1800f * Mathf.Exp(-t / 0.08f);  // main body 4.4k to 2.6k
                p += f / sr;
                // A 4 ms linear attack times a 120 ms decay. By the 0.45 s cutoff the level is
                // about e^(−3.75) ≈ 0.02, so the break cuts in near silence.
                float env = Mathf.Min(1f, t / 0.004f) * Mathf.Exp(-t / 0.12f);
                buf[i] += (Dsp.Sin((float)p) * 0.5f + Dsp.Sin((float)p * 2.71f) * 0.25f) * env;
            }
            var hot = Dsp.Biquad.BandPass(800, 0.7);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                // The band starts at 2600 Hz and falls toward 200 Hz with a 250 ms time constant.
                hot.SetBandPass(2400.0 * Math.Exp(-t / 0.25) + 200.0, 0.8);
                buf[i] += hot.Run(d.Noise()) * 0.9f * Dsp.Env(t, 0.03f, 0.25f); // air roar
            }
            d.Transient(buf, 0f, 3000f, 2f, 0.010f, 0.6f);
            Dsp.Reverb(buf, 0.35f, 0.2f, 0.4f);
            return buf;
        }

        internal static float[] PlungeLoop()
        {
            // Airborne: wavering bandpassed wind over a low rumble.
            var d = new Dsp(1202);
            float[] buf = Dsp.Buf(1.6f);
            var blow = Dsp.Biquad.BandPass(700, 0.6);
            var wind = Dsp.Biquad.LowPass(300, 0.7);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                // The argument completes one cycle every 0.8 s. The band therefore sweeps 450–950
                // Hz twice and is back at its starting phase when the 1.6 s buffer ends.
                blow.SetBandPass(700.0 + 250.0 * Math.Sin(2.0 * Math.PI * t / 1.6 * 2.0), 0.6); // two sweeps per buffer
                float n = d.Noise();
                // One noise sample feeds both filters. The loop assigns, so it has to be the first
                // writer into buf.
                buf[i] = blow.Run(n) * 0.7f + wind.Run(n) * 0.5f;
            }
            return Dsp.Loop(buf, 0.3f);
        }

        internal static float[] PlungeHit()
        {
            // Landing spark: body thump, mid crack, bright tick and a short metal ring.
            var d = new Dsp(1203);
            float[] buf = Dsp.Buf(0.6f);
            Dsp.Thump(buf, 0f, 160f, 60f, 0.03f, 0.12f, 1.2f);
            d.Transient(buf, 0f, 1400f, 1.2f, 0.02f, 1.2f);
            d.Transient(buf, 0.005f, 4200f, 3.0f, 0.008f, 0.6f);
            Dsp.Metal(buf, 0f, 1300f, 0.08f, 0.25f);
            Dsp.Saturate(buf, 1.7f);
            Dsp.Reverb(buf, 0.3f, 0.15f, 0.4f);
            return buf;
        }

        internal static float[] PlungeLand()
        {
            // Landing: deep sub thud, falling rumble noise and 8 scattered rock-fragment ticks.
            var d = new Dsp(1204);
            float[] buf = Dsp.Buf(1.1f);
            Dsp.Thump(buf, 0f, 120f, 35f, 0.08f, 0.35f, 1.8f);
            d.Transient(buf, 0f, 600f, 0.6f, 0.04f, 1.0f);
            var bang = Dsp.Biquad.BandPass(500, 0.6);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                // The band starts at 1320 Hz and falls toward 120 Hz with a 300 ms time constant.
                bang.SetBandPass(1200.0 * Math.Exp(-t / 0.3) + 120.0, 0.6);
                buf[i] += bang.Run(d.Noise()) * 0.8f * Dsp.Env(t, 0.005f, 0.30f);
            }
            for (int i = 0; i < 8; i++)
            {
                float at = 0.05f + d.Rand() * 0.4f; // 0.05-0.45 s
                d.Transient(buf, at, 2000.0f + d.Rand() * 3000.0f, 2.5f, 0.008f, 0.3f);
            }
            Dsp.Saturate(buf, 1.6f);
            Dsp.Reverb(buf, 0.5f, 0.25f, 0.4f);
            return buf;
        }

        internal static float[] PlungeClang()
        {
            // Clang: bright metal ring with a sharp tick.
            var d = new Dsp(1205);
            float[] buf = Dsp.Buf(0.5f);
            Dsp.Metal(buf, 0f, 2100f, 0.12f, 0.6f);
            d.Transient(buf, 0f, 5000f, 3.0f, 0.004f, 0.8f);
            Dsp.Reverb(buf, 0.3f, 0.15f, 0.4f);
            return buf;
        }

        internal static float[] PowderHiss()
        {
            // Powder hiss: high hiss with sparse loud crackles.
            var d = new Dsp(1206);
            float[] buf = Dsp.Buf(0.7f);
            var hiss = Dsp.Biquad.HighPass(2500, 0.707);
            for (int i = 0; i < buf.Length; i++)
            {
                float t = Dsp.T(i);
                // The conditional operator evaluates only the branch it picks, so d.Noise() is
                // drawn here only on crackle samples. With Rand in [0,1), that is about 0.5% of
                // samples, roughly 150 over 0.7 s.
                float crackle = (d.Rand() > 0.995f) ? d.Noise() * 3f : 0f;
                // Assigns, so this loop has to stay the first writer into buf.
                buf[i] = (hiss.Run(d.Noise()) * 0.6f + crackle) * Dsp.Env(t, 0.02f, 0.25f);
            }
            Dsp.Reverb(buf, 0.25f, 0.15f, 0.4f);
            return buf;
        }
    }
}
