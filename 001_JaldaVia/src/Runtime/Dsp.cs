/*
 * Synthesizes mono float sample buffers at a fixed rate and shapes them in place. Callers allocate
 * a buffer with Buf, add events such as noise bursts, pitch-swept tones and bell-like partials at
 * chosen times, and then pass the whole buffer through effects like Reverb, Saturate, Fade or
 * Loop. All timing is converted through Rate, so seconds and sample indices match across every
 * method. Only Noise, Rand and Transient use the instance's seeded generator; the other methods
 * are static. The nested Biquad carries its own per-instance filter history.
 */
using System;

namespace JaldaVia.Runtime
{
    internal sealed class Dsp
    {
        /// <summary>Sample rate of every synthesized buffer.</summary>
        internal const int Rate = 44100;

        /// <summary>
        /// Seeded generator, so two Dsp objects built with the same seed give the same Noise and
        /// Rand sequence and therefore the same rendered sound.
        /// </summary>
        private readonly System.Random _rng;

        internal Dsp(int seed)
        {
            _rng = new System.Random(seed);
        }

        /// <summary>
        /// Uniform value in [-1, 1): NextDouble's [0, 1) is scaled by 2 and shifted down by 1.
        /// </summary>
        internal float Noise()
        {
            return (float)((_rng.NextDouble() * 2.0) - 1.0);
        }

        internal float Rand()
        {
            return (float)_rng.NextDouble();
        }

        /// <summary>
        /// Always at least one sample long, so zero or negative durations still give a usable
        /// array; for example, 0.5 s gives 22050 samples.
        /// </summary>
        internal static float[] Buf(float seconds)
        {
            return new float[Math.Max(1, (int)(seconds * Rate))];
        }

        /// <summary>Time in seconds of a sample index at the synthesis rate.</summary>
        internal static float T(int i)
        {
            return i / (float)Rate;
        }

        /// <summary>
        /// The phase is in cycles, not radians: 0.25 gives 1 and 0.5 gives 0.
        /// </summary>
        internal static float Sin(float phase)
        {
            return (float)Math.Sin(2.0 * Math.PI * phase);
        }

        /// <summary>
        /// Linear rise from 0 to 1 over attack seconds, then exponential decay. At t = attack +
        /// decay the value is e^-1, about 0.37. With attack 0 the ramp branch never runs for t
        /// &gt;= 0, so the decay starts at 1.
        /// </summary>
        internal static float Env(float t, float attack, float decay)
        {
            return t < attack ? t / attack : (float)Math.Exp(-((t - attack) / decay));
        }

        /// <summary>
        /// Divides by tanh(drive) so an input of 1 still maps to 1. For example, drive 2 and x 0.5
        /// give tanh(1)/tanh(2), about 0.79.
        /// </summary>
        internal static float Sat(float x, float drive)
        {
            return (float)Math.Tanh(x * drive) / (float)Math.Tanh(drive);
        }

        /// <summary>
        /// Works in place: four parallel feedback combs sum into wetBuf, two diffusion stages then
        /// run over wetBuf in series, and the result is mixed back into d.
        /// </summary>
        internal static void Reverb(float[] d, float size, float wet, float damp = 0.4f)
        {
            var combs = new int[] { 1116, 1188, 1277, 1356 };
            var diffusers = new int[] { 556, 441 };
            // Feedback runs from 0.7 at size 0 to 0.95 at size 1, so larger sizes ring longer.
            var fb = 0.7f + (0.25f * size);
            var wetBuf = new float[d.Length];
            foreach (int lag in combs)
            {
                // Delay length scales from 0.5x to 1.2x of the base lag. For example, 1116 at size
                // 0.5 gives 948 samples.
                int n = Math.Max(1, (int)(lag * (0.5f + (0.7f * size))));
                var delay = new float[n];
                int idx = 0;
                float lp = 0f;
                for (int i = 0; i < d.Length; i++)
                {
                    float y = delay[idx];
                    // One-pole low-pass inside the feedback loop; a higher damp weights the
                    // previous value more, so the tail loses its highs faster.
                    lp = y * (1f - damp) + (lp * damp);
                    delay[idx] = d[i] + (lp * fb);
                    idx = (idx + 1) % n;
                    // Each of the four combs adds a quarter, keeping the sum near the input level.
                    wetBuf[i] += y * 0.25f;
                }
            }
            foreach (int lag2 in diffusers)
            {
                int n2 = Math.Max(1, (int)(lag2 * (0.5f + (0.7f * size))));
                var delay2 = new float[n2];
                int idx2 = 0;
                for (int j = 0; j < d.Length; j++)
                {
                    float older = delay2[idx2];
                    // Output is the delayed value minus the input, while the store feeds back half
                    // of the delayed value. This smears echoes without the comb's strong feedback.
                    float y2 = -wetBuf[j] + older;
                    delay2[idx2] = wetBuf[j] + (older * 0.5f);
                    idx2 = (idx2 + 1) % n2;
                    wetBuf[j] = y2;
                }
            }
            for (int k = 0; k < d.Length; k++)
            {
                // At wet 1 the dry signal is halved and the full wet signal is added; at wet 0 d
                // is unchanged.
                d[k] = (d[k] * (1f - (wet * 0.5f))) + (wetBuf[k] * wet);
            }
        }

