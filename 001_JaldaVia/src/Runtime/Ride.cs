/*
 * Makes a player ride on a bullet. Begin, called on the rider's client, attaches a Ride to the
 * player, marks the bullet as ridden and broadcasts the mount so every peer shows the rider figure
 * through Show. Each Update sets the rider's velocity to the bullet's velocity plus a spring
 * toward a seat above the bullet. The ride ends when the rider dies, the bullet is gone or shrunk,
 * jump is let go, MaxTime passes, or the rider drifts too far from the seat. Live tracks active
 * rides so ClearAll can remove them together with the rider figures.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnboundLib;
using UnityEngine;

namespace JaldaVia.Runtime
{
    /// <summary>
    /// Bullet Rider: the rider is pulled onto a seat above the bullet and
    /// held there while the bullet goes wherever it was going. Dismount is
    /// letting go of jump, and it carries the bullet's last speed, capped.
    /// </summary>
    internal sealed class Ride : MonoBehaviour
    {
        /// <summary>
        /// Each Ride is added in Begin and removed in its own OnDestroy.
        /// </summary>
        internal static readonly List<Ride> Live = new List<Ride>();
        /// <summary>
        /// Dismount speed cap, multiplied by RideSafe.SpeedScale when applied.
        /// </summary>
        internal const float MaxDismount = 40f;
        internal const float RideSpeed = 30f;
        internal const float Seat = 0.85f;
        /// <summary>
        /// Spring gain: each unit of distance from the seat adds 16 units/s of velocity toward it.
        /// </summary>
        internal const float Follow = 16f;
        /// <summary>
        /// Seat distance beyond which the rider falls off. It is only checked after the first 0.15
        /// s, so the initial pull onto the seat can close the gap.
        /// </summary>
        internal const float FallOff = 3.2f;
        // A ride ends after this long.
        internal const float MaxTime = 4f;
        internal Player _p;
        internal GameObject _bullet;
        private MoveTransform _move;
        private Vector2 _lastVel;
        private float _born;
        private bool _ended;

        internal static void Begin(Player p, GameObject bullet)
        {
            // Added to the player's object, so destroying the Ride leaves the player untouched.
            var r = p.gameObject.AddComponent<Ride>();
            r._p = p;
            r._bullet = bullet;
            r._born = Time.time;
            r._move = bullet.GetComponent<MoveTransform>();
            Live.Add(r);
            // The bullet exists on every peer, so its ridden marker must
            // too.
            var pv = bullet.GetComponent<PhotonView>();
            if (pv != null)
            {
                NetworkingManager.RPC(typeof(Moves), nameof(Moves.RPCA_RideBullet),
                    new object[] { pv.ViewID });
            }
            else
            {
                RiddenBullet.Mark(bullet);
            }
            NetworkingManager.RPC(typeof(Moves), nameof(Moves.RPCA_Ride),
                new object[] { p.playerID, true });
            Plugin.Log("Bullet Rider: mounted");
        }

        internal static void ClearAll()
        {
            // Iterates a copy because Destroy only takes effect later, and each OnDestroy then
            // removes its entry from Live.
            foreach (Ride r in Live.ToArray())
            {
                if (r != null)
                {
                    UnityEngine.Object.Destroy(r);
                }
            }
            Live.Clear();
            // Rider figures go too.
            foreach (RideFx f in RideFx.All.ToArray())
            {
                if (f != null)
                {
                    UnityEngine.Object.Destroy(f);
                }
            }
        }

        /// <summary>Rider figure on or off; runs on every peer.</summary>
        internal static void Show(Player p, bool on)
        {
            var r = p.GetComponent<RideFx>();
            if (on && r == null)
            {
                p.gameObject.AddComponent<RideFx>();
            }
            if (!on && r != null)
            {
                UnityEngine.Object.Destroy(r);
            }
            // The mount sound plays when the figure turns on, the swing sound when it turns off.
            Sfx.Play(on ? Sfx.RideMount : Sfx.HammerSwing, 0.5f);
            Fx.Burst(p.transform.position, 1.2f, new Color(1f, 0.9f, 0.5f, 0.9f));
        }

        private void Update()
        {
            if (_ended)
            {
                return;
            }
            if (_p == null || !Util.Alive(_p))
            {
                End(false);
                return;
            }
            if (_bullet == null || !_bullet.activeSelf || _bullet.transform.localScale.sqrMagnitude < 0.0001f
                || !Controls.JumpHeld(_p) || Time.time - _born > MaxTime)
            {
                End(true);
                return;
            }
            // Without a MoveTransform, the remembered velocity is used; it starts at zero, so the
            // rider only springs toward the seat.
            Vector2 v = _move != null ? _move.velocity : _lastVel;
            // Near-zero speeds do not overwrite the remembered velocity, so a bullet that stops
            // dead still leaves a dismount speed.
            if (v.sqrMagnitude > 0.01f)
            {
                _lastVel = v;
            }
            Vector2 seat = (Vector2)_bullet.transform.position + Vector2.up * Seat
                * Mathf.Clamp(Mathf.Abs(_p.transform.localScale.y), 0.6f, 3f);
            Vector2 body = _p.transform.position;
            if ((seat - body).magnitude > FallOff && Time.time - _born > 0.15f)
            {
                End(true);
                return;
            }
            Motion.SetVelocity(_p, v + (seat - body) * Follow);
            Motion.Grounded(_p);
        }

        private void End(bool launch)
        {
            // Set first so that Update ignores the frames before the deferred Destroy takes
            // effect.
            _ended = true;
            if (launch && _p != null)
            {
                // Example with SpeedScale 1: a last speed of 60 becomes 40 in the same direction,
                // while 25 is kept as is.
                Vector2 v = _lastVel.magnitude > MaxDismount * Extras.RideSafe.SpeedScale(this)
                    ? _lastVel.normalized * (MaxDismount * Extras.RideSafe.SpeedScale(this))
                    : _lastVel;
                Motion.SetVelocity(_p, v);
                Motion.Grounded(_p);
            }
            if (_bullet != null)
            {
                // The bullet is no longer ridden.
                var rb = _bullet.GetComponent<RiddenBullet>();
                if (rb != null)
                {
                    UnityEngine.Object.Destroy(rb);
                }
            }
            if (_p != null)
            {
                // Broadcasts the dismount so every peer removes the rider figure.
                NetworkingManager.RPC(typeof(Moves), nameof(Moves.RPCA_Ride),
                    new object[] { _p.playerID, false });
            }
            Destroy(this);
        }

        private void OnDestroy()
        {
            Live.Remove(this);
        }
    }
}
