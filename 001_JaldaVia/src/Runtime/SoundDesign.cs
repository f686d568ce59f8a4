/*
 * Synthesizes each sound cue into a new float sample buffer, with no state shared between methods.
 * Each method creates its own Dsp with its own integer and allocates the buffer with Dsp.Buf,
 * sized in seconds. It lays down fixed-time events such as Transient, Thump and Metal, then may
 * run a per-sample loop where filters and phase accumulators carry state from one sample to the
 * next. Whole-buffer passes such as Saturate, Reverb and Fade come after the loops that write
 * samples. Cues meant to be held open are returned through Dsp.Loop.
 */
using JaldaVia.Extras;

namespace JaldaVia.Runtime
{
    // Original cue designs, built from layered transients and filtered noise.
    internal static class SoundDesign
    {
        // The laser's hum while held open: a high, dry electrical whine.
        internal static float[] LaserHum()
        {
            var d = new Dsp(11);
            float[] b = Dsp.Buf(1.15f);
            var body = Dsp.Biquad.LowPass(2600, 0.9);
            var band = Dsp.Biquad.BandPass(3400, 1.4);
            var lp = Dsp.Biquad.LowPass(700, 0.707);
            // Each phase counts cycles: it grows by frequency over Dsp.Rate per sample. The third
            // partial is slightly detuned from 165 Hz and the second from 110 Hz, so they beat at
            // about 0.7 and 0.6 Hz.
            double ph1 = 0, ph2 = 0, ph3 = 0;
            for (int i = 0; i < b.Length; i++)
            {
                float t = Dsp.T(i);
                ph1 += 55.0 / Dsp.Rate; ph2 += 110.6 / Dsp.Rate; ph3 += 164.3 / Dsp.Rate;
                // 2*(ph - floor(ph + 0.5)) is a sawtooth in [-1, 1). For example, ph = 0.25 gives
                // 0.5, and ph = 0.75 gives 2*(0.75 - 1) = -0.5.
                float tone = 0.5f * (float)(2 * (ph1 - System.Math.Floor(ph1 + 0.5)))
                             + 0.35f * (float)(2 * (ph2 - System.Math.Floor(ph2 + 0.5)))
                             + 0.2f * (float)System.Math.Sin(2 * System.Math.PI * ph3);
                // About 8% of samples let the band-passed noise through at full level; the rest
                // pass it at 0.15.
                float crackle = d.Rand() < 0.08f ? 1f : 0.15f;
                float mix = body.Run(tone) + band.Run(d.Noise()) * 0.35f * crackle
                            + lp.Run(d.Noise()) * 0.25f;
                // Amplitude swings between 0.72 and 1.0 fourteen times a second.
                float wobble = 0.86f + 0.14f * (float)System.Math.Sin(2 * System.Math.PI * 14 * t);
                b[i] = Dsp.Sat(mix * wobble, 1.8f);
            }
            return Dsp.Loop(b, 0.15f);
        }

        // The moment the beam opens: a snap with a falling discharge buzz behind it.
        internal static float[] LaserStart()
        {
            var d = new Dsp(12);
            float[] b = Dsp.Buf(0.95f);
            d.Transient(b, 0.00f, 2500, 0.8f, 0.020f, 1.2f);
            Dsp.Thump(b, 0.00f, 900, 70, 0.06f, 0.18f, 0.9f);
            var f = Dsp.Biquad.BandPass(1200, 1.2);
            for (int i = 0; i < b.Length; i++)
            {
                float t = Dsp.T(i);
                // The band centre is recomputed every sample, so the value given at creation is
                // replaced at once. It starts at 3300 Hz, is about 1404 Hz at t = 0.12 s, and
                // falls toward 300 Hz.
                f.SetBandPass(3000 * System.Math.Exp(-t / 0.12) + 300, 1.3);
                b[i] += f.Run(d.Noise()) * 0.8f * (float)System.Math.Exp(-t / 0.15);
            }
            Dsp.Saturate(b, 2f); Dsp.Reverb(b, 0.40f, 0.25f, 0.40f);
            Dsp.Fade(b, 0, 0.05f);
            return b;
        }

