/*
 * Spawns and runs short-lived shrapnel objects that fall under gravity, hit players and bounce off
 * ground. Split, Ring and RingPercent each create one GameObject per shard and call Init, which
 * sets the shard's state and builds its two sprites. Each frame, Update ages the shard, tests
 * players along the frame's path, raycasts for ground, and then moves and redraws. Sounds, hit
 * visuals and destruction happen on every client, while damage, chaining and charge spawns happen
 * only where Util.IsAuthority holds. OnDestroy removes the sprites that Init created.
 */
using System;
using JaldaVia.Core;
using UnityEngine;

namespace JaldaVia.Runtime
{
    /// <summary>
    /// A shrapnel shot: flies straight, does a fraction of normal damage, bounces off walls
    /// according to its gun's reflects, then disappears. Ballistic shrapnel still transforms on
    /// hit, so Lightning Arc chains from it too. Never fires further splits (depth one).
    /// </summary>
    internal sealed class Shard : MonoBehaviour
    {
        private Player _owner;
        private float _damage;
        /// <summary>
        /// Spawn time, used for the lifetime check and the owner grace window; a bounce can move it
        /// forward to extend the shard's life.
        /// </summary>
        private float _born;
        private Vector2 _vel;
        private int _bounces;
        private SpriteRenderer _sr;
        private SpriteRenderer _trail;

        private const float Gravity = 30f;
        private const float Life = 2f;
        private const float Spread = 28f;
        private const float OwnerGrace = 0.15f;

        /// <summary>
        /// When true, the owner is never hit; when false, the owner is exempt only for the first
        /// OwnerGrace seconds.
        /// </summary>
        private bool _spareOwner;
        /// <summary>
        /// A positive value switches damage to a share of the target's max health and suppresses
        /// hit effects and charge spawns.
        /// </summary>
        private float _percent;
        /// <summary>Share of the firing gun's real hit that a ballistic shard delivers (for VFX weight).</summary>
        private float Share
        {
            get
            {
                Gun gun = Util.GunOf(_owner);
                float full = gun != null ? Util.BulletDamage(gun) : 0f;
                // Example: a 5-damage shard from a 20-damage gun gives 0.25, and the result is
                // kept within 0.05..1; with no gun or near-zero gun damage it falls back to 0.25.
                if (full > 0.01f) return Mathf.Clamp(_damage / full, 0.05f, 1f);
                return 0.25f;
            }
        }

        /// <summary>Spawn shrapnel radiating evenly in an arc fanned around the parent's velocity.</summary>
        internal static void Split(Player owner, Vector2 at, Vector2 parentVel, float parentDamage)
        {
            int count = 6;
            // A parent moving at speed 1 or less fans around straight up at speed 20 instead.
            Vector2 baseDir = parentVel.sqrMagnitude > 1f ? parentVel : Vector2.up * 20f;
            float baseSpeed = Mathf.Clamp(baseDir.magnitude, 18f, 60f);
            float baseAngle = Mathf.Atan2(baseDir.y, baseDir.x) * Mathf.Rad2Deg;
            // The seed comes only from the spawn point, so the same point always yields the same
            // speed jitter.
            System.Random rng = new System.Random(Mathf.RoundToInt(at.x * 97f) * 7919 +
                                                   Mathf.RoundToInt(at.y * 89f));

            Gun gun = Util.GunOf(owner);
            int reflects = gun != null ? Mathf.Max(0, gun.reflects) : 0;
            for (int i = 0; i < count; i++)
            {
                // With six shards, i/5 steps 0, 0.2 … 1, giving offsets of -28, -16.8, -5.6, 5.6,
                // 16.8 and 28 degrees from the base heading.
                float angle = (baseAngle + Mathf.Lerp(-Spread, Spread,
                    count == 1 ? 0.5f : i / (float)(count - 1))) * Mathf.Deg2Rad;
                Vector2 dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                GameObject go = new GameObject("CGC_Shard");
                go.transform.position = at;
                Shard shard = go.AddComponent<Shard>();
                // Each shard gets a quarter of the parent's damage and 0.9 to 1.05 times the base
                // speed.
                shard.Init(owner, parentDamage * 0.25f,
                    dir * baseSpeed * (0.9f + 0.15f * (float)rng.NextDouble()),
                    reflects);
            }
            Sfx.Play(Sfx.SplitPop, 0.5f);
        }

