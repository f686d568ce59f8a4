/*
 * Gives each player a Stilts component, registered by player ID through Ensure. On the owning
 * client, Drive raises or lowers the height at a fixed rate while Up is held. It holds the player
 * above the ground by setting vertical velocity toward ground plus hover plus height, and caps
 * walking speed. Legs absorbs enemy bullets passing below the body once the player is high enough.
 * SetUp broadcasts raised or lowered only when it changes. Other peers learn it through Remote and
 * draw from _up, while the owner draws from the real height. The component destroys itself when
 * the player is gone or no longer has the Stilts card.
 */
using System.Collections.Generic;
using JaldaVia.Core;
using UnboundLib;
using UnityEngine;

namespace JaldaVia.Runtime
{
    /// <summary>
    /// Stilts. Holding Up raises the player on legs at a fixed speed; walking
    /// speed is capped while raised. An enemy bullet passing through the legs
    /// is absorbed and its damage dealt to the wearer.
    /// </summary>
    internal sealed class Stilts : MonoBehaviour
    {
        /// <summary>
        /// One entry per player ID. OnDestroy removes an entry only if it still points to that same
        /// instance.
        /// </summary>
        private static readonly Dictionary<int, Stilts> ByPlayer = new Dictionary<int, Stilts>();
        internal const float MaxHeight = 2.2f;
        /// <summary>
        /// Seconds to go from zero to MaxHeight; LowerTime is the same for the way down.
        /// </summary>
        internal const float RaiseTime = 0.12f;
        internal const float LowerTime = 0.12f;
        internal const float WalkSpeed = 3.5f;
        internal static bool Intercepted;
        private Player _p;
        private float _height;
        /// <summary>
        /// Gap between the player and the ground at the moment of rising, clamped to 0.4–2. It is
        /// kept for the whole raise, so the stilt height adds on top of the standing offset.
        /// </summary>
        private float _hover;
        private float _groundY;
        /// <summary>
        /// Vertical velocity that Drive last set; jump detection compares against it.
        /// </summary>
        private float _setVy;
        private bool _up;
        private SpriteRenderer _legL;
        private SpriteRenderer _legR;
        private SpriteRenderer _footL;
        private SpriteRenderer _footR;
        /// <summary>
        /// A bullet is counted at most once while it stays in this set. ClearAll empties it between
        /// rounds.
        /// </summary>
        private readonly HashSet<ProjectileHit> _hitBy = new HashSet<ProjectileHit>();
        internal float Height
        {
            get { return _height; }
        }

        internal static void Ensure(Player p)
        {
            Stilts s;
            // Also replaces an entry whose component has been destroyed, since that compares equal
            // to null.
            if (!ByPlayer.TryGetValue(p.playerID, out s) || s == null)
            {
                s = p.gameObject.AddComponent<Stilts>();
                s._p = p;
                ByPlayer[p.playerID] = s;
            }
        }

        internal static Stilts Of(Player p)
        {
            Stilts s;
            return p != null && ByPlayer.TryGetValue(p.playerID, out s) ? s : null;
        }

        internal static bool Raised(Player p)
        {
            Stilts s = Of(p);
            // Heights of 0.05 or less count as lowered, so tiny leftovers do not count as raised.
            return s != null && s._height > 0.05f;
        }

        internal static void ClearAll()
        {
            foreach (Stilts s in ByPlayer.Values)
            {
                if (s != null)
                {
                    s._height = 0f;
                    s._up = false;
                    // A bullet still inside the zone on the new round counts
                    // again.
                    s._hitBy.Clear();
                }
            }
        }

        internal static bool UpHeld(Player p)
        {
            return Controls.UpHeld(p);
        }

        /// <summary>
        /// Whether raising is what pressing Up means right now: up held
        /// without jump, and either already raised or standing on ground
        /// while not plunging.
        /// </summary>
        internal static bool WantsUp(Player p)
        {
            Stilts s = Of(p);
            if (s == null || !Util.Alive(p) || !Loadout.Has(p, Weapon.Stilts))
            {
                return false;
            }
            if (!Controls.UpWithoutJumpKey(p))
            {
                return false;
            }
            if (s._height > 0.05f)
            {
                return true;
            }
            // From ground only.
            RaycastHit2D g = Movement.Ground(p, Movement.GroundReach(p) + 0.2f);
            return g && !Plunge.Active(p);
        }

