using System.Collections.Generic;
using JaldaVia.Core;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace JaldaVia.Runtime
{
    /// The moves: Bullet Rider, Kinetic Hammer, Katana, Kickflip and Contact Sport. The per-frame
    /// pass keeps the melee components in place, the jump and bullet hooks start kicks and rides,
    /// and the RPCs show every move on every client.
    public static class Moves
    {
        /// <summary>
        /// Kickflip: a projectile counts when its path runs within KickRange of the body and it is
        /// within KickReach of it. It is beside you from KickWindow seconds before its closest pass
        /// to KickWindow after; jumping while it is still further off mistimes the kick.
        /// </summary>
        internal const float KickRange = 1.8f;
        internal const float KickReach = 6f;
        internal const float KickWindow = 0.08f;
        internal const float KickSpeed = 26f;
        // Contact Sport: bodies this close and closing this fast collide.
        internal const float BumpRange = 1.3f;
        internal const float MinClosing = 4f;
        internal const float BumpCooldown = 0.4f;

        /// <summary>
        /// Last swap per unordered pair, so a lingering overlap does not swap the pair back.
        /// </summary>
        private static readonly Dictionary<long, float> BumpAt = new Dictionary<long, float>();
        /// <summary>
        /// Kickflip launch directions waiting for the next tick: the game's jump runs after the
        /// jump hook and would overwrite a launch set there.
        /// </summary>
        private static readonly Dictionary<int, Vector2> Kicks = new Dictionary<int, Vector2>();

        internal static void Tick()
        {
            if (PlayerManager.instance == null || PlayerManager.instance.players == null) return;
            List<Player> players = PlayerManager.instance.players;
            foreach (Player p in players)
            {
                if (p == null || p.data == null) continue;
                Weapon w = Loadout.Of(p);
                // The melee components live on every client; each drives itself only for its owner
                // and removes itself when the card goes.
                if ((w & Weapon.KineticHammer) != 0) Hammer.Ensure(p);
                if (Katana.Active(p)) Katana.Ensure(p);
                if ((w & Weapon.ContactSport) != 0 && Util.IsMine(p) && Util.Alive(p)) Contact(p, players);
                if (Kicks.TryGetValue(p.playerID, out Vector2 side))
                {
                    // The jump is kept; the launch tops up the speed across the projectile's path.
                    Kicks.Remove(p.playerID);
                    Vector2 v = Motion.Velocity(p);
                    Motion.SetVelocity(p, v + side * Mathf.Max(0f, KickSpeed - Vector2.Dot(v, side)));
                    Motion.Grounded(p);
                }
            }
        }

        internal static void ResetAll()
        {
            Ride.ClearAll();
            Hammer.ClearAll();
            Katana.ClearAll();
            BumpAt.Clear();
            Kicks.Clear();
        }

        // ---- Contact Sport --------------------------------------------------

        // The holder's owner spots the collision; RPCA_Bump swaps the velocities on every client.
        private static void Contact(Player p, List<Player> players)
        {
            Vector2 me = p.transform.position;
            Vector2 mine = Motion.Velocity(p);
            foreach (Player o in players)
            {
                if (o == null || o == p || !Util.Alive(o) || !Util.IsEnemy(p, o)) continue;
                // Between two holders the lower id calls it, so one collision is swapped once.
                if (o.playerID < p.playerID && Loadout.Has(o, Weapon.ContactSport)) continue;
                Vector2 to = (Vector2)o.transform.position - me;
                if (to.magnitude > BumpRange || to.sqrMagnitude < 1e-4f) continue;
                Vector2 theirs = Motion.Velocity(o);
                // Only bodies closing on each other collide. After the swap they part, so this also
                // keeps the same contact from swapping again.
                if (Vector2.Dot(mine - theirs, to.normalized) < MinClosing) continue;
                long key = Perks.Pair(Mathf.Min(p.playerID, o.playerID), Mathf.Max(p.playerID, o.playerID));
                if (BumpAt.TryGetValue(key, out float last) && Time.time - last < BumpCooldown) continue;
                BumpAt[key] = Time.time;
                NetworkingManager.RPC(typeof(Moves), nameof(RPCA_Bump),
                    p.playerID, o.playerID, mine.x, mine.y, theirs.x, theirs.y);
            }
        }

        [UnboundRPC]
        public static void RPCA_Bump(int a, int b, float ax, float ay, float bx, float by)
        {
            Player pa = Util.PlayerById(a), pb = Util.PlayerById(b);
            if (pa == null || pb == null) return;
            // Each body's own client gives it the other's velocity.
            Take(pa, new Vector2(bx, by));
            Take(pb, new Vector2(ax, ay));
            Vector2 at = (pa.transform.position + pb.transform.position) * 0.5f;
            Fx.Burst(at, 1.2f, new Color(1f, 0.85f, 0.5f, 0.9f));
            Perks.Sparks(at, Vector2.up, new Color(1f, 0.9f, 0.6f, 1f), 180f, 3f, 9f, 8, 0.3f, 0.06f, 10f);
            Sfx.Play(Sfx.Bump, 0.6f);
        }

        private static void Take(Player p, Vector2 v)
        {
            if (!Util.IsMine(p)) return;
            Motion.SetVelocity(p, v);
            // Hands the horizontal velocity over, so a grounded body is not pinned again at once.
            Motion.Grounded(p);
        }

        // ---- Kickflip -------------------------------------------------------

        /// Called from the jump patch, before the game's own jump.
        internal static void OnJump(Player p)
        {
            if (p == null || !Util.IsMine(p) || !Util.Alive(p) || !Loadout.Has(p, Weapon.Kickflip)) return;
            Vector2 me = p.transform.position;
            ProjectileHit best = null;
            float bestT = float.MaxValue;
            Vector2 along = Vector2.zero;
            foreach (ProjectileHit ph in EnemyRounds(p))
            {
                MoveTransform mt = ph.GetComponent<MoveTransform>();
                Vector2 v = mt != null ? (Vector2)mt.velocity : Vector2.zero;
                Vector2 rel = me - (Vector2)ph.transform.position;
                if (v.sqrMagnitude < 1f || rel.magnitude > KickReach) continue;
                float s = Vector2.Dot(rel, v.normalized);
                // Seconds until it passes closest; negative once it is past.
                float t = s / v.magnitude;
                if ((rel - v.normalized * s).magnitude > KickRange || t < -KickWindow) continue;
                if (Mathf.Abs(t) < Mathf.Abs(bestT))
                {
                    best = ph;
                    bestT = t;
                    along = v.normalized;
                }
            }
            if (best == null) return;
            Vector2 at = best.transform.position;
            if (bestT > KickWindow)
            {
                // Mistimed: the round is taken on the body instead, credited to its shooter.
                float dmg = best.damage * best.dealDamageMultiplierr;
                PhotonView pv = best.GetComponent<PhotonView>();
                if (pv != null) NetworkingManager.RPC(typeof(Bipolar), nameof(Bipolar.RPCA_Absorb), new object[] { pv.ViewID });
                else
                {
                    best.dealDamageMultiplierr = 0f;
                    best.transform.localScale = Vector3.zero;
                }
                Util.Damage(p, dmg, at, best.ownPlayer);
                return;
            }
            // Away from the path, perpendicular to it; a path through the body kicks upward.
            Vector2 side = (me - at) - along * Vector2.Dot(me - at, along);
            if (side.sqrMagnitude < 0.01f)
            {
                side = new Vector2(-along.y, along.x);
                if (side.y < 0f) side = -side;
            }
            side.Normalize();
            Kicks[p.playerID] = side;
            // The round is kicked the other way, keeping some of its flight.
            Vector2 dir = (along * 0.5f - side).normalized;
            NetworkingManager.RPC(typeof(Moves), nameof(RPCA_Kickflip), p.playerID, at.x, at.y, dir.x, dir.y);
        }

        // The kicked round turns on every client, which finds its own copy nearest the point.
        [UnboundRPC]
        public static void RPCA_Kickflip(int pid, float x, float y, float dx, float dy)
        {
            Player p = Util.PlayerById(pid);
            Vector2 at = new Vector2(x, y), dir = new Vector2(dx, dy);
            ProjectileHit near = null;
            float nearest = 1.5f;
            foreach (ProjectileHit ph in EnemyRounds(p))
            {
                float d = ((Vector2)ph.transform.position - at).magnitude;
                if (d < nearest)
                {
                    near = ph;
                    nearest = d;
                }
            }
            MoveTransform mt = near != null ? near.GetComponent<MoveTransform>() : null;
            if (mt != null) mt.velocity = dir * ((Vector2)mt.velocity).magnitude;
            Fx.Burst(at, 1.1f, new Color(1f, 0.95f, 0.75f, 0.9f));
            Perks.Sparks(at, dir, new Color(1f, 0.95f, 0.7f, 1f), 60f, 5f, 12f, 8, 0.3f, 0.06f, 10f);
            Sfx.Play(Sfx.KickClack, 0.6f);
        }

        // Enemy rounds in flight, from the per-frame bullet list. Pooled shells are shrunk to
        // nothing and left out.
        internal static IEnumerable<ProjectileHit> EnemyRounds(Player p)
        {
            foreach (ProjectileHit ph in Extras.Wild.Bullets())
            {
                if (ph != null && ph.ownPlayer != null && Util.IsEnemy(p, ph.ownPlayer)
                    && ph.transform.localScale.sqrMagnitude > 1e-4f)
                    yield return ph;
            }
        }

        // ---- Bullet Rider ---------------------------------------------------

        /// Called from the bullet-init patch on every client; the owner starts the ride.
        internal static void OnBullet(Player p, GameObject bullet)
        {
            if (p == null || bullet == null || !Util.IsMine(p) || !Util.Alive(p)) return;
            // The first bullet only: once a ride is under way, the rest of the volley flies free.
            if (p.GetComponent<Ride>() != null || !Controls.JumpHeld(p) || Plunge.Active(p)) return;
            Ride.Begin(p, bullet);
        }

        [UnboundRPC]
        public static void RPCA_Ride(int pid, bool on)
        {
            Player p = Util.PlayerById(pid);
            if (p != null) Ride.Show(p, on);
        }

        [UnboundRPC]
        public static void RPCA_RideBullet(int viewId)
        {
            PhotonView pv = PhotonView.Find(viewId);
            if (pv != null) RiddenBullet.Mark(pv.gameObject);
        }

        // ---- Kinetic Hammer -------------------------------------------------

        [UnboundRPC]
        public static void RPCA_HammerWind(int pid)
        {
            Hammer h = Hammer.Of(Util.PlayerById(pid));
            if (h != null) h.ShowWind();
        }

        [UnboundRPC]
        public static void RPCA_HammerSwing(int pid, float ax, float ay, float charge, float momentum)
        {
            Hammer h = Hammer.Of(Util.PlayerById(pid));
            if (h != null) h.ShowSwing(new Vector2(ax, ay), charge, momentum);
        }

        // A swing landed: the head glows on its swinger, and the point flashes.
        [UnboundRPC]
        public static void RPCA_HammerStrike(int pid, float x, float y, float power)
        {
            Hammer h = Hammer.Of(Util.PlayerById(pid));
            if (h != null) h.ShowHit(power);
            RPCA_HammerHit(x, y, power);
        }

        // The airborne swing's landing: a quake that the authority's shockwave turns into damage.
        [UnboundRPC]
        public static void RPCA_HammerQuake(int pid, float x, float y, float damage, float radius)
        {
            Player p = Util.PlayerById(pid);
            if (p == null) return;
            GameObject go = new GameObject("CGC_HammerQuake");
            go.transform.position = new Vector3(x, y, 0f);
            go.AddComponent<ShockwaveHazard>().InitQuake(p, damage, radius);
            Perks.Sparks(new Vector2(x, y), Vector2.up, new Color(1f, 0.75f, 0.45f, 1f), 100f, 5f, 14f, 16, 0.5f, 0.09f, 30f);
            Sfx.Play(Sfx.HammerQuake, 0.6f);
        }

        // A hammer or wrecking-ball hit; power runs from about 0 to 2.
        [UnboundRPC]
        public static void RPCA_HammerHit(float x, float y, float power)
        {
            Vector2 at = new Vector2(x, y);
            power = Mathf.Clamp(power, 0f, 2f);
            Fx.Burst(at, 1f + 0.6f * power, new Color(1f, 0.7f, 0.35f, 0.9f));
            Perks.Sparks(at, Vector2.up, new Color(1f, 0.75f, 0.4f, 1f), 160f, 4f, 10f + 6f * power,
                6 + (int)(6f * power), 0.35f, 0.07f, 20f);
            Sfx.Play(Sfx.HammerHit, 0.35f + 0.2f * power);
        }
    }
}
