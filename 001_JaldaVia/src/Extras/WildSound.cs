/*
 * Synthesises short sound effects as float sample buffers at 44100 Hz. Each AudioClip property
 * passes a key and a render method to Runtime.Sfx.Get. Every render method builds its waveform
 * from Reed, a four-harmonic tone, or from square waves, and shapes it with Envelope's linear fade
 * in and out. Most of them step a phase accumulator sample by sample so the pitch can glide
 * without the waveform jumping.
 */
using System;
using UnityEngine;

namespace JaldaVia.Extras
{
    // Short silly sounds, made instead of loaded, so they never depend on a
    // bundle being present.
    internal static class WildSound
    {
        /// <summary>
        /// Samples per second; every buffer has Rate × length samples, so 0.55 s gives 24255.
        /// </summary>
        private const int Rate = 44100;

        internal static AudioClip Honk => Runtime.Sfx.Get("WildHonk", RenderHonk);
        internal static AudioClip Laugh => Runtime.Sfx.Get("WildLaugh", RenderLaugh);
        internal static AudioClip Error => Runtime.Sfx.Get("WildError", RenderError);
        internal static AudioClip Accordion => Runtime.Sfx.Get("WildAccordion", RenderAccordion);
        internal static AudioClip Baa => Runtime.Sfx.Get("WildBaa", RenderBaa);
        internal static float[] RenderBaa()
        {
            // Tiny sheep: a slightly warbly bleat.
            float len = 0.55f; int count = (int)(Rate * len);
            // The phase is a double so it keeps its precision as it grows over thousands of
            // samples.
            float[] buf = new float[count]; double phase = 0;
            for (int i = 0; i < count; i++)
            {
                float t = i / (float)Rate;
                // Pitch falls from 430 Hz to 397 Hz by the end (430 − 60 × 0.55).
                double freq = 430 - 60 * t;
                phase += 2 * Math.PI * freq / Rate;
                // A 14 Hz wobble whose gain swings between 0.1 and 1.0.
                float vibrato = (float)(0.55 + 0.45 * Math.Sin(2 * Math.PI * 14 * t));
                // Multiplied by a 1100 Hz amplitude ripple between 0.2 and 1.0 for a buzzy tone.
                buf[i] = Reed(phase) * (float)(0.6 + 0.4 * Math.Sin(2 * Math.PI * 1100 * t))
                       * vibrato * Envelope(t, len, 0.03f, 0.15f);
            }
            return buf;
        }

        internal static AudioClip Quack => Runtime.Sfx.Get("WildQuack", RenderQuack);

        /// <summary>
        /// Harmonic amplitudes of 1, 0.5, 0.33 and 0.25 sum to 2.08, and scaling by 0.45 limits the
        /// peak to about 0.94, keeping it under 1.
        /// </summary>
        private static float Reed(double phase)
        {
            return (float)(Math.Sin(phase) + 0.5 * Math.Sin(2 * phase) + 0.33 * Math.Sin(3 * phase)
                + 0.25 * Math.Sin(4 * phase)) * 0.45f;
        }

        /// <summary>
        /// Multiplies a ramp up over the first attack seconds by a ramp down over the last release
        /// seconds, clamped at 0 so it never goes negative. With length 0.28 and release 0.06, at t
        /// = 0.25 the release factor is (0.28 − 0.25) / 0.06 = 0.5.
        /// </summary>
        private static float Envelope(float t, float length, float attack, float release)
        {
            float a = t < attack ? t / attack : 1f;
            float r = t > length - release ? Math.Max(0f, (length - t) / release) : 1f;
            return a * r;
        }

        internal static float[] RenderHonk()
        {
            float len = 0.28f;
            int count = (int)(Rate * len);
            float[] buf = new float[count];
            double phase = 0;
            for (int i = 0; i < count; i++)
            {
                float t = i / (float)Rate;
                // Holds 370 Hz for the first 0.12 s and then drops to 311 Hz, with a ±2% wobble at
                // 30 Hz.
                double freq = (t < 0.12f ? 370 : 311) * (1 + 0.02 * Math.Sin(2 * Math.PI * 30 * t));
                // Adding 2π·f/Rate each sample keeps the waveform continuous when the frequency
                // changes, whereas sin(2π·f·t) would jump.
                phase += 2 * Math.PI * freq / Rate;
                buf[i] = Reed(phase) * Envelope(t, len, 0.01f, 0.06f);
            }
            return buf;
        }

