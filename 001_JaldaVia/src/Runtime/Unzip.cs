using System.Collections.Generic;
using UnboundLib;
using UnityEngine;

namespace JaldaVia.Runtime
{
    /// <summary>
    /// Emergency Unzip. The lethal hit that Perks.OnDamage swallowed tears the bearer in two: the
    /// knock carries the body on, and the other half is left behind, back toward the shot.
    /// Reaching it within the window reforms the bearer at 20% health; running out of time kills
    /// them. The owner decides and tells every client through Perks.RPCA_Unzip.
    /// </summary>
    internal sealed class Unzip : MonoBehaviour
    {
        internal const float Window = 3f;
        internal const float Reach = 1.2f;
        internal const float Reform = 0.2f;
        // How far back the other half is left.
        internal const float Throw = 3f;
        internal const float HalfRadius = 0.6f;

        private static readonly Dictionary<int, Unzip> ByPlayer = new Dictionary<int, Unzip>();
        private Player _p;
        private float _born;
        private bool _sent;
        private SpriteRenderer _half, _zip;

        // Runs on every client that takes the hit.
        internal static void Begin(Player p, Vector2 damage)
        {
            if (p == null || (ByPlayer.TryGetValue(p.playerID, out Unzip old) && old != null)) return;
            Vector2 at = p.transform.position;
            Vector2 dir = damage.sqrMagnitude > 1e-4f ? -damage.normalized : Vector2.up;
            // The half stops short of a wall in its way.
            RaycastHit2D wall = Physics2D.Raycast(at, dir, Throw, Util.GroundMask);
            float far = wall && wall.collider != null && Util.PlayerFromCollider(wall.collider) == null
                ? Mathf.Max(0f, (wall.point - at).magnitude - HalfRadius) : Throw;

            Unzip u = new GameObject("CGC_UnzipHalf").AddComponent<Unzip>();
            u.transform.position = at + dir * far;
            u._p = p;
            u._born = Time.time;
            Color c = Util.ColourOf(p);
            u._half = Fx.MakeSprite("half", Fx.Disc, c, Fx.Sorting + 2);
            u._half.transform.SetParent(u.transform, false);
            u._zip = Fx.MakeSprite("zip", Fx.Pixel, new Color(c.r, c.g, c.b, 0.6f), Fx.Sorting + 1);
            u._zip.transform.SetParent(u.transform, false);
            ByPlayer[p.playerID] = u;

            Fx.Burst(at, 1.6f, c);
            Perks.Sparks(at, dir, c, 120f, 4f, 12f, 12, 0.4f, 0.07f, 10f);
            Sfx.Play(Sfx.UnzipRip, 0.7f);
        }

        // Runs on every client, from Perks.RPCA_Unzip.
        internal static void Resolve(Player p, bool reformed)
        {
            if (p == null) return;
            if (ByPlayer.TryGetValue(p.playerID, out Unzip u))
            {
                ByPlayer.Remove(p.playerID);
                if (u != null) Destroy(u.gameObject);
            }
            if (!Util.Alive(p)) return;
            Vector2 at = p.transform.position;
            if (reformed)
            {
                p.data.health = p.data.maxHealth * Reform;
                Fx.Burst(at, 1.8f, Util.ColourOf(p));
                Perks.Sparks(at, Vector2.up, Util.ColourOf(p), 180f, 3f, 8f, 12, 0.4f, 0.07f, 0f);
                Sfx.Play(Sfx.UnzipReform, 0.7f);
            }
            else
            {
                // Each client lands the death itself, as it would have landed the swallowed hit.
                p.data.healthHandler.DoDamage(Vector2.down * (p.data.health + p.data.maxHealth), at, Color.white,
                    null, null, false, true, true);
            }
        }

        internal static void ClearAll()
        {
            foreach (Unzip u in ByPlayer.Values)
                if (u != null) Destroy(u.gameObject);
            ByPlayer.Clear();
        }

        private void Update()
        {
            // A bearer who dies some other way takes the half along.
            if (_p == null || !Util.Alive(_p))
            {
                Destroy(gameObject);
                return;
            }
            Vector2 half = transform.position;
            Vector2 body = _p.transform.position;
            float left = Window - (Time.time - _born);
            // The half beats faster as the window runs out, and the zip stitches the two together.
            float beat = 1f + 0.15f * Mathf.Sin(Time.time * (8f + 16f * Mathf.Clamp01(1f - left / Window)));
            _half.transform.localScale = Vector3.one * HalfRadius * 2f * beat;
            Fx.PlaceLine(_zip, body, half, 0.08f);

            if (_sent || !Util.IsMine(_p)) return;
            bool reformed = (body - half).magnitude <= Reach;
            if (reformed || left <= 0f)
            {
                // Sent once; Resolve removes the half on every client.
                _sent = true;
                NetworkingManager.RPC(typeof(Perks), nameof(Perks.RPCA_Unzip), _p.playerID, reformed);
            }
        }
    }
}
