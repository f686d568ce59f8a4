/*
 * Runs one harpoon per player as a three-state machine (Idle, Flying, Attached) held on a
 * component that Ensure adds on demand. The owner's client makes every decision (launch in
 * OwnerLaunch, hit or wall contact and release in Update) and sends each one as a
 * NetworkingManager RPC. Fire, Attach and End are the per-client steps that switch state and reset
 * the shared fields. Between an owner's contact and the arriving attach, _awaiting holds the head
 * still and stops a second detection. Drawing reuses a pool of rope sprites and one head sprite;
 * End only hides them and OnDestroy destroys them.
 */
namespace JaldaVia.Runtime
{
    using System.Collections.Generic;
    using System.Reflection;
    using HarmonyLib;
    using UnityEngine;
    using UnboundLib;

    // Harpoon: fire launches an arrow that flies under gravity. On the owner's
    // client, the first enemy on its path takes 35% of the gun's damage and is
    // latched; otherwise it latches onto the first wall it meets. While Block
    // is held the owner reels: a latched player is pulled toward the owner,
    // a wall pulls the owner toward it. Launch, attach and release go out as
    // RPCs so every client draws the same line.
    internal sealed class HarpoonLine : MonoBehaviour
    {
        /// <summary>
        /// Base head speed in world units per second; Fire multiplies it by the clamped multiplier,
        /// so a multiplier of 2 gives 96.
        /// </summary>
        internal const float Speed = 48f;
        internal const float MaxFlight = 0.6f;   // 28.8 units at base speed
        /// <summary>
        /// Downward acceleration added to the velocity every frame, in units per second squared.
        /// </summary>
        internal const float Drop = 12f;
        /// <summary>
        /// Seconds DrawAttached takes to ease the rope from its captured flight shape to a straight
        /// line.
        /// </summary>
        internal const float TightenTime = 0.18f;
        /// <summary>
        /// Push strength for each reel tick, scaled by _speedMult; ticks run every 0.1 s while the
        /// line is held.
        /// </summary>
        internal const float ReelForce = 1400f;
        /// <summary>
        /// Share of the gun's bullet damage dealt to the first enemy struck; a 50-damage gun deals
        /// 17.5.
        /// </summary>
        internal const float HitMultiplier = 0.35f;
        internal const float MaxReel = 8f;
        private enum State { Idle, Flying, Attached }

        private Player _player;
        private State _state;
        private Vector2 _head;
        private Vector2 _vel;
        private float _launched;
        private float _attachedAt;
        private float _nextTrail;
        private float _nextReel;
        private bool _awaiting;          // detection sent, center hasn't answered
        private Player _target;
        private Vector2 _anchor;
        private readonly List<Vector2> _trail = new List<Vector2>();
        /// <summary>
        /// Rope shape captured at attach time, which DrawAttached blends from toward a straight
        /// line.
        /// </summary>
        private readonly List<Vector2> _ropeAtAttach = new List<Vector2>();
        private readonly List<SpriteRenderer> _rope = new List<SpriteRenderer>();
        private SpriteRenderer _headSr;
        private AudioSource _reel;
        private static Sprite _arrow;
        /// <summary>
        /// Launch speed multiplier, kept in 0.3 to 4 by Fire and reused to scale reel force.
        /// </summary>
        private float _speedMult = 1f;
        private float _endedAt = -10f;   // when the line last let go, for EdgeImmune

        // A harpooned player is never clawed off the map at the edge - while
        // busy, and for a second after, so the yank home isn't cut either.
        internal static bool EdgeImmune(Player p)
        {
            if (p == null) { return false; }
            var line = p.GetComponent<HarpoonLine>();
            // _endedAt starts at -10, so a player whose line never ran gets false here.
            return line != null && (line.Busy || Time.time - line._endedAt < 1f);
        }
        internal bool Busy => _state != State.Idle;
        internal bool IsAttached => _state == State.Attached;
        internal Player Target => _target;
        internal float SpeedMult => _speedMult;

