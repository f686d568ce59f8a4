/*
 * An expanding ring hazard runs in one of three modes: a plain shockwave (Init), a quake with its
 * own radius and damage (InitQuake), or a damage-free pulse (InitPulse). Each Init registers owner
 * and damage and builds a flash and two ring sprites parented to the hazard, so one of them must
 * run before Update touches those sprites. Each frame Update grows the ring over Duration, fades
 * the sprites, and gives every bullet and living player inside the ring a single outward kick,
 * remembered in two sets so nothing is hit twice. Once the lifetime fraction reaches 1 the hazard
 * removes itself.
 */
using System.Collections.Generic;
using UnityEngine;
using UnboundLib;

namespace JaldaVia.Runtime
{
    internal sealed class ShockwaveHazard : Hazard
    {
        internal const float Radius = 7f;
        internal const float Duration = 0.35f;
        internal const float BlastRadius = 2.6f;
        /// <summary>
        /// Keyed by playerID, so each player is pushed at most once per hazard.
        /// </summary>
        private readonly HashSet<int> _hitPlayers = new HashSet<int>();
        /// <summary>
        /// Each bullet is deflected at most once, however long it stays inside the ring.
        /// </summary>
        private readonly HashSet<MoveTransform> _hitBullets = new HashSet<MoveTransform>();
        private SpriteRenderer _ring, _ring2, _flash;
        private bool _pulse, _quake;
        private float _quakeRadius;
        internal override HazardKind Kind { get { return HazardKind.Shockwave; } }
        internal float QuakeRadius { get { return _quakeRadius; } }
        internal void Init(Player owner, float damage)
        {
            Register(owner, damage);
            _flash = Fx.MakeSprite("flash", Fx.Glow, new Color(0.85f, 0.95f, 1f, 0.9f), 7);
            _flash.transform.SetParent(transform, false);
            _flash.transform.localScale = Vector3.one * 3f;
            _ring = Fx.MakeSprite("ring", Fx.Ring, new Color(0.7f, 0.9f, 1f, 0.9f), 6);
            _ring.transform.SetParent(transform, false);
            _ring2 = Fx.MakeSprite("ring2", Fx.Ring, new Color(1f, 1f, 1f, 0.5f), 6);
            _ring2.transform.SetParent(transform, false);
            Sfx.PlayCard(new[] { "Shockwave", "Overpower" }, Sfx.ShockBoom, 0.8f, transform.position);
            PowderCloud.Scatter(transform.position, Radius);
            // the boom also damages whoever stands close to it
            Hazards.BlastDamage(owner, transform.position, BlastRadius, damage * 0.5f, false);
        }
        internal void InitQuake(Player owner, float damage, float radius)
        {
            Register(owner, damage);
            _quake = true;
            // Floored at 1, so a radius of 0.4 still gives a ring that grows to 1.
            _quakeRadius = Mathf.Max(1f, radius);
            _flash = Fx.MakeSprite("flash", Fx.Glow, new Color(1f, 0.75f, 0.45f, 0.9f), 7);
            _flash.transform.SetParent(transform, false);
            _flash.transform.localScale = Vector3.one * radius * 0.6f;
            _ring = Fx.MakeSprite("ring", Fx.Ring, new Color(1f, 0.8f, 0.55f, 0.9f), 6);
            _ring.transform.SetParent(transform, false);
            _ring2 = Fx.MakeSprite("ring2", Fx.Ring, new Color(1f, 1f, 1f, 0.5f), 6);
            _ring2.transform.SetParent(transform, false);
            PowderCloud.Scatter(transform.position, radius * 0.5f);
        }
        internal void InitPulse(Player owner)
        {
            Register(owner, 0f);
            _pulse = true;
            _flash = Fx.MakeSprite("flash", Fx.Glow, new Color(1f, 0.55f, 0.45f, 0.9f), 7);
            _flash.transform.SetParent(transform, false);
            _flash.transform.localScale = Vector3.one * 2.4f;
            _ring = Fx.MakeSprite("ring", Fx.Ring, new Color(1f, 0.6f, 0.5f, 0.9f), 6);
            _ring.transform.SetParent(transform, false);
            _ring2 = Fx.MakeSprite("ring2", Fx.Ring, new Color(1f, 1f, 1f, 0.5f), 6);
            _ring2.transform.SetParent(transform, false);
            Sfx.Play(Sfx.SwitchPulse, 0.75f);
            PowderCloud.Scatter(transform.position, 3f);
        }
        private void Update()
        {
            // Fraction of lifetime from 0 to 1; 0.175 s after Born it is 0.5.
            float a = Mathf.Clamp01((Time.time - Born) / Duration);
            // The square root makes the ring grow fast at first; at a = 0.25 a shockwave ring is 7
            // × 0.5 = 3.5 wide in radius.
            float r = (_pulse ? Perks.SwitchRadius : _quake ? _quakeRadius : Radius) * Mathf.Sqrt(a);
            Vector2 c = transform.position;
            _ring.transform.localScale = new Vector3(r * 2f, r * 2f, 1f);
            _ring2.transform.localScale = new Vector3(r * 1.7f, r * 1.7f, 1f);
            _ring.color = new Color(_ring.color.r, _ring.color.g, _ring.color.b, 0.9f * (1f - a));
            _ring2.color = new Color(1f, 1f, 1f, 0.5f * (1f - a));
            // The flash fades with the square of (1 − a), faster than the rings: at a = 0.5 its
            // alpha is 0.225 against the ring's 0.45.
            _flash.color = new Color(_flash.color.r, _flash.color.g, _flash.color.b, 0.9f * (1f - a) * (1f - a));
            // bullets that meet the wall get massively deflected outward
            foreach (MoveTransform mt in Object.FindObjectsOfType<MoveTransform>())
            {
                if (mt == null || _hitBullets.Contains(mt)) continue;
                if (_pulse || _quake)
                {
                    ProjectileHit ph = mt.GetComponent<ProjectileHit>();
                    // Only quake and pulse spare the owner's bullets; a plain shockwave deflects
                    // every bullet.
                    if (ph != null && ph.ownPlayer == Owner) continue;
                }
                Vector2 d = (Vector2)mt.transform.position - c;
                if (d.magnitude > r) continue;
                _hitBullets.Add(mt);
                // A bullet almost at the centre has no usable direction, so it is sent straight
                // up.
                Vector2 dir = d.sqrMagnitude < 0.01f ? Vector2.up : d.normalized;
                // The kick falls from 60 at the centre to 20 at Radius (7) in every mode, and Lerp
                // clamps beyond that; a bullet 3.5 away gets 40.
                mt.velocity += (Vector3)(dir * Mathf.Lerp(60f, 20f, d.magnitude / Radius));
            }
            // players get thrown outward
            if (PlayerManager.instance != null)
            {
                foreach (Player p in PlayerManager.instance.players)
                {
                    if (!Util.Alive(p) || _hitPlayers.Contains(p.playerID)) continue;
                    if ((_pulse || _quake) && !Util.IsEnemy(Owner, p)) continue;
                    Vector2 d = (Vector2)p.transform.position - c;
                    if (d.magnitude > r) continue;
                    // Marked before the authority check, so every client stops considering this
                    // player.
                    _hitPlayers.Add(p.playerID);
                    Vector2 dir = d.sqrMagnitude < 0.01f ? Vector2.up : d.normalized;
                    // Only the authority applies damage and push, so they happen once across the
                    // network.
                    if (Util.IsAuthority())
                    {
                        // the quake's concussion also damages
                        if (_quake && Damage > 0f) Util.Damage(p, Damage, c, Owner);
                        // The 0.3 upward bias lifts players before normalizing; force falls from
                        // 7000 at the centre to 2200 at 7, so 3.5 away gives 4600.
                        Util.Push(p, (dir + Vector2.up * 0.3f).normalized * Mathf.Lerp(7000f, 2200f, d.magnitude / Radius), 0.5f);
                    }
                }
            }
            // After the full Duration the ring has reached its maximum size and the hazard is
            // removed.
            if (a >= 1f) Remove();
        }
    }
}
