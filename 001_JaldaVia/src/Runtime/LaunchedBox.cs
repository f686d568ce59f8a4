/*
 * Flies a crate under its own gravity, damages enemies it sweeps past, and parks it where it meets
 * terrain. Hits play effects on every peer, but damage, payloads, pushes and the landing RPC come
 * only from the shooter's copy. Other peers land their copy themselves four seconds after launch
 * if no landing has arrived. A landed crate enables its collider and crumbles after Life seconds.
 * The static Live list backs the per-owner cap, the lookup by owner and id, and the round-wide
 * clear.
 */
using UnityEngine;
using System.Collections.Generic;
using UnboundLib;
using JaldaVia.Core;

namespace JaldaVia.Runtime
{
    /// <summary>
    /// A card shot turned into a physical crate: it flies, falls, and only settles once it has
    /// actually touched terrain. Instantiated identically by every peer; the shooter's copy is the
    /// authoritative one and reports back where it settled.
    /// </summary>
    internal sealed class LaunchedBox : MonoBehaviour
    {
        /// <summary>
        /// Base launch speed in units per second, before SpeedFor's gun scaling.
        /// </summary>
        internal const float Speed = 24f;
        internal const float Gravity = 25f;
        internal const float BaseSize = 1.4f;
        /// <summary>
        /// Seconds a landed crate stays before crumbling.
        /// </summary>
        internal const float Life = 10f;
        internal const float Cooldown = 0.9f;
        internal const float SpreadDeg = 7f;
        internal const int MaxPerShot = 8;
        /// <summary>
        /// Live crates one owner may have; Launch crumbles the oldest ones to stay under it.
        /// </summary>
        internal const int CapPerPlayer = 12;

        internal Player Owner;
        internal int OwnerId;
        internal int Id;
        internal float Damage;
        internal float Size;
        internal bool Landed;
        internal Vector2 _vel;
        private float _landedAt;
        internal float _launched;
        internal bool _awaitingLand;
        internal BoxCollider2D _collider;
        internal SpriteRenderer _sr;
        /// <summary>
        /// Each enemy is hit at most once per crate.
        /// </summary>
        internal readonly HashSet<int> _hitPlayers = new HashSet<int>();
        internal static readonly List<LaunchedBox> Live = new List<LaunchedBox>();

        private static Sprite _crate;
        /// <summary>
        /// Built once: 32 by 32 pixels at 32 pixels per unit, so the sprite is one unit square and
        /// Size scales it directly; a three-pixel dark border, two diagonal braces and darker grain
        /// every eighth row.
        /// </summary>
        private static Sprite Crate
        {
            get
            {
                if (_crate != null) return _crate;
                Texture2D t = new Texture2D(32, 32, TextureFormat.RGBA32, false);
                Color wood = new Color(0.72f, 0.5f, 0.26f, 1f);
                Color dark = new Color(0.42f, 0.27f, 0.12f, 1f);
                for (int y = 0; y < 32; y++)
                    for (int x = 0; x < 32; x++)
                    {
                        bool border = x < 3 || y < 3 || x > 28 || y > 28;
                        bool brace = Mathf.Abs(x - y) < 2 || Mathf.Abs(x - (31 - y)) < 2;
                        bool grain = y % 8 == 0;
                        t.SetPixel(x, y, border || brace ? dark : (grain ? Color.Lerp(wood, dark, 0.4f) : wood));
                    }
                t.Apply();
                // Kept across scene loads because the cached sprite outlives any one scene.
                Object.DontDestroyOnLoad(t);
                _crate = Sprite.Create(t, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 32f);
                return _crate;
            }
        }

        internal static int CountFor(Gun gun)
        {
            // A null gun gives one crate; otherwise numberOfProjectiles is clamped to 1..8.
            return gun == null ? 1 : Mathf.Clamp(gun.numberOfProjectiles, 1, MaxPerShot);
        }

        internal static float SpeedFor(Gun gun)
        {
            // Range 7.2 to 72 units per second.
            return Speed * (gun == null ? 1f : Mathf.Clamp(gun.projectileSpeed, 0.3f, 3f));
        }