        // ===================================================================== Black Mark ring

        /// <summary>Spawn the Black Mark's point-blank shrapnel along a fixed set of directions.
        /// Whether these shards may strike their own source is chosen by the caller.</summary>
        internal static void Ring(Player owner, Vector2 at, Vector2[] dirs, float damage,
                                  bool hitsOwner)
        {
            if (owner == null || dirs == null) return;
            Gun gun = Util.GunOf(owner);
            int reflects = gun != null ? Mathf.Max(0, gun.reflects) : 0;
            foreach (Vector2 dir in dirs)
            {
                GameObject go = new GameObject("CGC_Shard");
                go.transform.position = at;
                Shard shard = go.AddComponent<Shard>();
                // Shard speed is always 40 whatever the length of the given direction, and these
                // shards bounce as many times as the gun reflects.
                shard.Init(owner, damage, dir.normalized * 40f, reflects);
                shard._spareOwner = !hitsOwner;
            }
        }

        /// <summary>Percent-HP twin of Ring: the Black Mark's pop fragments, which deal a share of
        /// the target's max health, never bounce and never strike their own source.</summary>
        internal static void RingPercent(Player owner, Vector2 at, Vector2[] dirs, float percent)
        {
            if (owner == null || dirs == null) return;
            foreach (Vector2 dir in dirs)
            {
                GameObject go = new GameObject("CGC_Shard");
                go.transform.position = at;
                Shard shard = go.AddComponent<Shard>();
                // Zero base damage and no bounces; _percent alone decides what a hit deals.
                shard.Init(owner, 0f, dir.normalized * 40f, 0);
                shard._spareOwner = true;
                shard._percent = percent;
            }
        }

        /// <summary>Common setup once the shard has a damage, velocity and bounce budget.</summary>
        private void Init(Player owner, float damage, Vector2 vel, int bounces)
        {
            _owner = owner;
            _damage = damage;
            _vel = vel;
            _bounces = bounces;
            _born = Time.time;
            Gun gun = Util.GunOf(owner);
            // A missing gun or a nearly transparent projectile colour falls back to a fixed warm
            // white.
            Color c = gun != null && gun.projectileColor.a > 0.05f ? gun.projectileColor :
                      new Color(1f, 0.97f, 0.85f, 1f);
            _trail = Fx.MakeSprite("shardTrail", Fx.SoftLine,
                new Color(c.r, c.g, c.b, 0.45f), 5);
            _sr = Fx.MakeSprite("shard", Fx.Pixel, new Color(c.r, c.g, c.b, 1f), 6);
        }

        private void OnDestroy()
        {
            // The sprites are separate objects from MakeSprite, so they are destroyed here with
            // the shard.
            if (_sr != null) Destroy(_sr.gameObject);
            if (_trail != null) Destroy(_trail.gameObject);
        }