        // The moment it closes: the discharge falls away like a plucked wire.
        internal static float[] LaserStop()
        {
            var d = new Dsp(13);
            float[] b = Dsp.Buf(0.9f);
            var lp = Dsp.Biquad.LowPass(3000, 1.2);
            double ph = 0;
            for (int i = 0; i < b.Length; i++)
            {
                float t = Dsp.T(i);
                // Pitch glides from 300 Hz at t = 0 toward 40 Hz. Accumulating phase, not
                // multiplying frequency by t, keeps the wave continuous while the pitch moves.
                float f = 40 + 260 * (float)System.Math.Exp(-t / 0.12);
                ph += f / Dsp.Rate;
                // The cutoff closes from 3200 Hz toward 200 Hz slightly faster than the pitch
                // falls, so the wire darkens as it drops.
                lp.SetLowPass(200 + 3000 * System.Math.Exp(-t / 0.10), 1.2);
                float sq = (float)(2 * (ph - System.Math.Floor(ph + 0.5)));
                b[i] = lp.Run(sq * 0.8f + d.Noise() * 0.3f) * (float)System.Math.Exp(-t / 0.20);
            }
            Dsp.Saturate(b, 1.6f); Dsp.Reverb(b, 0.40f, 0.2f, 0.40f);
            Dsp.Fade(b, 0.002f, 0.05f);
            return b;
        }

        // Magazine back in: a bolt seating, chambers closing.
        internal static float[] Reloaded()
        {
            var d = new Dsp(14);
            float[] b = Dsp.Buf(0.75f);
            d.Transient(b, 0.00f, 3200, 1.5f, 0.008f, 1.0f);
            Dsp.Metal(b, 0.00f, 820, 0.05f, 0.25f);
            // The second, lower click lands 90 ms after the first, which gives the two-stage seat.
            d.Transient(b, 0.09f, 1400, 1.2f, 0.018f, 1.3f);
            Dsp.Thump(b, 0.09f, 260, 120, 0.02f, 0.05f, 0.7f);
            Dsp.Reverb(b, 0.30f, 0.2f, 0.40f);
            return b;
        }

        // Close-range melee loop: a serrated cutting wheel, evenly paced instead of the
        // machine gun's rapid scratch. Shared with the extras gun.
        internal static float[] SawLoop() => Quiet.SawLoop();

        internal static float[] MetalShatter()
        {
            var d = new Dsp(22);
            float[] b = Dsp.Buf(1.25f);
            d.Transient(b, 0.00f, 3000, 0.7f, 0.040f, 1.4f);
            Dsp.Metal(b, 0.00f, 710, 0.35f, 0.6f);
            Dsp.Metal(b, 0.01f, 1130, 0.25f, 0.4f);
            // Seven fragments start between 0.05 and 0.40 s at 2000 to 6000 Hz. Their level falls
            // by index: 0.5 for i = 0, down to 0.125 for i = 6. Arguments are evaluated left to
            // right, so start time draws from d.Rand before frequency does.
            for (int i = 0; i < 7; i++)
                d.Transient(b, 0.05f + d.Rand() * 0.35f, 2000 + d.Rand() * 4000, 2f, 0.01f, 0.5f * (1f - i / 8f));
            Dsp.Thump(b, 0.00f, 180, 70, 0.03f, 0.08f, 0.6f);
            Dsp.Reverb(b, 0.50f, 0.3f, 0.40f);
            return b;
        }

        internal static float[] MineBeep()
        {
            float[] b = Dsp.Buf(0.51f);
            var lp = Dsp.Biquad.LowPass(4500, 0.707);
            for (int i = 0; i < b.Length; i++)
            {
                float t = Dsp.T(i);
                // Only the first 60 ms is written by this loop; later samples are reached only by
                // the reverb afterwards.
                if (t > 0.060f) break;
                float f = 2400 * t;
                float v = Dsp.Sin(f) + Dsp.Sin(3 * f) / 3f + Dsp.Sin(5 * f) / 5f;
                // Each min term ramps over 1/800 s, that is 1.25 ms, fading the tone in at the
                // start and out at t = 0.06 s so the cut is not a click.
                b[i] = lp.Run(v) * System.Math.Min(1f, t * 800) * System.Math.Min(1f, (0.06f - t) * 800);
            }
            Dsp.Reverb(b, 0.2f, 0.15f, 0.40f);
            return b;
        }