        internal static float SizeFor(Gun gun, float chargeMult)
        {
            // Trace: charge 1, one crate and 3 max ammo give 1.4; charge 2 gives 2.1; four crates
            // halve it; 12 max ammo multiplies it by 0.5. Ammo under 3 never enlarges it because
            // of the clamp at 1, and the result never drops below 0.35.
            float s = BaseSize * (1f + 0.5f * (chargeMult - 1f));
            s /= Mathf.Sqrt(CountFor(gun));
            int cap = 3;
            // Falls back to 3 rounds if no GunAmmo is found or the lookup throws.
            try { GunAmmo ga = gun == null ? null : gun.GetComponentInChildren<GunAmmo>(true); if (ga != null) cap = Mathf.Max(1, ga.maxAmmo); }
            catch { }
            s *= Mathf.Clamp(Mathf.Sqrt(3f / cap), 0.4f, 1f);
            return Mathf.Max(0.35f, s);
        }

        internal static void Launch(Player owner, int id, Vector2 origin, Vector2 vel, float damage, float size)
        {
            if (owner == null) return;
            int mine = 0;
            // Counts this owner's crates, then crumbles them in list order, oldest first, until
            // the count is below the cap.
            for (int i = 0; i < Live.Count; i++) if (Live[i] != null && Live[i].OwnerId == owner.playerID) mine++;
            for (int i = 0; i < Live.Count && mine >= CapPerPlayer; i++)
            {
                LaunchedBox b = Live[i];
                if (b == null || b.OwnerId != owner.playerID) continue;
                b.Crumble();
                mine--;
                // Crumble removes the crate from Live and shifts later ones down, so the index
                // steps back to read the same slot again.
                i--;
            }
            GameObject go = new GameObject("CGC_Box");
            go.transform.position = origin;
            go.layer = 0;
            LaunchedBox lb = go.AddComponent<LaunchedBox>();
            lb.Init(owner, id, vel, damage, size);
        }

        private void Init(Player owner, int id, Vector2 vel, float damage, float size)
        {
            Owner = owner;
            OwnerId = owner.playerID;
            Id = id;
            Damage = damage;
            Size = size;
            _vel = vel;
            _launched = Time.time;
            Live.Add(this);
            // The sprite is a child, so it can spin in flight while the root and its collider stay
            // unrotated.
            _sr = Fx.MakeSprite("crate", Crate, Color.white, 5);
            _sr.transform.SetParent(transform, false);
            _sr.transform.localScale = Vector3.one * Size;
            _collider = gameObject.AddComponent<BoxCollider2D>();
            _collider.size = new Vector2(Size, Size);
            // The collider stays off during flight and is enabled by Land.
            _collider.enabled = false;
            Sfx.GunShot(owner);
            Sfx.Play(Sfx.BoxLaunch, 0.55f);
        }

        private void OnDestroy()
        {
            Live.Remove(this);
        }