        private static Sprite Arrow
        {
            get
            {
                // The arrow texture is built once and cached in a static; DontDestroyOnLoad keeps
                // it across scene loads.
                if (_arrow != null) { return _arrow; }
                const int w = 48, h = 32;
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        float along = x / (float)(w - 1);                  // nose -> tip
                        // across is 0 on the middle row and 1 on the top and bottom rows; it is
                        // mirrored, so every shape below is drawn on both sides.
                        float across = Mathf.Abs(y - (h - 1) / 2f) / ((h - 1) / 2f);
                        // The head is a wedge that starts at along 0.45, where it fills across
                        // below 0.9, and narrows to zero width at the right edge.
                        bool head = along > 0.45f && across < (1f - along) / 0.55f * 0.9f;
                        // Barbs sit outside the head band, spanning across 0.55 to 0.95 at along
                        // 0.3 and closing to nothing at along 0.55.
                        bool barbL = along > 0.3f && along < 0.55f
                            && across > 0.55f && across < 0.55f + (0.55f - along) * 1.6f;
                        bool shaft = along <= 0.5f && across < 0.16f;
                        var c = Color.clear;
                        if (shaft) { c = new Color(0.55f, 0.42f, 0.28f, 1f); }
                        // Metal colour is assigned after the shaft colour, so it wins wherever
                        // they overlap.
                        if (head || barbL) { c = new Color(0.82f, 0.85f, 0.92f, 1f); }
                        tex.SetPixel(x, y, c);
                    }
                }
                tex.Apply();
                UnityEngine.Object.DontDestroyOnLoad(tex);
                // Pixels-per-unit is 48, so the 48 px width is one world unit at scale
                // 1. The pivot sits inside the head, so the head lands on the hit point.
                _arrow = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.75f, 0.5f), 48f);
                return _arrow;
            }
        }

        internal static HarpoonLine Ensure(Player p)
        {
            if (p == null) { return null; }
            var line = p.GetComponent<HarpoonLine>();
            // Safe to call repeatedly: an existing component is returned instead of a second one
            // being added.
            if (line == null) { line = p.gameObject.AddComponent<HarpoonLine>(); }
            return line;
        }

        private void Awake() { _player = GetComponent<Player>(); }

        // Owner-side: broadcast the launch so every client fires the visual.
        internal static void OwnerLaunch(Player p)
        {
            var line = Ensure(p);
            // Busy blocks a new launch while a line is flying or attached.
            if (line == null || line.Busy || !Util.Alive(p)) { return; }
            var gun = Util.GunOf(p);
            if (gun == null) { return; }
            var origin = Util.Muzzle(gun);
            var dir = Util.AimDirection(gun);
            // Clamped to the same range Fire uses, so every client scales the flight the same way.
            var speed = Mathf.Clamp(gun.projectileSpeed, 0.3f, 4f);
            NetworkingManager.RPC(typeof(Net), nameof(Net.RPCA_HarpoonFire),
                p.playerID, origin.x, origin.y, dir.x, dir.y, speed);
        }

        // Every client: start the flight
        internal void Fire(Vector2 origin, Vector2 dir, float speedMult)
        {
            // Clearing any previous line first lets Fire act as a restart; End stamps _endedAt
            // only if that line was active.
            End();
            _speedMult = Mathf.Clamp(speedMult, 0.3f, 4f);
            _state = State.Flying;
            _head = origin;
            // dir is normalized, so only its direction matters; base speed 48 at multiplier 0.5
            // gives a launch speed of 24.
            _vel = dir.normalized * Speed * _speedMult;
            _launched = Time.time;
            _awaiting = false;
            _trail.Clear();
            _trail.Add(origin);
            _nextTrail = Time.time + 0.02f;
            // Resets the fallback release timer that Update arms when Block can't be read.
            _fallbackRelease = -1f;
            Sfx.GunShot(_player);
            Sfx.Play(Sfx.HarpoonLaunch, 0.5f);
        }

        internal void Attach(int targetId, Vector2 point)
        {
            // An attach that arrives after the line has already ended is ignored.
            if (_state == State.Idle) { return; }
            // A negative id means a wall hit; _target stays null, so Update reels the owner toward
            // the anchor instead.
            _target = targetId >= 0 ? Util.PlayerById(targetId) : null;
            _anchor = point;
            _head = point;
            _state = State.Attached;
            _attachedAt = Time.time;
            _nextReel = Time.time;
            _awaiting = false;
            _ropeAtAttach.Clear();
            // The rope path runs from the muzzle through the flight trail to the hit point,
            // resampled to RopePoints even points for the tighten animation.
            var path = new List<Vector2>();
            var gun = Util.GunOf(_player);
            path.Add(gun != null ? Util.Muzzle(gun) : (Vector2)transform.position);
            path.AddRange(_trail);
            path.Add(point);
            Resample(path, RopePoints, _ropeAtAttach);
            Sfx.Play(Sfx.HarpoonThunk, 0.7f);
            if (_target != null) { Sfx.GameHit(_player, _target, point); }
            // Any failure in reel audio setup is swallowed so the attach still completes.
            try
            {
                if (_reel == null)
                {
                    _reel = Sfx.MakeSource(transform, "CGC_HarpoonReel");
                    _reel.clip = Sfx.Reel;
                    _reel.loop = true;
                    _reel.volume = 0.3f;
                }
                _reel.Play();
            }
            catch { }
        }

        internal void End()
        {
            if (_state != State.Idle) { _endedAt = Time.time; }
            _state = State.Idle;
            _target = null;
            _awaiting = false;
            try { if (_reel != null) { _reel.Stop(); } } catch { }
            Hide();
        }

        private void OnDisable() { End(); }
        /// <summary>
        /// OnDisable only hides the visuals; OnDestroy also destroys the pooled rope and head
        /// sprites.
        /// </summary>
        private void OnDestroy() { End(); Clear(); }

        // Block, read off the PlayerActions game field.
        internal static bool? BlockHeld(Player p)
        {
            try
            {
                // A null result means input couldn't be read, and Update then falls back to a
                // timed release.
                if (p == null || p.data == null || p.data.playerActions == null) { return null; }
                // The reflection lookup runs only once; if the field or property isn't found, the
                // nulls stay cached and every later call returns null.
                if (!_inputResolved)
                {
                    _inputResolved = true;
                    _blockField = AccessTools.Field(typeof(PlayerActions), "Block");
                    if (_blockField != null) { _isPressed = AccessTools.Property(_blockField.FieldType, "IsPressed"); }
                }
                if (_blockField == null || _isPressed == null) { return null; }
                var action = _blockField.GetValue(p.data.playerActions);
                if (action == null) { return null; }
                return (bool)_isPressed.GetValue(action, null);
            }
            catch { return null; }
        }
        private static FieldInfo _blockField;
        private static PropertyInfo _isPressed;
        private static bool _inputResolved;

        private float _fallbackRelease = -1f;

        private void Update()
        {
            if (_state == State.Idle) { return; }
            if (!Util.Alive(_player)) { End(); return; }
            var mine = Util.IsMine(_player);
            var now = Time.time;

            if (_state == State.Flying)
            {
                // Gravity updates the velocity before the step is taken, so each frame's step
                // already includes that frame's drop.
                _vel += Vector2.down * Drop * Time.deltaTime;
                var step = _vel * Time.deltaTime;
                // Only the owner detects contacts, and only until one is sent; other clients just
                // animate the flight.
                if (mine && !_awaiting)
                {
                    // At base speed this times out after 0.6 s, about 28.8 units ignoring drop.
                    if (now - _launched > MaxFlight)
                    {
                        Send(nameof(Net.RPCA_HarpoonEnd));
                        return;
                    }
                    // Players are tested before walls, so an enemy in front of a wall on the same
                    // step is the one hit.
                    var hit = FirstPlayerOn(_head, _head + step);
                    if (hit != null)
                    {
                        _awaiting = true;
                        Util.Damage(hit, Util.BulletDamage(Util.GunOf(_player)) * HitMultiplier, _head, _player);
                        // The line latches to the target's centre, not to the point where the head
                        // met it.
                        var hitAt = (Vector2)hit.transform.position;
                        NetworkingManager.RPC(typeof(Net), nameof(Net.RPCA_HarpoonAttach), _player.playerID, hit.playerID, hitAt.x, hitAt.y);
                        return;
                    }
                    else
                    {
                        var ray = Physics2D.Raycast(_head, step.normalized, step.magnitude, Util.GroundMask);
                        // Colliders that belong to a player are skipped, so only ground or walls
                        // count as an anchor.
                        if (ray && ray.collider != null && Util.PlayerFromCollider(ray.collider) == null)
                        {
                            _awaiting = true;
                            NetworkingManager.RPC(typeof(Net), nameof(Net.RPCA_HarpoonAttach), _player.playerID, -1, ray.point.x, ray.point.y);
                            return;
                        }
                    }
                }
                else if (!mine && now - _launched > MaxFlight + 1.5f)
                {
                    End(); // the owner's release never came; let go locally
                    return;
                }
                // While the attach is pending, the head stays at the contact spot instead of
                // flying on.
                if (!_awaiting) { _head += step; }

                if (now >= _nextTrail)
                {
                    _nextTrail = now + 0.02f;
                    _trail.Add(_head);
                    // One sample every 0.02 s with a cap of 60 keeps roughly the last 1.2 s of
                    // flight.
                    if (_trail.Count > 60) { _trail.RemoveAt(0); }
                }
                DrawFlying();
                return;
            }

            // Attached
            if (_target != null)
            {
                if (!Util.Alive(_target))
                {
                    (mine ? (System.Action)(() => Send(nameof(Net.RPCA_HarpoonEnd))) : () => End())();
                    return;
                }
                // The anchor follows the target every frame, so the rope tracks a moving player.
                _anchor = _target.transform.position;
            }
            if (mine)
            {
                var block = BlockHeld(_player);
                // If Block can't be read, the line lets go 1.5 s after the first failed read while
                // attached.
                if (!block.HasValue && _fallbackRelease < 0f) { _fallbackRelease = now + 1.5f; }
                // Release happens when Block is let go, when the fallback time passes, or once the
                // line has been attached for 8 s.
                if ((block.HasValue ? !block.Value : now >= _fallbackRelease) || now - _attachedAt > 8f)
                {
                    Send(nameof(Net.RPCA_HarpoonEnd));
                    return;
                }
                if (now >= _nextReel)
                {
                    // Reeling applies a push ten times a second rather than every frame.
                    _nextReel = now + 0.1f;
                    if (_target != null)
                    {
                        var pull = (Vector2)_player.transform.position - _anchor;
                        // pull points from the target to the owner, with a small upward bias; for
                        // pull (3,0) the push direction is about (0.99,0.15). Within 1.2 units
                        // nothing is pushed.
                        if (pull.magnitude > 1.2f) { Util.Push(_target, (pull.normalized + Vector2.up * 0.15f).normalized * ReelForce * _speedMult, 0.2f); }
                    }
                    else
                    {
                        var yank = _anchor - (Vector2)_player.transform.position;
                        // A wall pulls the owner along the owner-to-anchor vector with a slighter
                        // lift, and only while more than 1 unit away.
                        if (yank.magnitude > 1f) { Util.Push(_player, (yank.normalized + Vector2.up * 0.1f).normalized * ReelForce * _speedMult, 0.2f); }
                    }
                }
            }
            DrawAttached(now);
        }

        private void Send(string rpc) { NetworkingManager.RPC(typeof(Net), rpc, _player.playerID); }

        /// <summary>
        /// Projects each enemy centre onto segment a-b with t clamped to 0..1; within 0.75 units
        /// counts as a hit and the smallest t, nearest a, wins. For a=(0,0), b=(2,0) and an enemy
        /// at (1,0.5): t=0.5, distance 0.5, hit.
        /// </summary>
        private Player FirstPlayerOn(Vector2 a, Vector2 b)
        {
            if (PlayerManager.instance == null) { return null; }
            Player best = null;
            float bestT = float.MaxValue;
            foreach (var p in PlayerManager.instance.players)
            {
                if (p == null || p == _player || !Util.Alive(p) || !Util.IsEnemy(_player, p)) { continue; }
                var c = (Vector2)p.transform.position;
                var seg = b - a;
                // A near-zero segment is treated as the point a.
                float t = seg.sqrMagnitude < 1e-6f ? 0f
                    : Mathf.Clamp01(Vector2.Dot(c - a, seg) / seg.sqrMagnitude);
                if ((c - (a + seg * t)).magnitude > 0.75f) { continue; }
                if (t < bestT) { bestT = t; best = p; }
            }
            return best;
        }

        private Vector2 MuzzleNow()
        {
            var gun = Util.GunOf(_player);
            return gun != null ? Util.Muzzle(gun) : (Vector2)transform.position;
        }

        private void DrawFlying()
        {
            var pts = new List<Vector2>();
            pts.Add(MuzzleNow());
            pts.AddRange(_trail);
            pts.Add(_head);
            var resampled = new List<Vector2>();
            Resample(pts, RopePoints, resampled);
            DrawRope(resampled);
            DrawHead(_head, _vel);
        }

        private void DrawAttached(float now)
        {
            // t runs 0 to 1 over TightenTime, and e = 1-(1-t)^2 eases out: at t=0.5, e=0.75.
            float t = Mathf.Clamp01((now - _attachedAt) / TightenTime);
            float e = 1f - (1f - t) * (1f - t);
            var from = MuzzleNow();
            var to = _anchor;
            var perp = new Vector2(-(to - from).y, (to - from).x);
            perp = perp.normalized;
            var pts = new List<Vector2>(RopePoints);
            for (int i = 0; i < RopePoints; i++)
            {
                float f = i / (float)(RopePoints - 1);
                var straight = Vector2.Lerp(from, to, f);
                // When fewer points were captured than RopePoints, the straight point stands in.
                var sag = i < _ropeAtAttach.Count ? _ropeAtAttach[i] : straight;
                // A sideways wobble that is zero at both rope ends, swings 1.5 cycles during the
                // tighten and fades to zero by t=1.
                float flex = Mathf.Sin(f * Mathf.PI) * Mathf.Sin(t * Mathf.PI * 3f) * (1f - t) * 0.35f;
                pts.Add(Vector2.Lerp(sag, straight, e) + perp * flex);
            }
            DrawRope(pts);
            DrawHead(to, to - from);
        }

        private void DrawRope(List<Vector2> pts)
        {
            // The pool grows to one segment per gap between points; extra segments are kept but
            // deactivated.
            while (_rope.Count < pts.Count - 1) { _rope.Add(Fx.MakeSprite("CGC_Rope", Fx.Pixel, new Color(0.78f, 0.62f, 0.40f, 1f), 6)); }
            for (int i = 0; i < _rope.Count; i++)
            {
                bool on = i < pts.Count - 1;
                _rope[i].gameObject.SetActive(on);
                if (on) { Fx.PlaceLine(_rope[i], pts[i], pts[i + 1], 0.07f); }
            }
        }

        private void DrawHead(Vector2 at, Vector2 dir)
        {
            if (_headSr == null) { _headSr = Fx.MakeSprite("CGC_HarpoonHead", Arrow, Color.white, 7); }
            _headSr.gameObject.SetActive(true);
            _headSr.transform.position = at;
            // A near-zero direction leaves the previous rotation unchanged.
            if (dir.sqrMagnitude > 1e-4f) { _headSr.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg); }
            // At scale 0.6 the 48-pixel arrow spans 0.6 world units.
            _headSr.transform.localScale = Vector3.one * 0.6f;
        }

        private void Hide()
        {
            foreach (var sr in _rope) { if (sr != null) { sr.gameObject.SetActive(false); } }
            if (_headSr != null) { _headSr.gameObject.SetActive(false); }
        }

        private void Clear()
        {
            foreach (var sr in _rope) { if (sr != null) { UnityEngine.Object.Destroy(sr.gameObject); } }
            _rope.Clear();
            if (_headSr != null) { UnityEngine.Object.Destroy(_headSr.gameObject); }
            _headSr = null;
        }

        // Lets go of every harpoon in the scene.
        internal static void ResetAll()
        {
            // End only hides visuals, so pooled sprites survive for the next launch.
            foreach (var l in FindObjectsOfType<HarpoonLine>())
            {
                if (l != null) { l.End(); }
            }
        }

        /// <summary>
        /// Eighteen points give seventeen rope segments.
        /// </summary>
        private const int RopePoints = 18;

        // The flight path, evened out along its length so the wire doesn't pool at the hand
        internal static void Resample(List<Vector2> path, int count, List<Vector2> into)
        {
            into.Clear();
            if (path.Count == 0) { return; }
            float total = 0f;
            for (int i = 1; i < path.Count; i++) { total += (path[i] - path[i - 1]).magnitude; }
            // A path with no length yields count copies of its first point.
            if (total < 1e-4f)
            {
                for (int i = 0; i < count; i++) { into.Add(path[0]); }
                return;
            }
            int seg = 1;
            float segStart = 0f;
            for (int i = 0; i < count; i++)
            {
                // Targets are evenly spaced arc lengths: a path 17 units long with count 18 gives
                // 0, 1, ..., 17.
                float at = total * i / (count - 1);
                // Targets only increase, so the segment walk moves forward and never restarts from
                // the start of the path.
                while (seg < path.Count - 1 && segStart + (path[seg] - path[seg - 1]).magnitude < at)
                {
                    segStart += (path[seg] - path[seg - 1]).magnitude;
                    seg++;
                }
                float len = (path[seg] - path[seg - 1]).magnitude;
                // A zero-length segment contributes its start point.
                float f = len < 1e-5f ? 0f : Mathf.Clamp01((at - segStart) / len);
                into.Add(Vector2.Lerp(path[seg - 1], path[seg], f));
            }
        }
    }
}