        private void Update()
        {
            if (_p == null)
            {
                Destroy(this);
                return;
            }
            if (!Loadout.Has(_p, Weapon.Stilts))
            {
                Destroy(this);
                return;
            }
            if (Util.IsMine(_p))
            {
                Drive();
            }
            Draw();
        }

        private void Drive()
        {
            if (!Util.Alive(_p))
            {
                _height = 0f;
                SetUp(false);
                return;
            }
            // Frame time is capped at 0.05 s, so one frame changes the height by at most 0.05 /
            // 0.12 × 2.2 ≈ 0.92.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            // Up held while plunging steers the plunge, never the legs.
            bool raise = UpHeld(_p) && !Plunge.Active(_p);
            if (_height <= 0f)
            {
                if (!raise)
                {
                    return;
                }
                RaycastHit2D g = Movement.Ground(_p, Movement.GroundReach(_p));
                // No start while rising faster than 6, so the legs cannot begin mid-jump.
                if (!g || Motion.Velocity(_p).y > 6f)
                {
                    return;
                }
                Controls.Trace("Stilts: rising for player " + _p.playerID);
                _groundY = g.point.y;
                _hover = Mathf.Clamp(_p.transform.position.y - g.point.y, 0.4f, 2f);
                SetUp(true);
            }
            // A jump made while raised lets go of the legs.
            if (_height > 0f && Motion.Velocity(_p).y > _setVy + 6f)
            {
                _height = 0f;
                SetUp(false);
                return;
            }
            // Example with dt = 0.02: the height rises by 0.02 / 0.12 × 2.2 ≈ 0.37 per frame,
            // reaching 2.2 in six frames.
            _height = raise
                ? Mathf.Min(MaxHeight, _height + dt / RaiseTime * MaxHeight)
                : Mathf.Max(0f, _height - dt / LowerTime * MaxHeight);
            if (_height <= 0f)
            {
                SetUp(false);
                return;
            }
            // Reach covers hover plus height plus 1.2. With no ground inside it, for example after
            // walking off a ledge, the legs drop at once.
            RaycastHit2D hit = Movement.Ground(_p, _hover + _height + 1.2f);
            if (!hit)
            {
                _height = 0f;
                SetUp(false);
                return;
            }
            _groundY = hit.point.y;
            Vector2 pos = _p.transform.position;
            Vector2 vel = Motion.Velocity(_p);
            vel.x = Mathf.Clamp(vel.x, -WalkSpeed, WalkSpeed);
            // Proportional pull: 0.4 below the target gives 0.4 × 25 = 10 upward, limited to ±40.
            vel.y = Mathf.Clamp((_groundY + _hover + _height - pos.y) * 25f, -40f, 40f);
            _setVy = vel.y;
            Motion.SetVelocity(_p, vel);
            Motion.Grounded(_p);
            // Bullets are only caught above 30% of MaxHeight, which is 0.66.
            if (_height > MaxHeight * 0.3f)
            {
                Legs();
            }
        }

        private void Legs()
        {
            Vector2 pos = _p.transform.position;
            // Catch zone: from 80% of hover below the body down to the ground, within 0.45
            // sideways of the body's x.
            Vector2 foot = pos + Vector2.down * (_hover * 0.8f);
            float ground = _groundY;
            // FindObjectsOfType searches only active objects and runs every frame that the legs
            // are high enough.
            foreach (ProjectileHit ph in UnityEngine.Object.FindObjectsOfType<ProjectileHit>())
            {
                if (ph == null || ph.ownPlayer == null || _hitBy.Contains(ph)
                    || !Util.IsEnemy(_p, ph.ownPlayer))
                {
                    continue;
                }
                Vector2 at = ph.transform.position;
                if (at.y > foot.y || at.y < ground || Mathf.Abs(at.x - foot.x) > 0.45f)
                {
                    continue;
                }
                // Marked before the damage check, so zero-damage bullets are also skipped from
                // then on.
                _hitBy.Add(ph);
                float dmg = ph.damage * ph.dealDamageMultiplierr;
                if (dmg <= 0f)
                {
                    continue;
                }
                // A synced bullet is absorbed by RPC on every peer; an
                // unsynced one is neutralised here.
                var pv = ph.GetComponent<Photon.Pun.PhotonView>();
                if (pv != null)
                {
                    NetworkingManager.RPC(typeof(Bipolar), nameof(Bipolar.RPCA_Absorb),
                        new object[] { pv.ViewID });
                }
                else
                {
                    ph.dealDamageMultiplierr = 0f;
                    ph.transform.localScale = Vector3.zero;
                }
                // The wearer takes the bullet's damage, with the bullet's owner as the source.
                Util.Damage(_p, dmg, at, ph.ownPlayer);
                Sfx.Play(Sfx.StiltsCreak, 0.4f);
            }
        }