        internal static float[] MinePlant()
        {
            var d = new Dsp(31);
            float[] b = Dsp.Buf(0.65f);
            Dsp.Thump(b, 0.00f, 220, 90, 0.015f, 0.06f, 1.0f);
            d.Transient(b, 0.00f, 1800, 1.4f, 0.010f, 0.8f);
            Dsp.Metal(b, 0.002f, 950, 0.06f, 0.2f);
            Dsp.Reverb(b, 0.25f, 0.15f, 0.40f);
            return b;
        }

        // Heavy clamp clack for the charge touching a surface.
        internal static float[] ChargeClamp()
        {
            var d = new Dsp(32);
            float[] b = Dsp.Buf(0.60f);
            d.Transient(b, 0.00f, 2600, 1.8f, 0.006f, 1.0f);
            d.Transient(b, 0.035f, 1500, 1.5f, 0.012f, 1.0f);
            Dsp.Metal(b, 0.035f, 1240, 0.04f, 0.25f);
            Dsp.Thump(b, 0.035f, 300, 150, 0.010f, 0.03f, 0.5f);
            Dsp.Reverb(b, 0.20f, 0.12f, 0.40f);
            return b;
        }

        // The final soft double-blip that says 'armed'.
        internal static float[] ChargeArm()
        {
            float[] b = Dsp.Buf(0.60f);
            var lp = Dsp.Biquad.LowPass(3000, 0.707);
            for (int i = 0; i < b.Length; i++)
            {
                float t = Dsp.T(i);
                // t2 restarts at the second blip. Blip one covers t from 0 to 0.05 s; between 0.05
                // and 0.10 s, t2 is either above 0.05 or negative, which leaves silence. Blip two
                // covers 0.10 to 0.15 s; for example t = 0.12 gives t2 = 0.02.
                float t2 = (t < 0.07f) ? t : t - 0.10f;
                // In the gap the filter is still fed zeros, so its internal state decays instead
                // of freezing and then jumping when blip two begins.
                if (t2 < 0 || t2 > 0.05f) { b[i] = lp.Run(0f); continue; }
                float f = (t < 0.07f ? 1200f : 1600f) * t2;  // rising second blip
                float v = Dsp.Sin(f) + Dsp.Sin(3 * f) / 3f;
                b[i] = lp.Run(v) * System.Math.Min(1f, t2 * 800) * System.Math.Min(1f, (0.05f - t2) * 800);
            }
            Dsp.Reverb(b, 0.20f, 0.12f, 0.40f);
            return b;
        }

        // Toggle switch on the hub side: a clean relay tick, nothing metallic like a gun.
        internal static float[] RelayTick()
        {
            var d = new Dsp(33);
            float[] b = Dsp.Buf(0.47f);
            d.Transient(b, 0.00f, 3500, 2.5f, 0.004f, 1.0f);
            d.Transient(b, 0.012f, 2200, 2f, 0.004f, 0.5f);
            return b;
        }

        // Radio failsafe check-in: a short squelch burst then settle, deliberately low-key
        // so it reads as 'area check', not 'you just died'.
        internal static float[] RadioSquelch()
        {
            var d = new Dsp(34);
            float[] b = Dsp.Buf(0.65f);
            d.Transient(b, 0, 2500, 1.5f, 0.005f, 1.2f);
            var f = Dsp.Biquad.BandPass(1800, 0.8);
            for (int i = 0; i < b.Length; i++)
            {
                float t = Dsp.T(i);
                // The noise burst stops at 0.12 s. Its last 1/60 s, about 17 ms, is faded by the
                // min term, and the closing transient is placed at that same 0.12 s.
                if (t > 0.12f) break;
                b[i] += f.Run(d.Noise()) * 0.6f * System.Math.Min(1f, (0.12f - t) * 60f);
            }
            d.Transient(b, 0.12f, 2500, 1.5f, 0.004f, 0.8f);
            Dsp.Saturate(b, 2.5f);
            return b;
        }

