/*
 * Turns a bullet into a short-lived hole. Init hides the bullet's renderers and builds a separate
 * sprite object with a looping hum. Each Update redraws that object, pulls nearby MoveTransforms
 * inward, parks any within SwallowRadius at the centre shrunk to zero scale, and drags enemy
 * players in range. After Life seconds, or on destroy, Collapse runs once: Slam hits the dragged
 * players, held objects leave in an even fan at their stored speeds, and the bullet's damage and
 * motion are zeroed. DraggedUntil is static and shared by every orb, so Dragging reports whether
 * any hole held a player within the last 0.12 s.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using HarmonyLib;

namespace JaldaVia.Runtime
{
    /// <summary>
    /// A dark hole carried by the bullet. It swallows nearby projectiles and flings them out again when it
    /// collapses, and drags enemies within reach toward itself before slamming them.
    /// </summary>
    internal sealed class BlackHoleOrb : MonoBehaviour
    {
        /// <summary>
        /// Seconds after Init at which Update calls Collapse.
        /// </summary>
        internal const float Life = 2.2f;
        /// <summary>
        /// Objects closer than this are pulled; inside SwallowRadius they are captured instead.
        /// </summary>
        internal const float PullRadius = 6f;      // projectiles
        internal const float SwallowRadius = 1.0f;
        /// <summary>
        /// Scaled by k = 1 - d/PullRadius, so at d = 3 the inward acceleration is 400 * 0.5 = 200
        /// units/s².
        /// </summary>
        internal const float Pull = 400f;
        internal const float DragRadius = 3.2f;    // enemies
        /// <summary>
        /// Desired player velocity is holeVel + offset * 9, so a player 2 units from the centre is
        /// asked to move 18 units/s toward it on top of the hole's motion.
        /// </summary>
        internal const float DragSpring = 9f;
        /// <summary>
        /// Fraction of the owner's gun bullet damage dealt by Slam; a 100-damage gun gives 35.
        /// </summary>
        internal const float SlamShare = 0.35f;

        /// <summary>
        /// playerID to the time until which that player counts as dragged, refreshed to Time.time +
        /// 0.12 on every frame a hole has them in range.
        /// </summary>
        static readonly Dictionary<int, float> DraggedUntil = new Dictionary<int, float>();
        internal static bool Dragging(Player p)
        {
            float t;
            // Null players, unknown IDs and expired times all count as not dragged.
            return p != null && DraggedUntil.TryGetValue(p.playerID, out t) && Time.time < t;
        }
        internal static void ClearDrags() { DraggedUntil.Clear(); }

        /// <summary>
        /// Keeps the original scale so it can be restored on release, and the speed to fling the
        /// object at.
        /// </summary>
        sealed class Held { internal MoveTransform Move; internal float Speed; internal Vector3 Scale; }
        /// <summary>
        /// IDs this orb has caught; the first catch emits sparks, Slam picks its victims from here,
        /// then clears it.
        /// </summary>
        readonly HashSet<int> _dragged = new HashSet<int>();

        Player _owner;
        internal const int MaxHeld = 16;
        float _born;
        float _nextScan;
        bool _collapsed;
        GameObject _fx;
        SpriteRenderer _core, _glow, _rim, _shadow;
        MoveTransform _self;
        AudioSource _hum;
        float _nextMote;
        readonly List<Held> _held = new List<Held>();
        internal int HeldCount { get { return _held.Count; } }
        /// <summary>
        /// Mirrors _held so Update can skip captured objects with a set lookup.
        /// </summary>
        readonly HashSet<MoveTransform> _heldSet = new HashSet<MoveTransform>();
        /// <summary>
        /// Speed recorded when an object first enters PullRadius, before the pull's damping slows
        /// it.
        /// </summary>
        readonly Dictionary<MoveTransform, float> _speedSeen = new Dictionary<MoveTransform, float>();
        /// <summary>
        /// Starts empty; _nextScan is 0, so the first Update fills it.
        /// </summary>
        MoveTransform[] _nearby = new MoveTransform[0];
        readonly SpriteRenderer[] _rings = new SpriteRenderer[3];

        internal void Init()
        {
            _born = Time.time;
            _self = GetComponent<MoveTransform>();
            var ph = GetComponent<ProjectileHit>();
            // Without a ProjectileHit owner, Drag and Slam return at once and only projectiles are
            // affected.
            _owner = ph != null ? ph.ownPlayer : null;

            // The bullet's own visuals are hidden; the hole is drawn in their place.
            try
            {
                // Includes inactive children; any failure here is ignored, leaving the bullet
                // visible.
                foreach (var r in gameObject.GetComponentsInChildren<Renderer>(true))
                    if (r != null) r.enabled = false;
            }
            catch { }

            // Not parented to the bullet, so Visuals copies the bullet's x and y onto it every
            // frame at z = 0.
            _fx = new GameObject("CGC_BlackHole");
            _fx.transform.position = new Vector3(transform.position.x, transform.position.y, 0f);

            // soft outer glow (behind the maw), inward pulling rings, a dark shadow,
            // a bright rim, and a black maw.
            _glow = Part("glow", Fx.Glow, new Color(0.55f, 0.20f, 0.95f, 0.5f), 6, DragRadius);
            // Rings start fully transparent; Visuals sets their alpha each frame.
            for (int i = 0; i < _rings.Length; i++)
                _rings[i] = Part("pull", Fx.Ring, new Color(0.8f, 0.55f, 1f, 0f), 7, 3f);
            _shadow = Part("shadow", Fx.Glow, new Color(0.04f, 0.0f, 0.10f, 0.6f), 7, 2f);
            _rim = Part("rim", Fx.Ring, new Color(0.97f, 0.85f, 1f, 0.95f), 9, 1.05f);
            _core = Part("core", Fx.Disc, new Color(0.01f, 0.0f, 0.03f, 1f), 8, 0.95f);

            try
            {
                _hum = Sfx.MakeSource(_fx.transform, "hum");
                _hum.clip = Sfx.HoleHum; _hum.loop = true; _hum.volume = 0.30f;
                _hum.Play();
            }
            catch { }
        }

        /// <summary>
        /// The order argument sets the layering: glow 6, rings and shadow 7, core 8, rim 9 on top.
        /// </summary>
        SpriteRenderer Part(string name, Sprite sprite, Color c, int order, float size)
        {
            var sr = Fx.MakeSprite("CGC_Hole_" + name, sprite, c, order);
            sr.transform.SetParent(_fx.transform, false);
            sr.transform.localScale = Vector3.one * size;
            return sr;
        }

        void Visuals(float age)
        {
            if (_fx == null) return;
            _fx.transform.position = new Vector3(transform.position.x, transform.position.y, 0f);
            // grow ramps from 0 to 1 over the first 0.15 s; with 5 objects held, amp is 1.3.
            float grow = Mathf.Clamp01(age / 0.15f);
            float amp = 1f + 0.06f * _held.Count;       // the hole swells as it swallows
            float pulse = 1f + 0.05f * Mathf.Sin(Time.time * 9f);
            _core.transform.localScale = Vector3.one * 0.95f * grow * amp;
            _rim.transform.localScale = Vector3.one * 1.05f * grow * amp * pulse;
            _rim.color = new Color(0.97f, 0.85f, 1f, 0.75f + 0.2f * Mathf.Sin(Time.time * 23f));
            _glow.transform.localScale = Vector3.one * DragRadius * grow * amp * pulse;
            _shadow.transform.localScale = Vector3.one * 2.0f * grow * amp;
            for (int i = 0; i < _rings.Length; i++)
            {
                // Each ring is a third of a cycle behind the previous one, with a 0.7 s period;
                // scale shrinks from 3.4 to 1.1 while alpha rises to 0.55 mid-cycle and falls back
                // to 0.
                float phase = ((Time.time - _born) / 0.7f + (float)i / _rings.Length) % 1f;
                _rings[i].transform.localScale = Vector3.one * Mathf.Lerp(3.4f, 1.1f, phase) * grow;
                _rings[i].color = new Color(0.8f, 0.55f, 1f, 0.55f * Mathf.Sin(phase * Mathf.PI));
            }
        }

        void Update()
        {
            // Once collapsed, the orb neither draws nor pulls again.
            if (_collapsed) return;
            float age = Time.time - _born;
            Visuals(age);
            // Visuals runs before this check, so the last frame is still drawn before the
            // collapse.
            if (age >= Life) { Collapse(); return; }
            var c = (Vector2)transform.position;

            // void motes stream inward
            if (Time.time >= _nextMote)
            {
                // One mote every 0.03 s, spawned 2.2 to 3.2 units out; speed = dist / 0.3, so a
                // mote at 3 units moves at about 10 units/s.
                _nextMote = Time.time + 0.03f;
                float ang = UnityEngine.Random.Range(0f, 6.28f);
                float dist = UnityEngine.Random.Range(2.2f, DragRadius);
                var src = c + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * dist;
                var inward = (c - src).normalized;
                var sideways = new Vector2(-inward.y, inward.x);
                float speed = dist / 0.3f;
                Spark.Emit(src, inward * 0.8f + sideways * 0.45f,
                    new Color(0.9f, 0.75f, 1f, 1f), 0.05f, speed * 0.9f, speed, 0.22f, 0.28f, 0.045f);
            }

            if (Time.time >= _nextScan)
            {
                _nextScan = Time.time + 0.1f;
                // A scene-wide search, limited to every 0.1 s; between scans the cached array can
                // contain destroyed objects, hence the null check below.
                _nearby = Object.FindObjectsOfType<MoveTransform>();
            }

            foreach (var m in _nearby)
            {
                if (m == null || m == _self || _heldSet.Contains(m)) continue;
                // Other holes are left alone.
                if (m.GetComponent<BlackHoleOrb>() != null) continue;
                var to = c - (Vector2)m.transform.position;
                float d = to.magnitude;
                if (d > PullRadius) continue;
                // Recorded only once, so later frames cannot overwrite the entry speed.
                if (!_speedSeen.ContainsKey(m)) _speedSeen[m] = ((Vector2)m.velocity).magnitude;
                // Once MaxHeld objects are held, further objects are only pulled, never captured.
                if (d <= SwallowRadius && _held.Count < MaxHeld)
                {
                    // It hangs at the point and keeps the speed it carried in, so it leaves
                    // at that speed when the hole lets it go.
                    float heldSpeed = Mathf.Max(30f, Mathf.Max(((Vector2)m.velocity).magnitude, _speedSeen.ContainsKey(m) ? _speedSeen[m] : 0f));
                    var h = new Held { Move = m, Speed = heldSpeed, Scale = m.transform.localScale };
                    _held.Add(h); _heldSet.Add(m);
                    // Zero scale hides the object while it stays on the point.
                    m.transform.localScale = Vector3.zero;
                    Sfx.Play(Sfx.HoleSwallow, 0.35f);
                    continue;
                }
                // With d = 3 and dt = 0.016, k = 0.5: velocity loses 2.4 percent and gains 3.2
                // units/s toward the centre.
                float k = 1f - d / PullRadius;
                m.velocity = m.velocity * (1f - Mathf.Clamp01(3f * k * Time.deltaTime));
                // The 0.2 floor keeps the direction vector from blowing up when an object sits
                // almost on the centre.
                m.velocity += (Vector3)(to / Mathf.Max(0.2f, d) * (Pull * k) * Time.deltaTime);
            }

            // The swallowed things are kept on the point, motionless, until the collapse.
            foreach (var h in _held)
            {
                if (h.Move == null) continue;
                h.Move.transform.position = new Vector3(c.x, c.y, h.Move.transform.position.z);
                h.Move.velocity = Vector3.zero;
            }

            Drag(c);
        }

        void Drag(Vector2 c)
        {
            if (_owner == null || PlayerManager.instance == null || PlayerManager.instance.players == null) return;
            // The 0.05 cap keeps a long frame from snapping the player; at 60 fps the blend factor
            // 12 * dt is 0.2.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            var holeVel = _self != null ? (Vector2)_self.velocity : Vector2.zero;
            foreach (var target in PlayerManager.instance.players)
            {
                if (!Util.Alive(target)) continue;
                if (!Util.IsEnemy(_owner, target)) continue;

                var to = c - (Vector2)target.transform.position;
                if (to.magnitude > DragRadius) continue;

                if (!_dragged.Contains(target.playerID))
                {
                    _dragged.Add(target.playerID);
                    Perks.Sparks(target.transform.position, to.normalized,
                        new Color(0.85f, 0.65f, 1f, 1f), 50f, 4f, 9f, 6, 0.35f, 0.08f, 0f);
                }
                // The flag is set for every enemy in range on each client, but velocity is written
                // only for players controlled here.
                DraggedUntil[target.playerID] = Time.time + 0.12f;
                if (!Util.IsMine(target)) continue;

                // Follow the hole's own motion and pull toward its centre, so the victim
                // visibly chases the hole.
                var desired = holeVel + to * DragSpring;
                var current = Motion.Velocity(target);
                Motion.SetVelocity(target, Vector2.Lerp(current, desired, Mathf.Clamp01(12f * dt)));
                // Resetting the grounded timer stops ground movement from overwriting the
                // horizontal pull right away.
                Motion.Grounded(target);
            }
        }

        void Slam(Vector2 c)
        {
            // Does nothing unless this orb dragged at least one player.
            if (_owner == null || _dragged.Count == 0 || PlayerManager.instance == null) return;
            var holeVel = _self != null ? (Vector2)_self.velocity : Vector2.zero;
            float total = Util.BulletDamage(Util.GunOf(_owner)) * SlamShare;

            foreach (var target in PlayerManager.instance.players)
            {
                if (!Util.Alive(target)) continue;
                if (!_dragged.Contains(target.playerID)) continue;
                // The reach is 1.5 * 3.2 = 4.8, a little wider than the drag range, for players
                // moving at the last moment.
                if ((((Vector2)target.transform.position) - c).magnitude > DragRadius * 1.5f) continue;

                DraggedUntil.Remove(target.playerID);
                Fx.Burst(target.transform.position, 1.6f, new Color(0.8f, 0.5f, 1f, 0.9f));
                // Every client shows the burst; only the authority applies damage and push. The
                // push follows the hole's motion when its speed is above 1, otherwise it points
                // away from the centre.
                if (Util.IsAuthority())
                {
                    Util.Damage(target, total, c, _owner);
                    var dir = holeVel.sqrMagnitude > 1f ? holeVel.normalized
                        : ((Vector2)target.transform.position - c).normalized;
                    Util.Push(target, dir * 2500f, 0.3f);
                }
            }
            _dragged.Clear();
        }

        internal void Collapse()
        {
            // Guards against a second run from OnDestroy after a timed collapse.
            if (_collapsed) return;
            _collapsed = true;

            var c = (Vector2)transform.position;
            // Slam runs before release, while _dragged still holds this orb's victims.
            Slam(c);

            // Everything the hole was holding leaves radially at the carried speed and keeps it.
            // The direction is a hash of the collapse site rather than the clock, so it is the
            // same answer on every client. Each thing is flung along its own bearing, evenly
            // spread, so a group leaves as a fan rather than one clump.
            int live = 0;
            foreach (var h in _held) if (h.Move != null) live++;
            int placed = 0;
            // For c = (2, 1) the offset is 74 + 11 = 85 degrees; 4 live objects then leave at 85,
            // 175, 265 and 355 degrees.
            float offset = (c.x * 37f + c.y * 11f) % 360f;
            foreach (var h in _held)
            {
                if (h.Move == null) continue;
                float a = (offset + 360f * placed / Mathf.Max(1, live)) * Mathf.Deg2Rad;
                var dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                // Placed 0.9 units out along its bearing; Update has stopped, so the object is not
                // captured again.
                h.Move.transform.position = new Vector3(c.x + dir.x * 0.9f, c.y + dir.y * 0.9f,
                    h.Move.transform.position.z);
                h.Move.transform.localScale = h.Scale;
                h.Move.velocity = dir * h.Speed;
                placed++;
            }
            _held.Clear(); _heldSet.Clear();

            Fx.Burst(c, 1.2f, new Color(1f, 0.95f, 1f, 1f));
            Fx.Burst(c, 2.6f, new Color(0.75f, 0.45f, 1f, 0.9f));
            Fx.Burst(c, 4.0f, new Color(0.6f, 0.3f, 1f, 0.45f));
            // 18 sparks fired from the centre.
            for (int i = 0; i < 18; i++)
                Spark.Emit(c, Vector2.up,
                    new Color(0.9f, 0.7f, 1f, 1f), 3.14f, 10f, 24f, 0.2f, 0.45f, 0.06f);
            Sfx.Play(Sfx.HoleCollapse, 0.7f);

            // The maw goes and the head stops doing anything at the point.
            transform.localScale = Vector3.zero;
            var ph = GetComponent<ProjectileHit>();
            // The bullet head stays alive but deals no damage and stops moving.
            if (ph != null) ph.dealDamageMultiplierr = 0f;
            if (_self != null) _self.velocity = Vector3.zero;
            if (_fx != null) Object.Destroy(_fx);
            _fx = null;
        }

        /// <summary>
        /// A bullet destroyed before Life runs out still collapses, so held objects are released
        /// and the sprite object is removed.
        /// </summary>
        void OnDestroy() { if (!_collapsed) Collapse(); if (_fx != null) Object.Destroy(_fx); }
    }
}
