/*
 * Simulates short-lived coloured blobs kept in one shared static list. Spawn adds a blob together
 * with its sprite and caps the list size. Each Tick counts down every blob's life, raycasts
 * against ground along its velocity, moves it through Step, and then, only where Util.IsMine holds
 * for the owner, damages nearby enemies once each. Kill is the single place where a sprite is
 * destroyed and a blob removed, and ClearAll empties the whole list through it.
 */
using System;
using System.Collections.Generic;
using JaldaVia.Runtime;
using UnityEngine;

namespace JaldaVia.Extras
{
    // A few loose coloured dots stand in for liquid. Slow, faintly bouncing,
    // gone within seconds.
    internal static class WildBlobs
    {
        internal sealed class Blob
        {
            /// <summary>
            /// Player credited with the damage; when it is null the blob still moves but never hits
            /// anyone.
            /// </summary>
            internal Player Owner;
            internal Vector2 Pos;
            internal Vector2 Vel;
            /// <summary>
            /// Downward acceleration, subtracted from Vel.y once per step.
            /// </summary>
            internal float Gravity;
            /// <summary>
            /// Seconds left to live. Tick kills the blob once this reaches zero or below, and
            /// setting it to 0 removes the blob on the next Tick.
            /// </summary>
            internal float Life;
            /// <summary>
            /// Used three ways: the sprite is scaled to a diameter of twice this value, it pads the
            /// raycast length, and it widens the hit range to Radius + 0.75.
            /// </summary>
            internal float Radius;
            internal float Damage;
            internal bool Bounce;
            internal SpriteRenderer Sprite;
            /// <summary>
            /// Player IDs this blob has already damaged, so each victim is hit at most once per
            /// blob.
            /// </summary>
            internal readonly HashSet<int> Hit = new HashSet<int>();
        }

        /// <summary>
        /// New blobs are appended, so index 0 is always the oldest.
        /// </summary>
        internal static readonly List<Blob> Live = new List<Blob>();

        internal static void Spawn(Player owner, Vector2 pos, Vector2 vel, float gravity,
            bool bounce, float life, float radius, float damage, Color colour)
        {
            // Keeps the list small: at 81 blobs the oldest is removed before adding, so Spawn
            // never lets the count exceed 81.
            if (Live.Count > 80) Kill(0);
            var b = new Blob
            {
                Owner = owner, Pos = pos, Vel = vel, Gravity = gravity, Bounce = bounce,
                Life = life, Radius = radius, Damage = damage,
                Sprite = Fx.MakeSprite("CGC_Wild_Blob", Fx.Disc, colour, 8)
            };
            b.Sprite.transform.position = pos;
            b.Sprite.transform.localScale = Vector3.one * radius * 2f;
            Live.Add(b);
        }

        internal static void ClearAll()
        {
            // Runs backwards because Kill shifts every later index down by one.
            for (int i = Live.Count - 1; i >= 0; i--) Kill(i);
        }

        /// <summary>
        /// Destroys the sprite's GameObject if it still exists, then removes the blob. Callers that
        /// loop over Live must walk backwards, as Tick and ClearAll do.
        /// </summary>
        private static void Kill(int index)
        {
            Blob b = Live[index];
            if (b.Sprite != null) UnityEngine.Object.Destroy(b.Sprite.gameObject);
            Live.RemoveAt(index);
        }

        // Pure movement. Returns false when a non-bouncing blob hits a wall.
        internal static bool Step(ref Vector2 pos, ref Vector2 vel, float gravity, float dt,
            bool wall, Vector2 wallPoint, Vector2 wallNormal, float radius, bool bounce)
        {
            // Gravity is applied before the wall check, so even a blob that stops at a wall has
            // its velocity changed this step.
            vel.y -= gravity * dt;
            if (wall)
            {
                // A non-bouncing blob snaps to the hit point and reports false so Tick can burst
                // and kill it.
                if (!bounce) { pos = wallPoint; return false; }
                // Positive when the velocity points into the surface. For example, vel (0,-10)
                // against normal (0,1) gives along = 10, and the reflection is (0,-10) + (0,20) =
                // (0,10), damped to (0,7).
                float along = -Vector2.Dot(vel, wallNormal);
                if (along > 0)
                    vel = (vel + wallNormal * (2f * along)) * 0.7f;
                // Puts the centre one radius off the surface. A blob already moving away keeps its
                // velocity but is still repositioned, and it makes no dt advance on a step that
                // hits a wall.
                pos = wallPoint + wallNormal * radius;
                return true;
            }
            pos += vel * dt;
            return true;
        }

        internal static void Tick()
        {
            if (Live.Count == 0) return;
            // Caps the step at 0.05 s, so a 0.2 s frame hitch advances blobs only 0.05 s and the
            // raycast stays short.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                Blob b = Live[i];
                try
                {
                    b.Life -= dt;
                    // Also covers a sprite destroyed elsewhere, since Unity's null check returns
                    // true for destroyed objects.
                    if (b.Life <= 0f || b.Sprite == null) { Kill(i); continue; }
                    float speed = b.Vel.magnitude;
                    // Near-zero speed skips the raycast, which avoids normalising a tiny vector;
                    // the default hit has no collider and so counts as no wall.
                    RaycastHit2D hit = speed > 0.01f
                        ? Physics2D.Raycast(b.Pos, b.Vel * (1f / speed), speed * dt + b.Radius, Util.GroundMask)
                        : default(RaycastHit2D);
                    bool wall = hit.collider != null;
                    if (!Step(ref b.Pos, ref b.Vel, b.Gravity, dt, wall,
                        wall ? hit.point : b.Pos,
                        wall ? hit.normal : new Vector2(0f, 1f), b.Radius, b.Bounce))
                    {
                        Fx.Burst(b.Pos, 0.5f, b.Sprite.color);
                        Kill(i);
                        continue;
                    }
                    b.Sprite.transform.position = b.Pos;

                    // Movement runs on every client, but hit checks run only where Util.IsMine
                    // holds for the owner.
                    if (b.Owner == null || !Util.IsMine(b.Owner) || PlayerManager.instance == null) continue;
                    List<Player> list = PlayerManager.instance.players;
                    bool stop = false;
                    for (int p = 0; p < list.Count; p++)
                    {
                        Player victim = list[p];
                        if (victim == null || victim == b.Owner || !Util.Alive(victim) ||
                            !Util.IsEnemy(b.Owner, victim)) continue;
                        if (b.Hit.Contains(victim.playerID)) continue;
                        Vector2 delta = (Vector2)victim.transform.position - b.Pos;
                        // For example, a radius of 0.25 hits players whose position is within 1.0
                        // unit of the blob's centre.
                        if (delta.magnitude > b.Radius + 0.75f) continue;
                        b.Hit.Add(victim.playerID);
                        Stat.Hit(b.Owner, victim, b.Damage, b.Pos);
                        // A bouncing blob can hit several players, once each, while a non-bouncing
                        // one stops at its first victim.
                        if (!b.Bounce) { stop = true; break; }
                    }
                    // The blob is not killed here; zero life removes it at the start of the next
                    // Tick.
                    if (stop) b.Life = 0f;
                }
                catch (Exception ex)
                {
                    Guard.Warn("Wild Magic blob", ex);
                    // One failing blob is logged and removed so that the rest keep updating.
                    Kill(i);
                }
            }
        }
    }
}