        // Charge released: one heavy detonation, not the cluster's rolling ten stacked hits.
        internal static float[] Boom()
        {
            var d = new Dsp(35);
            float[] b = Dsp.Buf(1.75f);
            Dsp.Thump(b, 0.00f, 120, 35, 0.05f, 0.35f, 1.2f);
            var lp = Dsp.Biquad.LowPass(900, 0.707);
            for (int i = 0; i < b.Length; i++)
            {
                float t = Dsp.T(i);
                b[i] += lp.Run(d.Noise()) * 1.4f * Dsp.Env(t, 0.004f, 0.30f);
            }
            d.Transient(b, 0.00f, 2500, 0.7f, 0.03f, 1.0f);
            // Ten debris hits start between 0.08 and 0.58 s at 1500 to 4500 Hz, after the main
            // blast and body have been laid down.
            for (int i = 0; i < 10; i++)                     // debris scatter
                d.Transient(b, 0.08f + d.Rand() * 0.5f, 1500 + d.Rand() * 3000, 2f, 0.006f, 0.3f);
            Dsp.Saturate(b, 1.8f);
            Dsp.Reverb(b, 0.70f, 0.35f, 0.40f);
            return b;
        }

        // Player hit: a solid thump with a metallic edge.
        internal static float[] Hit()
        {
            var d = new Dsp(36);
            float[] b = Dsp.Buf(0.6f);
            d.Transient(b, 0.00f, 1600, 0.9f, 0.015f, 1.2f);
            Dsp.Thump(b, 0.00f, 180, 70, 0.02f, 0.07f, 1.0f);
            Dsp.Saturate(b, 1.8f);
            Dsp.Reverb(b, 0.25f, 0.15f, 0.40f);
            return b;
        }

        // Gun fired: a short low thump with a paid-out line rasp. Kept quiet so a held
        // harpoon does not turn into a machine gun.
        internal static float[] HarpoonLaunch()
        {
            var d = new Dsp(41);
            float[] b = Dsp.Buf(0.85f);
            Dsp.Thump(b, 0.00f, 160, 60, 0.03f, 0.09f, 1f);
            d.Transient(b, 0.00f, 800, 0.8f, 0.030f, 1.0f);  // air snap
            var bp = Dsp.Biquad.BandPass(3000, 0.7);
            for (int i = 0; i < b.Length; i++)
            {
                float t = Dsp.T(i);
                // The band centre slides linearly from 4500 Hz to 1500 Hz over 0.35 s and then
                // holds there; t = 0.175 s gives 3000 Hz.
                bp.SetBandPass(4500 - 3000 * System.Math.Min(1.0, t / 0.35), 0.9);
                b[i] += bp.Run(d.Noise()) * 0.6f * Dsp.Env(t, 0.03f, 0.120f);
            }
            Dsp.Saturate(b, 1.5f); Dsp.Reverb(b, 0.30f, 0.18f, 0.40f);
            return b;
        }

        // Stuck in a target: a dull fibrous embed, not a crack.
        internal static float[] HarpoonThunk()
        {
            var d = new Dsp(42);
            float[] b = Dsp.Buf(0.7f);
            d.Transient(b, 0.00f, 2200, 1f, 0.008f, 1.2f);
            Dsp.Thump(b, 0.00f, 140, 55, 0.02f, 0.08f, 1.1f);
            Dsp.Metal(b, 0.00f, 640, 0.08f, 0.2f);
            Dsp.Saturate(b, 1.6f); Dsp.Reverb(b, 0.30f, 0.18f, 0.40f);
            return b;
        }

        // Reeling in, held open for its whole duration.
        internal static float[] Reel()
        {
            var d = new Dsp(43);
            float[] b = Dsp.Buf(0.55f);
            for (int i = 0; i < 7; i++)
            {
                // The seven ticks are 1/14 s apart, from 0 to about 0.43 s of the 0.55 s buffer,
                // with a quiet low-passed noise bed added under them.
                float t = i / 14f;                           // 14 Hz at loop phase
                d.Transient(b, t, 2400, 2.2f, 0.004f, 1.0f);
                Dsp.Metal(b, t, 1500, 0.015f, 0.15f);
            }
            var lp = Dsp.Biquad.LowPass(300, 0.707);
            for (int i = 0; i < b.Length; i++)
                b[i] += lp.Run(d.Noise()) * 0.15f;
            return Dsp.Loop(b, 0.05f);
        }

