/*
 * Lets a player drive the nearest networked physics object, or a self-moving ghost crate when none
 * is in reach, for four seconds. Begin runs on the summoning client: it picks a target and
 * broadcasts its view id and a spawn point. Show builds one Possession per player and registers it
 * in the static ByOwner map, which Follow, End, ClearAll and Of all read. Only the owner's copy
 * steers, rams enemies and times out; other copies of a ghost ease toward positions passed to
 * Follow. End or ClearAll destroys instances, and OnDestroy drops the map entry only if it still
 * points at that instance.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnboundLib;
using UnityEngine;

namespace JaldaVia.Runtime
{
    // Possession: the owner drives the nearest physics object, or a ghost when there is none,
    // and rams enemies with it hard enough to knock HP off and throw them backwards.
    internal sealed class Possession : MonoBehaviour
    {
        /// <summary>
        /// Force for each push, scaled by the steer direction (length at most 1), and applied no
        /// more than once every 0.08 s.
        /// </summary>
        internal const float Push      = 1800f;
        internal const float GhostSpeed = 16f;
        /// <summary>
        /// Units per second squared: from rest, reaching GhostSpeed takes 16 / 45, about 0.36 s.
        /// </summary>
        internal const float GhostAccel = 45f;
        /// <summary>
        /// Minimum measured speed, in units per second, before Ram checks for victims.
        /// </summary>
        internal const float HitSpeed   = 6f;
        /// <summary>
        /// Used both as the contact distance in Ram and as the ghost crate's size and collider.
        /// </summary>
        internal const float HitRadius  = 1.3f;
        /// <summary>
        /// Seconds before the same victim can be rammed again by this instance.
        /// </summary>
        internal const float HitCooldown = 0.6f;

        private Player _owner;
        private NetworkPhysicsObject _npo;
        private bool _ghost;
        /// <summary>
        /// True only on the owner's client; that copy alone steers, rams and ends the possession.
        /// </summary>
        private bool _mine;
        /// <summary>
        /// Absolute Time.time at which the owner's copy releases.
        /// </summary>
        private float _end;
        private float _nextPush, _nextSync;
        /// <summary>
        /// Ghost velocity, kept by hand because the ghost has no rigidbody.
        /// </summary>
        private Vector2 _vel;
        private Vector2 _lastPos;
        /// <summary>
        /// Latest synced position, used only by non-owner copies of a ghost.
        /// </summary>
        private Vector2 _target;

        private SpriteRenderer _aura, _body, _eyeL, _eyeR;
        private AudioSource _hum;
        /// <summary>
        /// Reflection handles shared by all instances and resolved once; a failed lookup is not
        /// retried.
        /// </summary>
        private static FieldInfo _left, _right, _up, _down;
        private static PropertyInfo _pressed;
        private static bool _inputResolved;

        /// <summary>
        /// The driven object's position when there is one, else this object's own.
        /// </summary>
        internal Vector2 Position => _npo != null ? (Vector2)_npo.transform.position : (Vector2)transform.position;
        internal bool IsGhost => _ghost;

        // ---------- summon ----------

        internal static void Begin(Player owner)
        {
            // reach starts at 14 and shrinks to each closer candidate, so objects at 9 then 5
            // units leave the one at 5; ties keep the first found.
            NetworkPhysicsObject body = null;
            float reach = 14f;
            try
            {
                foreach (var n in UnityEngine.Object.FindObjectsOfType<NetworkPhysicsObject>())
                {
                    // Objects without a PhotonView are skipped because only a view id can be sent
                    // to other clients.
                    if (n == null || n.GetComponent<PhotonView>() == null) continue;
                    float d = ((Vector2)n.transform.position - (Vector2)owner.transform.position).magnitude;
                    if (d < reach) { reach = d; body = n; }
                }
            }
            catch { }

            // -1 means no body; Show treats any negative id as the ghost case.
            int viewId = -1;
            if (body != null)
            {
                var pv = body.GetComponent<PhotonView>();
                if (pv != null) viewId = pv.ViewID;
                else body = null;
            }

            // A ghost appears 1.5 units above the owner.
            Vector2 at = body != null ? (Vector2)body.transform.position : (Vector2)owner.transform.position + Vector2.up * 1.5f;
            NetworkingManager.RPC(typeof(Tricks), nameof(Tricks.RPCA_Possess), owner.playerID, viewId, at.x, at.y);
        }

        internal static void Show(Player owner, int viewId, Vector2 at)
        {
            // Ending any earlier possession first keeps at most one per player, so summoning again
            // replaces it.
            End(owner.playerID);

            var go = new GameObject("CGC_Possession");
            go.transform.position = at;
            var p = go.AddComponent<Possession>();
            p._owner = owner;
            p._mine = Util.IsMine(owner);
            // The four-second limit is checked only by the owner's copy, in Update.
            p._end = Time.time + 4f;
            p._lastPos = at;
            p._target = at;

            if (viewId >= 0)
            {
                var pv = PhotonView.Find(viewId);
                if (pv != null) p._npo = pv.GetComponent<NetworkPhysicsObject>();
            }
            // Becomes a ghost when the id is negative, the view is not found, or it has no
            // NetworkPhysicsObject.
            p._ghost = p._npo == null;

            Color c = Util.ColourOf(owner);

            // A glow in the owner's colour, with eyes, around whatever is being driven.
            p._aura = Fx.MakeSprite("aura", Fx.Glow, new Color(c.r, c.g, c.b, 0.55f), 6);
            p._aura.transform.SetParent(go.transform, false);
            p._aura.transform.localScale = Vector3.one * 2.6f;

            if (p._ghost)
            {
                // A crate is used when there is no physics object to drive.
                p._body = Fx.MakeSprite("crate", Fx.Pixel, new Color(0.85f, 0.85f, 0.95f, 0.75f), 7);
                p._body.transform.SetParent(go.transform, false);
                // Sprite scale and collider size both use HitRadius, so the crate looks as large
                // as its contact area.
                p._body.transform.localScale = Vector3.one * HitRadius;
                var col = go.AddComponent<BoxCollider2D>();
                col.size = new Vector2(HitRadius, HitRadius);
                go.layer = 0;
            }
            p._eyeL = Fx.MakeSprite("eye", Fx.Disc, new Color(c.r, c.g, c.b, 1f), 8);
            p._eyeL.transform.SetParent(go.transform, false);
            p._eyeR = Fx.MakeSprite("eye", Fx.Disc, new Color(c.r, c.g, c.b, 1f), 8);
            p._eyeR.transform.SetParent(go.transform, false);

            // Audio set-up is wrapped so a failure there still lets the instance register below.
            try
            {
                p._hum = Sfx.MakeSource(go.transform, "ghost");
                p._hum.clip = Sfx.GhostHum;
                p._hum.loop = true;
                p._hum.volume = 0.3f;
                p._hum.Play();
            }
            catch { }
            // Registered only after the visuals exist, so Follow, End and Of find a complete
            // instance.
            ByOwner[owner.playerID] = p;

            Fx.Burst(at, 2f, c);
            Perks.Sparks(at, Vector2.up, c, 180f, 3f, 8f, 12, 0.5f, 0.06f, -4f);
            Sfx.Play(Sfx.Possess, 0.6f);
        }

        internal static void Follow(int pid, Vector2 at)
        {
            // The owner's copy moves itself, so only other copies take network targets.
            if (ByOwner.TryGetValue(pid, out var p) && p != null && !p._mine) p._target = at;
        }

        internal static void End(int pid)
        {
            // Unknown or already destroyed entries are ignored, so a repeated End does nothing.
            if (!ByOwner.TryGetValue(pid, out var p) || p == null) return;
            // Removed before Destroy, so the check in OnDestroy no longer finds this entry.
            ByOwner.Remove(pid);
            Vector2 at = p.Position;
            Fx.Burst(at, 1.6f, p._owner != null ? Util.ColourOf(p._owner) : Color.white);
            if (p._ghost)
                Perks.Sparks(at, Vector2.up, new Color(0.85f, 0.85f, 0.95f, 1f), 180f, 3f, 8f, 10, 0.4f, 0.08f, 20f);
            Sfx.Play(Sfx.GhostRelease, 0.45f);
            Destroy(p.gameObject);
        }

        // Round teardown: nothing possessed or ghosting survives into the walk-back.
        internal static void ClearAll()
        {
            // Values are copied before Clear so the loop does not walk the map while it is
            // emptied.
            var all = new List<Possession>(ByOwner.Values);
            ByOwner.Clear();
            foreach (var p in all) if (p != null) Destroy(p.gameObject);
        }

        // The ghost a player is driving, if any.
        internal static Possession Of(int pid) => ByOwner.TryGetValue(pid, out var p) ? p : null;

        // ---------- control ----------

        private Vector2 Steer()
        {
            // Builds a direction with each axis in -1..1; a diagonal such as (1, 1) becomes about
            // (0.707, 0.707).
            Vector2 d = Vector2.zero;
            bool axes = false;
            try
            {
                var pa = _owner.data.playerActions;
                if (pa != null)
                {
                    // The reflection lookup runs on the first Steer call of any instance.
                    if (!_inputResolved)
                    {
                        _inputResolved = true;
                        _left = AccessTools.Field(typeof(PlayerActions), "Left");
                        _right = AccessTools.Field(typeof(PlayerActions), "Right");
                        _up = AccessTools.Field(typeof(PlayerActions), "Up");
                        _down = AccessTools.Field(typeof(PlayerActions), "Down");
                        // IsPressed is looked up on the type of the first field found, and used
                        // for all four fields.
                        var sample = _left ?? _right ?? _up ?? _down;
                        if (sample != null) _pressed = AccessTools.Property(sample.FieldType, "IsPressed");
                    }
                    // When these handles exist the keyboard fallback below is skipped, even if no
                    // direction is held.
                    axes = (_left ?? _right ?? _up ?? _down) != null && _pressed != null;
                    if (Pressed(_left, pa)) d.x -= 1f;
                    if (Pressed(_right, pa)) d.x += 1f;
                    if (Pressed(_up, pa)) d.y += 1f;
                    if (Pressed(_down, pa)) d.y -= 1f;
                }
            }
            catch { }

            // The keyboard is a fallback, and only for a player set up for it.
            if (!axes && Controls.KeyboardOk(_owner))
            {
                try
                {
                    if (Extras.Compat.GetKey(KeyCode.A) || Extras.Compat.GetKey(KeyCode.LeftArrow))  d.x -= 1f;
                    if (Extras.Compat.GetKey(KeyCode.D) || Extras.Compat.GetKey(KeyCode.RightArrow)) d.x += 1f;
                    if (Extras.Compat.GetKey(KeyCode.W) || Extras.Compat.GetKey(KeyCode.UpArrow))    d.y += 1f;
                    if (Extras.Compat.GetKey(KeyCode.S) || Extras.Compat.GetKey(KeyCode.DownArrow))  d.y -= 1f;
                }
                catch { }
            }
            // Only diagonals are normalised; a single axis already has length 1.
            return d.sqrMagnitude > 1f ? d.normalized : d;
        }

        private static bool Pressed(FieldInfo f, object acts)
        {
            // A missing field or property reads as not pressed.
            if (f == null || _pressed == null) return false;
            object action = f.GetValue(acts);
            return action != null && (bool)_pressed.GetValue(action, null);
        }

        // ---------- behaviour ----------

        private void Update()
        {
            if (_owner == null) { Destroy(gameObject); return; }
            // The owner's copy announces the release; every copy stops updating until End or
            // ClearAll destroys it.
            if (!_ghost && _npo == null)
            {
                // Whatever was being driven is gone.
                if (_mine) NetworkingManager.RPC(typeof(Tricks), nameof(Tricks.RPCA_Release), _owner.playerID);
                enabled = false;
                return;
            }

            if (_mine)
            {
                Vector2 s = Steer();

                if (_ghost)
                {
                    // Own dynamics, no physics engine: it eases to a stop when you let go.
                    Vector2 want = s * GhostSpeed - _vel;
                    float step = GhostAccel * Time.deltaTime;
                    _vel += want.magnitude <= step ? want : want.normalized * step;
                    transform.position = (Vector2)transform.position + _vel * Time.deltaTime;

                    // Position is sent at most every 0.05 s, about twenty times a second.
                    if (Time.time >= _nextSync)
                    {
                        _nextSync = Time.time + 0.05f;
                        NetworkingManager.RPC(typeof(Tricks), nameof(Tricks.RPCA_GhostAt),
                            _owner.playerID, transform.position.x, transform.position.y);
                    }
                }
                else
                {
                    // The body is only pushed while the player is actually giving a direction.
                    if (Time.time >= _nextPush && s != Vector2.zero)
                    {
                        _nextPush = Time.time + 0.08f;
                        try
                        {
                            // Ownership is requested before each push so the push is applied by
                            // the owner of the object.
                            _npo.RequestOwnership(_owner.data);
                            _npo.BulletPush(s * Push, _npo.transform.position, _owner.data);
                        }
                        catch { }
                    }
                }

                // Ramming runs only on the owner's copy, in both ghost and body mode.
                Ram();
                if (Time.time >= _end)
                {
                    NetworkingManager.RPC(typeof(Tricks), nameof(Tricks.RPCA_Release), _owner.playerID);
                    enabled = false;
                    return;
                }
            }
            else if (_ghost)
            {
                // Follow the owner with a little lag so the ghost reads as a body rather than a cursor.
                transform.position = Vector2.Lerp(transform.position, _target, Mathf.Clamp01(Time.deltaTime * 15f));
            }

            Vector2 pos = Position;
            if (!_ghost) transform.position = pos;           // follow the real object for the shared view

            // The aura pulses.
            float bob = 1f + 0.1f * Mathf.Sin(Time.time * 8f);
            _aura.transform.localScale = Vector3.one * 2.6f * bob;

            // Eyes track the way it is moving — read as a face looking where it's going.
            Vector2 mv = pos - _lastPos;
            // Movement under 0.01 units per frame centres the eyes; otherwise they shift 0.12
            // toward the motion.
            Vector2 look = mv.sqrMagnitude > 0.0001f ? mv.normalized * 0.12f : Vector2.zero;
            _eyeL.transform.localPosition = new Vector3(-0.22f + look.x, 0.12f + look.y, 0f);
            _eyeR.transform.localPosition = new Vector3(0.22f + look.x, 0.12f + look.y, 0f);
            _eyeR.transform.localScale = _eyeL.transform.localScale = Vector3.one * 0.2f;
            _lastPos = pos;
        }

        private void Ram()
        {
            Vector2 pos = Position;

            // Speed comes from how far the thing moved since the last call, per second.
            float dt = Time.time - _ramTime;
            // The first call has no previous sample (_ramTime is 0), so it reports zero speed.
            // Moving 0.5 units in 0.05 s gives 10 units/s, which clears HitSpeed.
            float sp = dt > 0.0001f && _ramTime > 0f ? (pos - _ramPos).magnitude / dt : 0f;
            _ramPos = pos;
            _ramTime = Time.time;
            // Slow movement never rams; missing PlayerManager also stops here.
            if (sp < HitSpeed || PlayerManager.instance == null) return;

            foreach (var v in PlayerManager.instance.players)
            {
                if (!Util.Alive(v) || !Util.IsEnemy(_owner, v)) continue;
                if (((Vector2)v.transform.position - pos).magnitude > HitRadius) continue;
                // Each victim's last hit time is checked so one victim is hit at most once per
                // HitCooldown.
                if (_hitAt.TryGetValue(v.playerID, out float last) && Time.time - last < HitCooldown) continue;
                _hitAt[v.playerID] = Time.time;

                // Damage equals the owner's gun bullet damage.
                Util.Damage(v, Util.BulletDamage(Util.GunOf(_owner)), pos, _owner);
                Vector2 away = ((Vector2)v.transform.position - pos).normalized;
                // Direction is away from the driven thing with a 0.3 upward lift, normalised, then
                // scaled to 6000.
                Util.Push(v, (away + Vector2.up * 0.3f).normalized * 6000f, 0.5f);
                NetworkingManager.RPC(typeof(Tricks), nameof(Tricks.RPCA_Rammed), _owner.playerID, v.playerID);
            }
        }

        /// <summary>
        /// Last ram time per victim playerID, kept per instance, so a new possession starts with no
        /// cooldowns.
        /// </summary>
        private readonly Dictionary<int, float> _hitAt = new Dictionary<int, float>();
        private Vector2 _ramPos;
        private float _ramTime;

        /// <summary>
        /// Plays only effects; a missing owner falls back to white.
        /// </summary>
        internal static void Rammed(Player owner, Player victim)
        {
            if (victim == null) return;
            Fx.Burst(victim.transform.position, 1.5f, owner != null ? Util.ColourOf(owner) : Color.white);
            Sfx.Play(Sfx.GhostSlam, 0.7f);
        }

        private void OnDestroy()
        {
            if (_hum != null) Destroy(_hum.gameObject);
            // A newer possession for the same player, registered by Show after End, keeps its
            // entry.
            if (_owner != null && ByOwner.TryGetValue(_owner.playerID, out var p) && p == this)
                ByOwner.Remove(_owner.playerID);
        }

        /// <summary>
        /// One entry per player id, shared by every instance.
        /// </summary>
        private static readonly Dictionary<int, Possession> ByOwner = new Dictionary<int, Possession>();
    }
}