        internal static float[] RenderLaugh()
        {
            float len = 0.95f;
            int count = (int)(Rate * len);
            float[] buf = new float[count];
            double phase = 0;
            for (int i = 0; i < count; i++)
            {
                float t = i / (float)Rate;
                // Several short 'ha' bursts separated by silence.
                float cycle = t % 0.17f;
                // Burst index: 0.95 / 0.17 ≈ 5.6, so bursts 0 to 5 give six in total, and the last
                // one is cut 0.01 s short.
                int ha = (int)(t / 0.17f);
                // The silent tail of each 0.17 s cycle leaves the samples at zero and also freezes
                // the phase.
                if (cycle > 0.11f) continue;
                // Each burst starts 22 Hz lower than the one before and slides down 60 Hz per
                // second within the burst; burst 5 starts at 220 Hz.
                double freq = 330 - 22 * ha - 60 * cycle;
                phase += 2 * Math.PI * freq / Rate;
                float warble = (float)(0.6 + 0.4 * Math.Sin(2 * Math.PI * 900 * t));
                float v = Reed(phase) * warble;
                // The envelope restarts on every burst, and the volume drops by 10% per burst, so
                // burst 5 plays at half gain.
                buf[i] = v * Envelope(cycle, 0.11f, 0.012f, 0.05f) * (1f - 0.1f * ha);
            }
            return buf;
        }

        internal static float[] RenderError()
        {
            // Modem screech, then a flat thud.
            float len = 0.75f;
            int count = (int)(Rate * len);
            float[] buf = new float[count];
            for (int i = 0; i < count; i++)
            {
                float t = i / (float)Rate;
                // The first 0.36 s holds three 0.12 s chirp slots, and each slot sounds only for
                // its first 0.07 s.
                if (t < 0.36f)
                {
                    float chirp = t % 0.12f;
                    if (chirp < 0.07f)
                        buf[i] = (Math.Sin(2 * Math.PI * 880 * t) > 0 ? 0.3f : -0.3f)
                                 * Envelope(chirp, 0.07f, 0.004f, 0.01f);
                }
                else
                {
                    // Time since the thud began, so its envelope spans the remaining 0.39 s.
                    float u = t - 0.36f;
                    buf[i] = (Math.Sin(2 * Math.PI * 196 * t) > 0 ? 0.35f : -0.35f)
                             * Envelope(u, len - 0.36f, 0.005f, 0.12f);
                }
            }
            return buf;
        }

        internal static float[] RenderAccordion()
        {
            // A quick three-voice chord stab.
            float len = 0.32f;
            int count = (int)(Rate * len);
            float[] buf = new float[count];
            for (int i = 0; i < count; i++)
            {
                float t = i / (float)Rate;
                double ph = 2 * Math.PI * t;
                // Fixed pitches need no accumulator, so each voice uses 2π·t times its frequency
                // directly.
                float v = Reed(ph * 262) + Reed(ph * 330) + Reed(ph * 392);
                float f = (float)(0.8 + 0.2 * Math.Sin(ph * 7));
                // Three voices peak near 2.8 together; scaling by 0.33 brings that back to about
                // 0.93, and f adds a 7 Hz swell between 0.6 and 1.0.
                buf[i] = v * 0.33f * f * Envelope(t, len, 0.03f, 0.1f);
            }
            return buf;
        }

        internal static float[] RenderQuack()
        {
            // A single quick falling warble.
            float len = 0.14f;
            int count = (int)(Rate * len);
            float[] buf = new float[count];
            double phase = 0;
            for (int i = 0; i < count; i++)
            {
                float t = i / (float)Rate;
                // The pitch slides from 520 Hz down to 338 Hz over 0.14 s.
                double f = 520 - 1300 * t;
                phase += 2 * Math.PI * f / Rate;
                // A 1250 Hz ripple between 0 and 1 gives the rasp.
                float reed = Reed(phase) * (float)(0.5 + 0.5 * Math.Sin(2 * Math.PI * 1250 * t));
                buf[i] = reed * Envelope(t, len, 0.008f, 0.05f);
            }
            return buf;
        }
    }
}