        private void Update()
        {
            // The shard expires Life (2) seconds after _born.
            if (Time.time - _born > Life)
            {
                Destroy(gameObject);
                return;
            }

            _vel += Vector2.down * Gravity * Time.deltaTime;

            Vector2 pos = transform.position;
            Vector2 delta = _vel * Time.deltaTime;

            // Player hit (a short look ahead keeps this from being a single-frame overlap test).
            if (PlayerManager.instance != null)
            {
                foreach (Player p in PlayerManager.instance.players)
                {
                    if (!Util.Alive(p) || !Util.CanHurt(_owner, p)) continue;
                    // The owner is skipped entirely for spared shards, and otherwise during the
                    // first 0.15 s so a fresh shard cannot hit its shooter.
                    if (p == _owner && (_spareOwner || Time.time - _born < OwnerGrace)) continue;
                    // A hit counts if the player's centre lies within 0.7 of the segment this
                    // frame will travel, so fast shards cannot skip past a player.
                    if (DistToSegment(p.transform.position, pos, pos + delta) > 0.7f)
                        continue;
                    Sfx.GameHit(_owner, p, pos);
                    if (_percent <= 0f)
                        HitEffects.Spawn(_owner, pos, -_vel.normalized, _vel, p, Share);
                    if (Util.IsAuthority())
                    {
                        // Percent damage has a floor of 1, so 5% of 100 max health deals 5.
                        Util.Damage(p, _percent > 0f
                            ? Mathf.Max(1f, p.data.maxHealth * _percent) : _damage,
                            pos, _owner);
                        if ((Loadout.Of(_owner) & Weapon.LightningArc) != 0)
                        {
                            Player chained = Payload.ChainTarget(_owner, p, p.transform.position);
                            if (chained != null)
                            {
                                // The chained target takes 60% of _damage, which is 0 for percent
                                // shards.
                                Util.Damage(chained, _damage * 0.6f,
                                    p.transform.position, _owner);
                                UnboundLib.NetworkingManager.RPC(typeof(Net), nameof(Net.RPCA_Arc),
                                    p.transform.position.x, p.transform.position.y,
                                    chained.transform.position.x, chained.transform.position.y);
                            }
                        }
                    }
                    // The first player hit ends the shard; later players in the list are not
                    // checked this frame.
                    Destroy(gameObject);
                    return;
                }
            }

            // Wall hit: bounce or stop.
            RaycastHit2D hit = Physics2D.Raycast(pos, delta.normalized, delta.magnitude,
                Util.GroundMask);
            // Colliders that resolve to a player are not treated as walls, and the shard keeps
            // moving.
            if (hit.collider != null && Util.PlayerFromCollider(hit.collider) == null)
            {
                HitEffects.Spawn(_owner, hit.point, hit.normal, _vel, null, Share);
                if (Util.IsAuthority() && _percent <= 0f &&
                    (Loadout.Of(_owner) & (Weapon.Mines | Weapon.RemoteCharges)) != 0)
                {
                    // The charge is given four times the shard's current damage, which for a Split
                    // shard is the parent's damage (5 becomes 20).
                    Net.SendSpawn(HazardKind.Charge, _owner, hit.point, hit.normal, _vel,
                        _damage / 0.25f);
                }
                Spark.Emit(hit.point, hit.normal, new Color(1f, 0.9f, 0.6f, 1f));
                if (_bounces > 0)
                {
                    _bounces--;
                    Gun gun = Util.GunOf(_owner);
                    _vel = Vector2.Reflect(_vel, hit.normal);
                    if (gun != null)
                    {
                        // Bounce multipliers apply only when positive, so a zero on the gun leaves
                        // damage and speed unchanged.
                        if (gun.dmgMOnBounce > 0f) _damage *= gun.dmgMOnBounce;
                        if (gun.speedMOnBounce > 0f) _vel *= gun.speedMOnBounce;
                    }
                    // The shard is pushed 0.05 off the surface so the next raycast does not start
                    // inside the wall.
                    transform.position = hit.point + hit.normal * 0.05f;
                    // Example: Life 2 at time 10 with _born 8.5 gives max(8.5, 9) = 9, so the
                    // shard lasts until 11; a later _born is kept.
                    _born = Mathf.Max(_born, Time.time - (Life - 1f));   // a bounce leaves at least ~1s of life
                    // The bounce frame returns before drawing, so the sprites update on the next
                    // frame.
                    return;
                }
                Destroy(gameObject);
                return;
            }

            Vector2 next = pos + delta;
            transform.position = next;
            Vector2 dir = _vel.normalized;
            // The body is a fixed 0.3-long line; the trail is 0.05 times the speed, capped at 1.6,
            // so speed 20 gives a 1.0 trail.
            Fx.PlaceLine(_sr, next - dir * 0.3f, next, 0.14f);
            Fx.PlaceLine(_trail, next - dir * Mathf.Min(1.6f,
                _vel.magnitude * 0.05f), next, 0.3f);
        }

        /// <summary>
        /// Distance from p to segment ab, found by projecting onto ab and clamping t to 0..1; a
        /// near-zero segment gives the distance to a.
        /// </summary>
        private static float DistToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float t = ab.sqrMagnitude < 1e-6f ? 0f :
                Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return (p - (a + ab * t)).magnitude;
        }
    }
}
