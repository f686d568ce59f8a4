/*
 * Holds two behaviours. WellHazard lives half a second: every machine pulls each MoveTransform
 * within 7 units toward its centre, the authority alone pushes living players ten times a second,
 * and at the end it bursts for half its damage and removes itself. TunnelTrail watches the object
 * it sits on and records a tunnel segment each 0.5 units travelled, all under one chain ID from
 * Init.
 */
using HarmonyLib;
using UnityEngine;
using UnboundLib;
using JaldaVia.Core;
using JaldaVia.Presentation;

namespace JaldaVia.Runtime
{
    // Singularity well: a short-lived zone that pulls everything near it, then bursts.
    internal sealed class WellHazard : Hazard
    {
        private float _nextPull;
        private SpriteRenderer _core;
        private SpriteRenderer _ring;

        internal override HazardKind Kind => HazardKind.Well;

        internal void Init(Player owner, float damage)
        {
            Register(owner, damage);
            _core = Fx.MakeSprite("core", Fx.Disc, new Color(0.45f, 0.1f, 0.8f, 0.9f), 5);
            _core.transform.SetParent(transform, false); _core.transform.localScale = Vector3.one * 0.8f;
            _ring = Fx.MakeSprite("ring", Fx.Ring, new Color(0.7f, 0.4f, 1f, 0.6f), 5);
            _ring.transform.SetParent(transform, false);
            Sfx.PlayCard(new[] { "Implode", "Supernova" }, Sfx.WellPull, 0.6f, (Vector2)transform.position);
        }

        private void Update()
        {
            float age = Time.time - Born;
            float life = 0.5f;
            Vector2 center = transform.position;

            // Pull every mover toward the center (continuous, runs on every machine).
            float pulse = Mathf.Lerp(14f, 0.5f, Mathf.Repeat(age * 4f, 1f));
            _ring.transform.localScale = new Vector3(pulse, pulse, 1f);
            var movers = FindObjectsOfType<MoveTransform>();
            for (int i = 0; i < movers.Length; i++)
            {
                var m = movers[i];
                if (m == null) continue;
                Vector2 d = center - (Vector2)m.transform.position;
                float dist = d.magnitude;
                // Objects within 0.05 are skipped so d / dist never divides by a near-zero length.
                if (dist > 7f || dist < 0.05f) continue;
                // The pull adds 140 units per second squared, the same at every distance inside 7.
                m.velocity += (Vector3)(d / dist * 140f * Time.deltaTime);
            }

            // Players are pulled by the authority only.
            if (Util.IsAuthority() && Time.time >= _nextPull && PlayerManager.instance != null)
            {
                _nextPull = Time.time + 0.1f;
                var list = PlayerManager.instance.players;
                for (int i = 0; i < list.Count; i++)
                {
                    var p = list[i];
                    if (!Util.Alive(p)) continue;
                    Vector2 d = center - (Vector2)p.transform.position;
                    float dist = d.magnitude;
                    if (dist > 7f || dist < 0.3f) continue;
                    // Push strength falls linearly from 2200 near the centre to 900 at 7 units; a
                    // player 3.5 units away gets 1550.
                    Util.Push(p, (d / dist) * Mathf.Lerp(2200f, 900f, dist / 7f), 0.15f);
                }
            }

            if (age >= life)
            {
                Fx.Burst(center, 2.6f, new Color(0.75f, 0.4f, 1f, 0.95f));
                Sfx.Play(Sfx.WellPop, 0.7f);
                // The burst covers 2.6 units at half the registered damage, on the first frame at
                // or past 0.5 s.
                Hazards.BlastDamage(Owner, center, 2.6f, Damage * 0.5f, false);
                Remove();
            }
        }
    }

    // Follows its owner while active and drops tunnel segments.
    internal sealed class TunnelTrail : MonoBehaviour
    {
        private Player _owner;
        private Vector2 _last;
        private MoveTransform _move;
        private int _chain = -1;

        internal void Init(Player owner)
        {
            _owner = owner;
            _last = transform.position;
            _move = GetComponent<MoveTransform>();
            _chain = Tunnels.NewChain();
        }

        private void Update()
        {
            // Nothing happens before Init sets an owner or while the object is scaled to near
            // zero.
            if (_owner == null || transform.localScale.sqrMagnitude < 1e-4f) return;
            Vector2 now = transform.position;
            float step = (now - _last).magnitude;
            float speed = _move != null ? ((Vector2)_move.velocity).magnitude : 0f;
            // If the movement component reports under 1 unit per second but the object moved,
            // speed comes from this frame's displacement: 0.02 units in 0.016 s gives 1.25.
            if (speed < 1f && step > 1e-3f) speed = step / Mathf.Max(0.001f, Time.deltaTime);
            // _last advances only when a segment is recorded, so slow motion accumulates until it
            // spans 0.5 units.
            if (step >= 0.5f)
            {
                Tunnels.Add(_owner, _last, now, speed, _chain);
                _last = now;
            }
        }
    }

}