        // Gravity well, target pulled in: a rising field hum over a dark rumble.
        internal static float[] WellPull()
        {
            var d = new Dsp(51);
            float[] b = Dsp.Buf(0.9f);
            var core = Dsp.Biquad.BandPass(400, 0.8);      // the field humming
            var arc = Dsp.Biquad.LowPass(120, 0.707);
            for (int i = 0; i < b.Length; i++)
            {
                float t = Dsp.T(i);
                // w reaches 1 at 0.55 s but keeps growing to about 1.64 at the buffer's 0.9 s end.
                // The band centre therefore climbs from 250 Hz to 2450 Hz at 0.55 s and about 6140
                // Hz at the end, while the hum grows with w squared and the rumble grows linearly.
                float w = t / 0.55f;
                core.SetBandPass(250 + 2200 * w * w, 0.9);
                b[i] = core.Run(d.Noise()) * (0.30f + 1.2f * w * w)
                     + arc.Run(d.Noise()) * (1.2f * w);
            }
            Dsp.Saturate(b, 1.8f);
            Dsp.Fade(b, 0.02f, 0.02f);
            return b;
        }

        internal static float[] WellPop()
        {
            var d = new Dsp(52);
            float[] b = Dsp.Buf(1.15f);
            Dsp.Thump(b, 0.00f, 140, 40, 0.04f, 0.20f, 1.2f);
            d.Transient(b, 0.00f, 900, 0.7f, 0.05f, 1.1f);
            Dsp.Saturate(b, 1.8f);
            Dsp.Reverb(b, 0.6f, 0.3f, 0.40f);
            return b;
        }

        internal static float[] ShockBoom()
        {
            var d = new Dsp(53);
            float[] b = Dsp.Buf(1.35f);
            Dsp.Thump(b, 0.00f, 110, 32, 0.05f, 0.25f, 1.3f);
            d.Transient(b, 0.00f, 1800, 0.8f, 0.02f, 1.0f);
            var bp = Dsp.Biquad.BandPass(2000, 0.7);
            for (int i = 0; i < b.Length; i++)
            {
                float t = Dsp.T(i);
                // The band centre falls from 3000 Hz toward 200 Hz with a 0.25 s time constant.
                bp.SetBandPass(2800 * System.Math.Exp(-t / 0.25) + 200, 0.8);
                b[i] += bp.Run(d.Noise()) * 1.2f * Dsp.Env(t, 0.010f, 0.30f);
            }
            Dsp.Saturate(b, 1.7f); Dsp.Reverb(b, 0.65f, 0.3f, 0.40f);
            return b;
        }

        // Splinter spawned: fast dry crack rather than a soft pop
        internal static float[] SplitCrack()
        {
            var d = new Dsp(61);
            float[] b = Dsp.Buf(0.65f);
            d.Transient(b, 0.00f, 3800, 1.2f, 0.006f, 1.3f);
            d.Transient(b, 0.004f, 1200, 1f, 0.015f, 0.7f);
            Dsp.Metal(b, 0.000f, 1650, 0.03f, 0.15f);
            Dsp.Reverb(b, 0.25f, 0.15f, 0.40f);
            return b;
        }

        // Railcannon charging: a sweep climbing in pitch under a rising hum and rail whine,
        // ending quiet.
        internal static float[] RailCharge()
        {
            var d = new Dsp(71);
            float[] b = Dsp.Buf(1.35f);
            var hum = Dsp.Biquad.LowPass(6000, 0.707);    // open enough for the sweep to win out
            var sweep = Dsp.Biquad.BandPass(5000, 1.5);
            var rumble = Dsp.Biquad.LowPass(200, 0.707);
            double ph = 0;
            for (int i = 0; i < b.Length; i++)
            {
                float t = Dsp.T(i);
                // Pitch rises with t squared: 180 Hz at the start, 830 Hz at 0.5 s, about 4920 Hz
                // at the 1.35 s end.
                float f = 180 + 2600f * t * t;
                ph += f / Dsp.Rate;
                float h = 0.35f * (float)(2 * (ph - System.Math.Floor(ph + 0.5)))
                          + 0.2f * (float)System.Math.Sin(2 * System.Math.PI * 2 * ph);
                // Rare crackle, never continuous.
                float spark = d.Rand() < (0.02f + 0.15f * t) ? 1f : 0f;
                // Sparks gate the high band-passed noise, and their chance per sample grows from
                // 2% at the start to about 22% at the end. The spark noise and the rumble are both
                // scaled by t, so they start silent and swell toward the end.
                b[i] = hum.Run(h) * (0.3f + 0.7f * t)
                     + sweep.Run(d.Noise()) * spark * 0.9f * t
                     + rumble.Run(d.Noise()) * 0.6f * t;
            }
            Dsp.Saturate(b, 1.8f);
            Dsp.Fade(b, 0.03f, 0.01f);
            return b;
        }