        private void Update()
        {
            float now = Time.time;
            if (Landed)
            {
                if (now - _landedAt > Life) Crumble();
                return;
            }
            // A crate whose owner has gone crumbles at once.
            if (Owner == null) { Crumble(); return; }
            _vel += Vector2.down * LaunchedBox.Gravity * Time.deltaTime;
            Vector2 prev = transform.position;
            Vector2 step = _vel * Time.deltaTime;
            // Spin direction follows horizontal travel, at 240 degrees per second.
            _sr.transform.Rotate(0f, 0f, -Mathf.Sign(_vel.x) * 240f * Time.deltaTime);
            bool mine = Util.IsMine(Owner);
            if (PlayerManager.instance != null)
            {
                foreach (Player p in PlayerManager.instance.players)
                {
                    if (!Util.Alive(p) || p == Owner || !Util.IsEnemy(Owner, p)) continue;
                    if (_hitPlayers.Contains(p.playerID)) continue;
                    Vector2 pp = p.transform.position;
                    // Tests the enemy's position against this frame's travel segment, so a fast
                    // crate cannot skip past; with Size 1.4 the reach is 1.3 units.
                    if (DistToSegment(pp, prev, prev + step) > Size * 0.5f + 0.6f) continue;
                    _hitPlayers.Add(p.playerID);
                    Sfx.GameHit(Owner, p, prev);
                    Fx.Burst(pp, 1.2f, new Color(0.85f, 0.65f, 0.35f, 0.9f));
                    // Effects play on every peer; damage, payloads and knockback happen only on
                    // the shooter's copy, once per enemy.
                    if (mine)
                    {
                        Util.Damage(p, Damage, prev, Owner);
                        Payload.OnRayPlayer(Owner, Loadout.Of(Owner), p, Damage, false);
                        Vector2 dir = _vel.sqrMagnitude > 0.01f ? _vel.normalized : Vector2.right;
                        // Knockback goes along the travel direction tilted upward and scales with
                        // the square root of relative size: a 2.8 crate pushes about 1.41 times as
                        // hard.
                        Util.Push(p, (dir + Vector2.up * 0.35f).normalized * 5500f * Mathf.Sqrt(Size / BaseSize), 0.5f);
                    }
                }
            }
            if (!_awaitingLand)
            {
                // Ray length adds half the crate size so the crate stops with its face against the
                // surface rather than its centre; its own collider and players are ignored.
                RaycastHit2D hit = Physics2D.Raycast(prev, step.normalized, step.magnitude + Size * 0.5f, Util.GroundMask);
                if (hit && hit.collider != null && hit.collider != _collider && Util.PlayerFromCollider(hit.collider) == null)
                {
                    // The centre is placed half a size plus a small gap off the surface, along its
                    // normal.
                    Vector2 rest = hit.point + hit.normal * (Size * 0.5f + 0.01f);
                    // Every peer parks at its own resting point and stays unlanded until Land is
                    // called. The shooter's copy reports its resting point.
                    _awaitingLand = true;
                    transform.position = rest;
                    if (mine)
                    {
                        NetworkingManager.RPC(typeof(Net), "RPCA_BoxLand", OwnerId, Id, rest.x, rest.y);
                        // Terrain payloads run only for the shooter.
                        Payload.OnRayTerrain(Owner, Loadout.Of(Owner), hit.point, hit.normal, _vel.normalized, Damage, new RayTimers(), false);
                    }
                    return;
                }
                // Crates falling below y -250 without touching terrain are discarded.
                if (prev.y + step.y < -250f) { Crumble(); return; }
                transform.position = prev + step;
            }
            // Fallback for other peers: if no landing arrives within 4 s of launch, the crate
            // lands where it is parked.
            if (!mine && _awaitingLand && now - _launched > 4f) Land(transform.position);
        }

        internal void Land(Vector2 at)
        {
            // Repeat calls do nothing, so both the RPC and the local fallback can arrive.
            if (Landed) return;
            Landed = true;
            _awaitingLand = false;
            _landedAt = Time.time;
            transform.position = at;
            _sr.transform.rotation = Quaternion.Euler(0f, 0f, 0f);
            _collider.enabled = true;
            // Two sparks at the crate's bottom edge.
            Spark.Emit(at + Vector2.down * Size * 0.5f, Vector2.up, new Color(0.9f, 0.75f, 0.5f, 1f));
            Spark.Emit(at + Vector2.down * Size * 0.5f, Vector2.up, new Color(0.9f, 0.75f, 0.5f, 1f));
            Sfx.Play(Sfx.BoxLand, 0.6f);
        }

        internal void Crumble()
        {
            Vector2 at = transform.position;
            for (int i = 0; i < 8; i++) Spark.Emit(at, Vector2.up, new Color(0.7f, 0.5f, 0.28f, 1f), Mathf.PI, 3f, 9f, 0.4f, 0.8f, 0.16f, 30f);
            Sfx.Play(Sfx.BoxCrumble, 0.5f);
            Live.Remove(this);
            Object.Destroy(gameObject);
        }

        internal static LaunchedBox Find(int ownerId, int id)
        {
            for (int i = 0; i < Live.Count; i++)
            {
                LaunchedBox b = Live[i];
                if (b != null && b.OwnerId == ownerId && b.Id == id) return b;
            }
            return null;
        }

        internal static void ClearAll()
        {
            // Iterates a copy; Destroy takes effect later in the frame, so the list is cleared
            // here directly.
            foreach (LaunchedBox b in Live.ToArray()) if (b != null) Object.Destroy(b.gameObject);
            Live.Clear();
        }

        private static float DistToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            // Projects p onto segment ab, clamped to its ends; a zero-length segment measures to
            // a. E.g. p (1,1), a (0,0), b (2,0) gives t 0.5 and distance 1.
            float t = ab.sqrMagnitude < 1e-6f ? 0f : Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return (p - (a + ab * t)).magnitude;
        }
    }
}