        internal static void Saturate(float[] d, float drive)
        {
            for (int i = 0; i < d.Length; i++)
            {
                d[i] = Sat(d[i], drive);
            }
        }

        /// <summary>
        /// Both ramps are linear and scale the first and last samples to zero. If the two ramps
        /// overlap, the overlapping samples are multiplied by both.
        /// </summary>
        internal static void Fade(float[] d, float inSec, float outSec)
        {
            int fi = (int)(inSec * Rate);
            int fo = (int)(outSec * Rate);
            for (int i = 0; i < fi && i < d.Length; i++)
            {
                d[i] *= i / (float)fi;
            }
            for (int j = 0; j < fo && j < d.Length; j++)
            {
                d[d.Length - 1 - j] *= j / (float)fo;
            }
        }

        /// <summary>Makes a buffer seamless: its tail crossfades into its own head.</summary>
        internal static float[] Loop(float[] d, float xfadeSec)
        {
            // The crossfade is capped at a third of the length, and the output drops the last x
            // samples. For example, 132300 samples with 0.5 s give x = 22050 and an output of
            // 110250.
            int x = Math.Min((int)(xfadeSec * Rate), d.Length / 3);
            var outBuf = new float[d.Length - x];
            Array.Copy(d, outBuf, outBuf.Length);
            for (int i = 0; i < x; i++)
            {
                float t = i / (float)x;
                // Equal-power blend of the head with the dropped tail. At i = 0 the sample is the
                // first dropped tail sample, which follows the output's last sample, so wrapping
                // around continues the original signal.
                outBuf[i] = (d[i] * (float)Math.Sqrt(t)) + (d[outBuf.Length + i] * (float)Math.Sqrt(1f - t));
            }
            return outBuf;
        }

        /// <summary>
        /// Adds band-passed noise from a fresh filter at time at. The burst decays with time
        /// constant decay and is cut after 8 time constants, where the envelope is about 0.0003, or
        /// at the buffer end.
        /// </summary>
        internal void Transient(float[] d, float at, float freq, float q, float decay, float gain)
        {
            var f = Biquad.BandPass(freq, q);
            var i = (int)(at * Rate);
            var n = Math.Min(d.Length - i, (int)(decay * 8f * Rate));
            for (int k = 0; k < n; k++)
            {
                d[i + k] += f.Run(Noise()) * gain * (float)Math.Exp(-T(k) / decay);
            }
        }

        internal static void Thump(float[] d, float at, float f0, float f1, float pitchTime, float decay, float gain)
        {
            int start = (int)(at * Rate);
            double phase = 0.0;
            for (int i = start; i < d.Length; i++)
            {
                float t = T(i - start);
                // Frequency glides from f0 toward f1 with time constant pitchTime.
                float f = f1 + ((f0 - f1) * (float)Math.Exp(-t / pitchTime));
                // Phase is accumulated rather than computed as f*t, so the changing frequency does
                // not cause phase jumps.
                phase += f / Rate;
                // Fades in over 0.5 ms (t*2000 reaches 1 at 0.0005 s) to avoid a click at the
                // start.
                float e = (float)Math.Exp(-t / decay) * Math.Min(1f, t * 2000f);
                // Stops once the tone is inaudible, but only after 50 ms, so a long pitch sweep is
                // not cut off early.
                if (e < 0.0001f && t > 0.05f)
                {
                    break;
                }

                d[i] += (float)Math.Sin(2.0 * Math.PI * phase) * e * gain;
            }
        }