        // Railcannon shot: a crack dragging out into a long reverberant thump.
        internal static float[] RailFire()
        {
            var d = new Dsp(72);
            float[] b = Dsp.Buf(2.9f);
            d.Transient(b, 0.00f, 4500, 0.6f, 0.02f, 5.0f);   // hard crack
            d.Transient(b, 0.004f, 900, 0.8f, 0.03f, 1.4f);
            Dsp.Thump(b, 0.00f, 130, 26, 0.09f, 0.75f, 4.0f); // long recoil body
            var lp = Dsp.Biquad.LowPass(6000, 0.9);
            var lp2 = Dsp.Biquad.LowPass(6000, 0.9);
            var gl = Dsp.Biquad.BandPass(3500, 0.7);
            double phA = 0, phB = 0, phC = 0, phD = 0;
            for (int i = 0; i < b.Length; i++)
            {
                float t = Dsp.T(i);
                // Hard transient, a short body, then a long tail.
                float env = (t < 0.015f) ? t / 0.015f
                    : (t < 0.9f) ? 1f - 0.25f * (t / 0.9f)
                    : 0.75f * (float)System.Math.Exp(-(t - 0.9f) / 0.45f);

                // Mild slide, kept in a narrow band.
                double slide = 1.0 - 0.18 * System.Math.Min(1.0, t / 1.4);
                // slide lowers all three oscillators by up to 18% over 1.4 s, so 55 Hz ends near
                // 45 Hz. The 55 and 55.6 Hz saws beat at 0.6 Hz, and the third sits just above the
                // octave.
                phA += 55.0 * slide / Dsp.Rate;
                phB += 55.6 * slide / Dsp.Rate;
                phC += 110.9 * slide / Dsp.Rate;
                // Unlike the centred sawtooth elsewhere, (ph - floor(ph))*2 - 1 rises from -1 to 1
                // within each cycle.
                float saw = (float)((phA - System.Math.Floor(phA)) * 2 - 1)
                          + (float)((phB - System.Math.Floor(phB)) * 2 - 1)
                          + 0.6f * (float)((phC - System.Math.Floor(phC)) * 2 - 1);

                // Two low-pass stages share one cutoff for a steeper slope. That cutoff starts at
                // 5580 Hz and settles toward 380 Hz.
                double toneCut = 5200.0 * System.Math.Exp(-t / 0.55) + 380.0;
                lp.SetLowPass(toneCut, 1.1);
                lp2.SetLowPass(toneCut, 0.8);
                float tone = lp2.Run(lp.Run(saw * 0.45f));

                float flicker = 0.75f + 0.25f * Dsp.Sin(t * 31f) * Dsp.Sin(t * 7.3f);

                gl.SetBandPass(4200 * System.Math.Exp(-t / 0.9) + 900, 0.6);
                float glow = gl.Run(d.Noise()) * 0.9f * flicker;

                // A short zap falls from about 1690 Hz toward 90 Hz in tens of milliseconds. It is
                // added outside env, so its own 0.16 s decay shapes it.
                phD += (1600.0 * System.Math.Exp(-t / 0.08) + 90.0) / Dsp.Rate;
                float iter = 2f * (float)(phD - System.Math.Floor(phD + 0.5)) * 0.4f
                             * (float)System.Math.Exp(-t / 0.16);

                // += keeps the crack and recoil body written earlier in the buffer.
                b[i] += (tone * 1.3f + glow) * env + iter;
            }
            Dsp.Saturate(b, 2.4f);
            Dsp.Reverb(b, 0.95f, 0.45f, 0.40f);
            return b;
        }

