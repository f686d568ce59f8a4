/*
 * Holds a projectile's per-shot state: owner, weapon flags, charge, split status and hit
 * bookkeeping. Init must run first; it fixes the flags and adjusts the ProjectileHit damage
 * multiplier. ApplyCharge grows the projectile, adds glow sprites and weakens its gravity, and
 * Update later applies the charge speed boost once, pulses the glow and pops splitter pods into
 * shard hazards after 0.8 s. FadeOut fades and optionally grows a sprite before deleting it.
 * ChargeShots passes spent charge from firing to the new projectile through per-player maps, and
 * JumpPatch runs the jump hooks in a fixed order.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using JaldaVia.Core;

namespace JaldaVia.Runtime
{
    internal sealed class TelletixBullet : MonoBehaviour
    {
        internal Player Owner;
        internal Weapon Weapons;
        internal bool Planted;
        internal bool Popped;
        internal float Born;
        internal float Charge;

        private bool _chargeApplied;
        private SpriteRenderer _glow, _core;
        private ProjectileHit _hit;

        internal float BaseDamage
        {
            get
            {
                // The projectile's own damage when it carries one, else the gun's.
                float d = _hit != null ? _hit.damage : 0f;
                // Anything at or below 0.5 falls back to gun damage; Init changes only the
                // multiplier, so this value stays intact.
                return d > 0.5f ? d : Util.BulletDamage(Util.GunOf(Owner));
            }
        }

        // A split child carries what its pod would have been worth.
        internal float HazardDamage => SplitChild ? BaseDamage / 0.25f : BaseDamage;

        internal void Init(Player owner, Weapon w, bool splitChild = false)
        {
            Owner = owner;
            SplitChild = splitChild;
            // A split child never splits again. The parent keeps everything it was born with.
            if (splitChild) w &= ~Weapon.SplitterPods;
            Weapons = w;
            Born = Time.time;

            _hit = GetComponent<ProjectileHit>();
            if (_hit == null) _hit = GetComponentInChildren<ProjectileHit>();
            if (_hit != null)
            {
                // Splitter pods deal no hit damage themselves; mine shots that are not split
                // children deal half. A child has lost SplitterPods above and is never halved, so
                // it keeps its multiplier.
                if ((w & Weapon.SplitterPods) != 0) _hit.dealDamageMultiplierr = 0f;
                else if ((w & Weapon.Mines) != 0 && !splitChild) _hit.dealDamageMultiplierr *= 0.5f;
            }
        }

        internal void ApplyCharge(int spent)
        {
            if (spent <= 0) return;
            // Charge is spent / 4 clamped to 0..1, so 2 gives 0.5 and 4 or more gives 1; Size is
            // not clamped, so 2 gives 1.5 and 8 gives 3.
            Charge = Mathf.Clamp01(spent / 4f);
            Size = 1f + 0.25f * spent;

            // Only x and y grow; z is kept.
            Vector3 base0 = transform.localScale;
            transform.localScale = new Vector3(base0.x * Size, base0.y * Size, base0.z);

            // Glow alpha runs from 0.35 to 0.75 and scale from 1.2 to 3.5 as Charge goes from 0 to
            // 1.
            _glow = Fx.MakeSprite("CGC_ChargeGlow", Fx.Glow, new Color(1f, 0.75f, 0.25f, 0.35f + 0.4f * Charge), 7);
            _glow.transform.SetParent(transform, false);
            _glow.transform.localScale = Vector3.one * (1.2f + 2.3f * Charge);
            _core = Fx.MakeSprite("CGC_ChargeCore", Fx.Disc, new Color(1f, 0.97f, 0.85f, 0.9f), 8);
            _core.transform.SetParent(transform, false);
            _core.transform.localScale = Vector3.one * (0.35f + 0.35f * Charge);

            try
            {
                // Gravity is scaled by 1 - 0.9 × Charge, so a full charge leaves 10%; it is
                // changed only if the field is a float.
                if (!_gravityResolved) { _gravityResolved = true; _gravityField = AccessTools.Field(typeof(MoveTransform), "gravity"); }
                var mt = GetComponent<MoveTransform>();
                if (_gravityField != null && mt != null && _gravityField.FieldType == typeof(float))
                    _gravityField.SetValue(mt, (float)_gravityField.GetValue(mt) * (1f - 0.9f * Charge));
            }
            catch { }
        }

        private static FieldInfo _gravityField;
        private static bool _gravityResolved;

        internal float Size = 1f;

        private void Update()
        {
            // The boost waits until MoveTransform has a velocity, then runs once: full charge
            // doubles the speed.
            if (Charge > 0.01f && !_chargeApplied)
            {
                var mt = GetComponent<MoveTransform>();
                if (mt != null && mt.velocity.sqrMagnitude > 0.01f)
                {
                    _chargeApplied = true;
                    mt.velocity *= 1f + Charge;
                }
            }
            if (_glow != null)
            {
                // The glow swings 12% around its charged size.
                float pulse = 1f + 0.12f * Mathf.Sin(Time.time * 30f);
                float s = (1.2f + 2.3f * Charge) * pulse;
                _glow.transform.localScale = new Vector3(s, s, 1f);
            }
            // A pod not yet popped pops 0.8 s after Init, carrying its current velocity and no
            // surface normal.
            if (!Popped && (Weapons & Weapon.SplitterPods) != 0 && Time.time - Born >= 0.8f)
            {
                var mt = GetComponent<MoveTransform>();
                Pop(transform.position, mt != null ? (Vector2)mt.velocity : Vector2.zero, Vector2.zero);
            }
        }

        public TelletixBullet() : base() { }

        internal bool SplitChild;

        // ---------- per-hit bookkeeping ----------
        internal bool Connected;
        internal bool CountedMiss;

        /// <summary>
        /// True only for a popped projectile that has SplitterPods.
        /// </summary>
        internal bool SplitAlready => Popped && (Weapons & Weapon.SplitterPods) != 0;

        internal void Pop(Vector2 at, Vector2 velocity, Vector2 normal)
        {
            // Repeat calls return here, so a pod spawns shards at most once.
            if (Popped) return;
            Popped = true;
            // The pod hides and deals nothing of its own; its shards carry the damage and its energy.
            transform.localScale = Vector3.zero;
            if (_hit != null) _hit.dealDamageMultiplierr = 0f;
            // The shards get the pod's BaseDamage, since the pod itself now deals none.
            Hazards.Spawn(HazardKind.Shards, Owner, at, normal, velocity, BaseDamage);
        }
    }

    // Small burst effects self-delete so they never need pooling.
    internal sealed class FadeOut : MonoBehaviour
    {
        private float _life = 0.3f, _age;
        private SpriteRenderer _sr;
        private Color _start;

        internal void Init(float life)
        {
            // The 0.02 floor keeps _age / _life away from a division by zero.
            _life = Mathf.Max(0.02f, life);
            _sr = GetComponent<SpriteRenderer>();
            if (_sr != null) _start = _sr.color;
            // GrowTo must be set before Init for the 0.2 starting scale to apply.
            if (GrowTo > 0f) transform.localScale = Vector3.one * 0.2f;
        }

        internal float GrowTo = -1f;

        private void Update()
        {
            _age += Time.deltaTime;
            float t = Mathf.Clamp01(_age / _life);
            if (_sr != null)
                _sr.color = new Color(_start.r, _start.g, _start.b, _start.a * (1f - t));
            if (GrowTo > 0f)
            {
                // Square-root easing grows fast early: at t = 0.25 the scale is already halfway.
                float s = Mathf.Lerp(0.2f, GrowTo, Mathf.Sqrt(t));
                transform.localScale = new Vector3(s, s, 1f);
            }
            if (_age >= _life) Destroy(gameObject);
        }
    }

    // Charge is spent at the moment of firing, which is also the moment its visual presentation
    // needs it, so the spent charge is captured onto the spawned projectile via this handoff.
    internal static class ChargeShots
    {
        /// <summary>
        /// A new shot overwrites the player's previous entry.
        /// </summary>
        internal static void Set(int playerId, int spent)
        {
            Spent[playerId] = spent;
            At[playerId] = Time.time;
        }

        // Only counts for a shot fired within the last half second.
        internal static int For(Player p)
        {
            // An entry older than 0.5 s, or none, yields 0.
            if (p == null || !At.TryGetValue(p.playerID, out float t) || Time.time - t > 0.5f) return 0;
            return Spent.TryGetValue(p.playerID, out int n) ? n : 0;
        }

        private static readonly System.Collections.Generic.Dictionary<int, int> Spent = new System.Collections.Generic.Dictionary<int, int>();
        private static readonly System.Collections.Generic.Dictionary<int, float> At = new System.Collections.Generic.Dictionary<int, float>();
    }

    // A jump may be swallowed; otherwise each system gets its say on the multiplier, in this order.
    [HarmonyPatch(typeof(PlayerJump), "Jump")]
    internal static class JumpPatch
    {
        /// <summary>
        /// Returning false skips the game's Jump; forceJump bypasses the swallow check.
        /// </summary>
        private static bool Prefix(PlayerJump __instance, bool forceJump, ref float multiplier)
        {
            try
            {
                var p = __instance.GetComponent<Player>() ?? __instance.GetComponentInParent<Player>();
                if (!forceJump && Extras.Dance.SwallowJump(p))
                {
                    Controls.Trace("Jump swallowed for player " + (p != null ? p.playerID : -1));
                    return false;
                }
                // Perks and Tricks change the multiplier by reference, Moves only hears of the
                // jump, and Spring returns the final value.
                Perks.OnJump(__instance, ref multiplier);
                Tricks.OnJump(p, ref multiplier);
                Moves.OnJump(p);
                multiplier = Extras.Spring.Jump(__instance, multiplier);
            }
            catch (System.Exception e) { Plugin.Warn("Jump: " + e.Message); }
            // Also reached after a caught exception, so a failing hook never blocks the jump, and
            // changes made before the failure stay.
            return true;
        }
    }
}
