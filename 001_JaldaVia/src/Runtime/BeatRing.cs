/*
 * Draws a heartbeat cue around a player who carries the Pacemaker. It has three parts: a ring that
 * punches on each beat of the shared tempo, a pulse that grows and fades across the beat, and an
 * arc of pips for the streak. Hit and Miss add a short green or red flash. Ensure attaches one
 * component per player and records it in a static list, so ClearAll can remove every instance at
 * once. Update builds the sprites lazily and parents them to the player, so OnDestroy deletes them
 * by hand, and the component removes itself once the player no longer has the Pacemaker.
 */
namespace JaldaVia.Runtime
{
    using System.Collections.Generic;
    using JaldaVia.Core;
    using UnityEngine;

    /// <summary>
    /// Client-side cue for the Pacemaker: a ring on the player beats on a steady tempo,
    /// hits flash green, misses flash red, and pips show the current streak.
    /// </summary>
    internal sealed class BeatRing : MonoBehaviour
    {
        /// <summary>
        /// Set only by Ensure; until then Update returns at once.
        /// </summary>
        private Player _p;
        private readonly List<SpriteRenderer> _pips = new List<SpriteRenderer>();
        private SpriteRenderer _ring;
        private SpriteRenderer _pulse;
        /// <summary>
        /// Time of the last Hit or Miss; Update shows _flashColour for 0.25 s after it, then
        /// returns to the base pink.
        /// </summary>
        private float _flash;
        private Color _flashColour;
        /// <summary>
        /// Index of the last beat that played a sound; starting at -1 makes the very first frame
        /// count as a new beat.
        /// </summary>
        private float _lastBeat = -1f;

        /// <summary>
        /// Every instance created by Ensure, kept so ClearAll can reach them.
        /// </summary>
        private static readonly List<BeatRing> Live = new List<BeatRing>();

        internal static void Ensure(Player p)
        {
            // Skipping players that already carry the component keeps one ring per player.
            if (p == null || p.GetComponent<BeatRing>() != null)
            {
                return;
            }

            BeatRing b = p.gameObject.AddComponent<BeatRing>();
            b._p = p;
            Live.Add(b);
        }

        internal static void ClearAll()
        {
            // Loops over a copy and clears the list afterwards, so removals made by OnDestroy
            // cannot disturb the loop.
            foreach (BeatRing b in Live.ToArray())
            {
                if (b != null)
                {
                    Destroy(b);
                }
            }

            Live.Clear();
        }

        private SpriteRenderer Make(string name, Sprite s, Color c, int order)
        {
            SpriteRenderer r = Fx.MakeSprite(name, s, c, order);
            r.transform.SetParent(this.transform, false);
            return r;
        }

        internal void Hit(int streak)
        {
            this._flash = Time.time;
            this._flashColour = new Color(0.4f, 1f, 0.6f, 1f);
            // The burst grows with the streak: streak 3 gives 1.6 + 0.45 = 2.05, and the spark
            // count is 2 + 3 = 5.
            Fx.Burst(this.transform.position, 1.6f + 0.15f * streak, new Color(0.4f, 1f, 0.6f, 0.9f));
            Perks.Sparks(this.transform.position, Vector2.up, new Color(0.5f, 1f, 0.6f, 1f), 40f, 3f, 6f, 2 + streak, 0.5f, 0.06f, -6f);
        }

        internal void Miss()
        {
            this._flash = Time.time;
            this._flashColour = new Color(1f, 0.4f, 0.35f, 1f);
        }

        private void OnDestroy()
        {
            // The sprites are children of the player's own transform, so destroying only this
            // component would leave them behind; they are removed one by one here.
            Live.Remove(this);
            if (this._ring != null)
            {
                Destroy(this._ring.gameObject);
            }

            if (this._pulse != null)
            {
                Destroy(this._pulse.gameObject);
            }

            foreach (SpriteRenderer s in this._pips)
            {
                if (s != null)
                {
                    Destroy(s.gameObject);
                }
            }
        }

        private void Update()
        {
            if (this._p == null)
            {
                return;
            }

            if (!Loadout.Has(this._p, Weapon.Pacemaker))
            {
                // Destroying the component runs OnDestroy, which also removes the sprites.
                Destroy(this);
                return;
            }

            bool alive = Util.Alive(this._p);
            if (this._ring == null)
            {
                this._ring = this.Make("CGC_BeatRing", Fx.Ring, new Color(1f, 0.45f, 0.5f, 0.35f), 4);
                this._pulse = this.Make("CGC_BeatPulse", Fx.Ring, new Color(1f, 0.45f, 0.5f, 0.8f), 5);
            }

            this._ring.gameObject.SetActive(alive);
            this._pulse.gameObject.SetActive(alive);
            if (!alive)
            {
                return;
            }

            // phase runs from 0 to 1 within each beat and beat counts whole beats; with a 0.8 s
            // period at time 2.0, beat is 2 and phase is 0.5.
            float period = Tricks.Beat;
            float phase = (Time.time % period) / period;
            int beat = (int)(Time.time / period);
            if (beat != (int)this._lastBeat)
            {
                this._lastBeat = beat;
                // Every client animates the ring, but only the owning client hears the heartbeat.
                if (Util.IsMine(this._p))
                {
                    Sfx.Play(Sfx.Heartbeat, 0.2f);
                }
            }

            // punch is 1 on the beat and about 0.03 at mid-beat, so the ring snaps from 2.45 back
            // toward 2.2 while the pulse swells from 2.2 to 3.5 and fades out.
            float punch = Mathf.Exp(-phase * 7f);
            this._ring.transform.localScale = Vector3.one * (2.2f + 0.25f * punch);
            this._pulse.transform.localScale = Vector3.one * (2.2f + 1.3f * phase);
            Color flashing = Time.time - this._flash < 0.25f ? this._flashColour : new Color(1f, 0.45f, 0.5f, 1f);
            this._pulse.color = new Color(flashing.r, flashing.g, flashing.b, 0.7f * (1f - phase));
            this._ring.color = new Color(flashing.r, flashing.g, flashing.b, 0.25f + 0.35f * punch);

            int streak = Tricks.StreakOf(this._p);
            // Pips are only ever added, up to Tricks.MaxStreak, then reused every frame.
            while (this._pips.Count < Tricks.MaxStreak)
            {
                this._pips.Add(this.Make("CGC_BeatPip", Fx.Disc, Color.white, 6));
            }

            // Pip i sits 16 degrees from its neighbour around straight up, 1.45 units out: i = 0
            // at 58 degrees, i = 2 at 90, i = 4 at 122.
            for (int i = 0; i < this._pips.Count; i++)
            {
                float deg = (90f + ((i - 2) * 16f)) * Mathf.Deg2Rad; // a rainbow over the top, so the arc reads as five
                this._pips[i].transform.localPosition = new Vector3(Mathf.Cos(deg), Mathf.Sin(deg), 0f) * 1.45f;
                this._pips[i].transform.localScale = Vector3.one * 0.14f;
                // The first streak pips light green; the rest stay faint white.
                this._pips[i].color = i >= streak
                    ? new Color(1f, 1f, 1f, 0.18f)
                    : new Color(0.45f, 1f, 0.6f, 1f);
            }

        }
    }
}