        // Shipment cracks open and nets deploy.
        internal static float[] CrateLaunch()
        {
            var d = new Dsp(81);
            float[] b = Dsp.Buf(0.85f);
            Dsp.Thump(b, 0.00f, 130, 45, 0.03f, 0.12f, 1.2f);
            var bp = Dsp.Biquad.BandPass(700, 0.7);
            for (int i = 0; i < b.Length; i++)
            {
                float t = Dsp.T(i);
                // Band-passed noise is added over the thump written before the loop.
                b[i] += bp.Run(d.Noise()) * 1.2f * Dsp.Env(t, 0.004f, 0.080f);   // webbing unfurl
            }
            Dsp.Saturate(b, 1.6f); Dsp.Reverb(b, 0.35f, 0.2f, 0.40f);
            return b;
        }

        internal static float[] CrateLand()
        {
            var d = new Dsp(82);
            float[] b = Dsp.Buf(0.85f);
            Dsp.Thump(b, 0.00f, 110, 60, 0.02f, 0.10f, 1.2f);
            d.Transient(b, 0.00f, 600, 0.9f, 0.030f, 1.0f);
            d.Transient(b, 0.002f, 2400, 1.5f, 0.006f, 0.6f);            // strut snap
            Dsp.Saturate(b, 1.5f); Dsp.Reverb(b, 0.35f, 0.2f, 0.40f);
            return b;
        }

        internal static float[] CrateBreak()
        {
            var d = new Dsp(83);
            float[] b = Dsp.Buf(1.15f);
            // Nine panel hits start in the first 0.3 s. Each draws start, frequency and decay from
            // d.Rand in argument order, and its level falls from 1 to 0.44 by index.
            for (int i = 0; i < 9; i++)                      // panels coming free
                d.Transient(b, d.Rand() * 0.3f, 900 + d.Rand() * 2500, 1.4f,
                    0.012f + d.Rand() * 0.02f, 1f - i * 0.07f);
            Dsp.Thump(b, 0.0f, 150, 70, 0.02f, 0.07f, 0.6f);
            Dsp.Saturate(b, 1.5f); Dsp.Reverb(b, 0.4f, 0.22f, 0.40f);
            return b;
        }

        internal static float[] Zap()
        {
            var d = new Dsp(91);
            float[] b = Dsp.Buf(0.7f);
            var band = Dsp.Biquad.BandPass(3200, 0.8);
            var hp = Dsp.Biquad.HighPass(1500, 0.707);
            double ph = 0; float gate = 0f;
            for (int i = 0; i < b.Length; i++)
            {
                float t = Dsp.T(i);
                // The gate is re-rolled every 90 samples: 55% of the time the noise passes at full
                // level, otherwise at 0.1, which chops it into a stutter.
                if (i % 90 == 0) gate = d.Rand() < 0.55f ? 1f : 0.1f;
                ph += 120.0 / Dsp.Rate;
                float saw = (float)(2 * (ph - System.Math.Floor(ph + 0.5)));
                // The 120 Hz saw goes through a 1500 Hz high-pass, so mainly its upper harmonics
                // remain as buzz.
                b[i] = (band.Run(d.Noise()) * gate * 1.2f + hp.Run(saw) * 0.5f) * Dsp.Env(t, 0.002f, 0.100f);
            }
            d.Transient(b, 0, 4500, 1f, 0.004f, 1.5f);
            Dsp.Saturate(b, 2.5f); Dsp.Reverb(b, 0.3f, 0.15f, 0.40f);
            return b;
        }

        internal static float[] NodeCrackle()
        {
            var d = new Dsp(92);
            float[] b = Dsp.Buf(1.1f);
            var lo = Dsp.Biquad.LowPass(250, 0.707);
            var crk = Dsp.Biquad.BandPass(4000, 1.5);
            double ph = 0;
            for (int i = 0; i < b.Length; i++)
            {
                ph += 60.0 / Dsp.Rate;
                // About 0.4% of samples send a noise impulse, scaled by 30, into the 4000 Hz
                // band-pass, where each one rings as a short click over the 60 Hz hum.
                float gate = d.Rand() < 0.004f ? 1f : 0f;
                b[i] = lo.Run((float)(2 * (ph - System.Math.Floor(ph + 0.5)))) * 0.6f
                       + crk.Run(d.Noise() * gate * 30f) * 0.3f;
            }
            return Dsp.Loop(b, 0.1f);
        }