        private void SetUp(bool up)
        {
            // Only changes are sent, so holding a steady state sends no RPCs.
            if (_up == up)
            {
                return;
            }
            _up = up;
            NetworkingManager.RPC(typeof(Movement), nameof(Movement.RPCA_Stilts),
                new object[] { _p.playerID, up });
        }

        /// <summary>
        /// The owner ignores this, since it already set _up locally in SetUp.
        /// </summary>
        internal void Remote(bool up)
        {
            if (!Util.IsMine(_p))
            {
                _up = up;
                Sfx.Play(Sfx.StiltsCreak, 0.45f);
            }
        }

        internal void Sound(bool up)
        {
            if (Util.IsMine(_p))
            {
                Sfx.Play(Sfx.StiltsCreak, 0.45f);
            }
        }

        private void Draw()
        {
            // Other peers only know _up; the owner uses its actual height with the same 0.05
            // threshold as Raised.
            bool show = Util.Alive(_p) && (!Util.IsMine(_p) ? _up : _height > 0.05f);
            if (!show)
            {
                if (_legL != null)
                {
                    _legL.gameObject.SetActive(false);
                    _legR.gameObject.SetActive(false);
                    _footL.gameObject.SetActive(false);
                    _footR.gameObject.SetActive(false);
                }
                return;
            }
            if (_legL == null)
            {
                _legL = Fx.MakeSprite("CGC_Stilt", Fx.Pixel,
                    new Color(0.55f, 0.38f, 0.22f), 4);
                _legR = Fx.MakeSprite("CGC_Stilt", Fx.Pixel,
                    new Color(0.55f, 0.38f, 0.22f), 4);
                _footL = Fx.MakeSprite("CGC_StiltFoot", Fx.Pixel,
                    new Color(0.30f, 0.20f, 0.12f), 4);
                _footR = Fx.MakeSprite("CGC_StiltFoot", Fx.Pixel,
                    new Color(0.30f, 0.20f, 0.12f), 4);
            }
            _legL.gameObject.SetActive(true);
            _legR.gameObject.SetActive(true);
            _footL.gameObject.SetActive(true);
            _footR.gameObject.SetActive(true);
            Vector2 body = _p.transform.position;
            RaycastHit2D g = Movement.Ground(_p, 6f);
            // The feet go on ground found within 6 units below; with none found, 1 unit below the
            // body.
            float under = g ? g.point.y : body.y - 1f;
            // The feet sway ±0.05 sideways over time, in opposite directions for the two legs.
            float stride = Mathf.Sin(Time.time * 3f) * 0.05f;
            Fx.PlaceLine(_legL, body + new Vector2(-0.25f, -0.5f),
                new Vector2(body.x - 0.3f + stride, under), 0.12f);
            Fx.PlaceLine(_legR, body + new Vector2(0.25f, -0.5f),
                new Vector2(body.x + 0.3f - stride, under), 0.12f);
            Fx.PlaceLine(_footL, new Vector2(body.x - 0.5f + stride, under + 0.05f),
                new Vector2(body.x - 0.1f + stride, under + 0.05f), 0.1f);
            Fx.PlaceLine(_footR, new Vector2(body.x + 0.1f - stride, under + 0.05f),
                new Vector2(body.x + 0.5f - stride, under + 0.05f), 0.1f);
        }

        private void OnDestroy()
        {
            if (_legL != null)
            {
                UnityEngine.Object.Destroy(_legL.gameObject);
                UnityEngine.Object.Destroy(_legR.gameObject);
                UnityEngine.Object.Destroy(_footL.gameObject);
                UnityEngine.Object.Destroy(_footR.gameObject);
            }
            Stilts s;
            // Removes the entry only if it still points here, so a newer component for the same
            // player keeps its registration.
            if (_p != null && ByPlayer.TryGetValue(_p.playerID, out s) && s == this)
            {
                ByPlayer.Remove(_p.playerID);
            }
        }
    }
}