        internal static void Metal(float[] d, float at, float baseF, float decay, float gain)
        {
            // Non-integer frequency ratios give an inharmonic, bell-like spectrum.
            float[] ratios = { 1f, 2.76f, 5.4f, 8.93f, 13.34f };
            int offset = (int)(at * Rate);
            for (int k = 0; k < ratios.Length; k++)
            {
                double phase = 0.0;
                float f = baseF * ratios[k];
                // Higher partials are quieter and shorter; for example, the fifth has gain/4.2 and
                // decay/3.4.
                float level = gain / (1f + (k * 0.8f));
                float tau = decay / (1f + (k * 0.6f));
                for (int i = offset; i < d.Length; i++)
                {
                    float t = T(i - offset);
                    float e = (float)Math.Exp(-t / tau);
                    // The loop exits at about 9.2 time constants, where e^-t/tau falls below 1e-4.
                    if (e < 0.0001f)
                    {
                        break;
                    }

                    phase += f / Rate;
                    d[i] += (float)Math.Sin(2.0 * Math.PI * phase) * e * level;
                }
            }
        }

        /// <summary>Normalized 2-pole low-pass / high-pass / band-pass filter.</summary>
        internal sealed class Biquad
        {
            private float _b0;
            private float _b1;
            private float _b2;
            private float _a1;
            private float _a2;
            private float _x1;
            private float _x2;
            private float _y1;
            private float _y2;

            private static void Coefs(double f, double q, out double w, out double cs, out double alpha)
            {
                // Caps the frequency at 19845 Hz, 0.45 of Rate, keeping it below the 22050 Hz
                // Nyquist limit.
                w = 2.0 * Math.PI * Math.Min(f, 19845.0) / Rate;
                cs = Math.Cos(w);
                alpha = Math.Sin(w) / (2.0 * q);
            }

            internal static Biquad LowPass(double f, double q = 0.707)
            {
                Coefs(f, q, out _, out double cs, out double alpha);
                return Make((1.0 - cs) / 2.0, 1.0 - cs, (1.0 - cs) / 2.0, 1.0 + alpha, -2.0 * cs, 1.0 - alpha);
            }

            internal static Biquad HighPass(double f, double q = 0.707)
            {
                Coefs(f, q, out _, out double cs, out double alpha);
                return Make((1.0 + cs) / 2.0, -(1.0 + cs), (1.0 + cs) / 2.0, 1.0 + alpha, -2.0 * cs, 1.0 - alpha);
            }

            internal static Biquad BandPass(double f, double q = 1.0)
            {
                Coefs(f, q, out _, out double cs, out double alpha);
                // With b0 = alpha over a0 = 1 + alpha, the gain at the centre frequency is 1.
                return Make(alpha, 0.0, -alpha, 1.0 + alpha, -2.0 * cs, 1.0 - alpha);
            }

            private static Biquad Make(double b0, double b1, double b2, double a0, double a1, double a2)
            {
                // All coefficients are divided by a0 so Run can skip that division. The history
                // fields start at zero.
                return new Biquad { _b0 = (float)(b0 / a0), _b1 = (float)(b1 / a0), _b2 = (float)(b2 / a0), _a1 = (float)(a1 / a0), _a2 = (float)(a2 / a0) };
            }

            /// <summary>
            /// Only the coefficients are replaced and the sample history is kept, so a running
            /// filter can be retuned mid-stream without restarting from silence.
            /// </summary>
            internal void SetLowPass(double f, double q = 0.707)
            {
                var f2 = LowPass(f, q);
                _b0 = f2._b0;
                _b1 = f2._b1;
                _b2 = f2._b2;
                _a1 = f2._a1;
                _a2 = f2._a2;
            }

            internal void SetBandPass(double f, double q = 1.0)
            {
                var f2 = BandPass(f, q);
                _b0 = f2._b0;
                _b1 = f2._b1;
                _b2 = f2._b2;
                _a1 = f2._a1;
                _a2 = f2._a2;
            }

            internal float Run(float x)
            {
                float num = (_b0 * x) + (_b1 * _x1) + (_b2 * _x2) - (_a1 * _y1) - (_a2 * _y2);
                _x2 = _x1;
                _x1 = x;
                _y2 = _y1;
                _y1 = num;
                return num;
            }
        }
    }
}