        internal static float[] MiniArrive()
        {
            var d = new Dsp(101);
            float[] b = Dsp.Buf(0.85f);
            var bp = Dsp.Biquad.BandPass(800, 0.8);
            for (int i = 0; i < b.Length; i++)
            {
                float t = Dsp.T(i);
                // The band centre climbs from 300 Hz to 2800 Hz over 0.18 s, and the thump at 0.17
                // s lands as the sweep peaks.
                bp.SetBandPass(300 + 2500 * System.Math.Min(1.0, t / 0.18), 0.9);
                b[i] = bp.Run(d.Noise()) * Dsp.Env(t, 0.15f, 0.06f);
            }
            Dsp.Thump(b, 0.17f, 200, 90, 0.020f, 0.060f, 0.8f);
            Dsp.Reverb(b, 0.35f, 0.2f, 0.40f);
            return b;
        }

        internal static float[] MiniShot()
        {
            var d = new Dsp(102);
            float[] b = Dsp.Buf(0.57f);
            d.Transient(b, 0.00f, 2800, 0.8f, 0.008f, 1.4f);
            Dsp.Thump(b, 0.00f, 420, 160, 0.010f, 0.025f, 0.6f);
            Dsp.Saturate(b, 2.0f); Dsp.Reverb(b, 0.25f, 0.15f, 0.40f);
            return b;
        }

        // The laser's own draw sound: a low electrical thrum that starts held and builds.
        internal static float[] ChargeLoop()
        {
            var d = new Dsp(111);
            float[] b = Dsp.Buf(1.1f);
            var lp = Dsp.Biquad.LowPass(900, 2.5);
            double ph1 = 0, ph2 = 0;
            for (int i = 0; i < b.Length; i++)
            {
                float t = Dsp.T(i);
                // The two saws at 110 and 111.3 Hz beat at 1.3 Hz. The resonant low-pass cutoff
                // swings between 450 and 950 Hz six times a second.
                ph1 += 110.0 / Dsp.Rate; ph2 += 111.3 / Dsp.Rate;
                float v = 0.4f * (float)(2f * (ph1 - System.Math.Floor(ph1 + 0.5))
                                          + 2f * (ph2 - System.Math.Floor(ph2 + 0.5)));
                lp.SetLowPass(700 + 250 * System.Math.Sin(2 * System.Math.PI * 6 * t), 2.5);
                b[i] = lp.Run(v + d.Noise() * 0.08f);
            }
            Dsp.Saturate(b, 2f);
            return Dsp.Loop(b, 0.1f);
        }

        internal static float[] ChargeFull()
        {
            var d = new Dsp(112);
            float[] b = Dsp.Buf(1.1f);
            var lp = Dsp.Biquad.LowPass(1800, 1.5);
            var crk = Dsp.Biquad.BandPass(4500, 1.2);
            double ph1 = 0, ph2 = 0, phs = 0;
            for (int i = 0; i < b.Length; i++)
            {
                // This is an octave above the charge loop: saws at 220 and 221.7 Hz beat at 1.7 Hz
                // over a 110 Hz sine.
                ph1 += 220.0 / Dsp.Rate; ph2 += 221.7 / Dsp.Rate; phs += 110.0 / Dsp.Rate;
                float v = 0.3f * (float)(2f * (ph1 - System.Math.Floor(ph1 + 0.5))
                                          + 2f * (ph2 - System.Math.Floor(ph2 + 0.5)))
                          + 0.3f * (float)System.Math.Sin(2 * System.Math.PI * phs);
                // About 3% of samples send an impulse, amplified eightfold, into the 4500 Hz
                // band-pass as sparks.
                float spark = d.Rand() < 0.03f ? 1f : 0f;
                b[i] = lp.Run(v) + crk.Run(d.Noise() * spark * 8f) * 0.2f;
            }
            Dsp.Saturate(b, 2f);
            return Dsp.Loop(b, 0.1f);
        }

        internal static float[] AmmoFeed()
        {
            var d = new Dsp(113);
            float[] b = Dsp.Buf(0.53f);
            d.Transient(b, 0.00f, 2800, 2.0f, 0.004f, 1.0f);
            // Two clicks 30 ms apart, the second lower and with a metallic ring, mark the round
            // dropping and then seating.
            d.Transient(b, 0.030f, 1600, 1.8f, 0.008f, 1.0f);
            Dsp.Metal(b, 0.030f, 1100, 0.020f, 0.15f);
            return b;
        }
    }
}
