using System.Collections.Generic;
using JaldaVia.Presentation;
using UnboundLib.Extensions;
using UnityEngine;

namespace JaldaVia.Runtime
{
    // a paint hit recolours the victim to the painter's colorID until washed off or cleared, and leaves a splat
    // decal at the hit point that fades on its own (Presentation.PaintSplat)
    internal sealed class Paint : MonoBehaviour
    {
        private static readonly Dictionary<int, Paint> ByVictim = new Dictionary<int, Paint>();
        private Player _victim;
        private Player _painter;
        private bool _recoloured;
        private int _ownColor = -1;   // the victim's own colorID, kept so the wash-off can put it back

        internal static bool AnyFor(Player painter)
        {
            foreach (var p in ByVictim.Values)
                if (p != null && p._painter == painter && Util.Alive(p._victim)) return true;
            return false;
        }

        internal static bool IsPainted(Player victim) { Paint p; return victim != null && ByVictim.TryGetValue(victim.playerID, out p) && p != null; }

        internal static Player PainterOf(Player victim) { Paint p; return victim != null && ByVictim.TryGetValue(victim.playerID, out p) && p != null ? p._painter : null; }

        internal static Player NearestFor(Player painter, Vector2 from, float range)
        {
            Player best = null; float bestMag = range;
            foreach (var p in ByVictim.Values)
            {
                if (p == null || p._painter != painter || !Util.Alive(p._victim)) continue;
                float m = ((Vector2)p._victim.transform.position - from).magnitude;
                if (m >= bestMag) continue;
                bestMag = m; best = p._victim;
            }
            return best;
        }

        internal static void Coat(Player victim, Player painter, Vector2 at)
        {
            Paint p;
            // A destroyed component left in the map compares equal to null, so a fresh one is
            // added.
            if (!ByVictim.TryGetValue(victim.playerID, out p) || p == null)
            {
                p = victim.gameObject.AddComponent<Paint>();
                p._victim = victim;
                // The own colour is captured only on the first coat. A re-coat by another painter
                // still restores the original colour.
                p._ownColor = ColorOf(victim);
                ByVictim[victim.playerID] = p;
            }
            p._painter = painter;                       // a re-coat reuses the same paint job
            p.Recolour(ColorOf(painter));

            var col = Util.ColourOf(painter);
            // the splat sits just off the hit point, facing away from the victim's centre (straight up if the hit
            // was at the centre)
            var hitN = ((Vector2)victim.transform.position - at).sqrMagnitude > 0.001f
                ? (at - (Vector2)victim.transform.position).normalized : Vector2.up;
            Fx.Burst(at, 0.9f, new Color(col.r, col.g, col.b, 0.9f));
            Perks.Sparks(at, hitN, col, 90f, 3f, 10f, 9, 0.50f, 0.10f, 28f);
            Perks.Sparks(at, Vector2.down, col, 40f, 0.5f, 2f, 4, 0.9f, 0.08f, 14f);
            PaintSplat.Spawn(at + hitN * 0.1f, hitN, col, 0.55f);
            Sfx.PlayPitched(Sfx.PaintSplat, 0.42f, 0.8f + UnityEngine.Random.Range(0f, 0.2f));
        }

        /// <summary>
        /// When colorID throws, teamID stands in, or 0 for a null player.
        /// </summary>
        internal static int ColorOf(Player p) { try { return p.colorID(); } catch { return p != null ? p.teamID : 0; } }

        // repaint the player's real colorID, so everything drawn in their colour takes the new one
        private void Recolour(int colorId)
        {
            // The first call always repaints. After that, a repaint to the colour already shown is
            // skipped.
            if (_victim == null || (_recoloured && ColorOf(_victim) == colorId)) return;
            try
            {
                _victim.AssignColorID(colorId);
                _recoloured = true;
            }
            catch (System.Exception e) { Plugin.Warn("Paint: " + e.Message); }
        }

        // put the victim's own colorID back, only if a repaint was actually done
        private void Restore()
        {
            if (!_recoloured || _victim == null || _ownColor < 0) return;
            _recoloured = false;
            try { _victim.AssignColorID(_ownColor); } catch { }
        }

        internal static void Wash(Player p)
        {
            Paint par; if (p == null || !ByVictim.TryGetValue(p.playerID, out par) || par == null) return;
            // The entry leaves the map first. The colour comes back from OnDestroy's Restore once
            // Destroy runs at the end of the frame.
            ByVictim.Remove(p.playerID);
            Perks.Sparks(p.transform.position, Vector2.up, new Color(0.75f, 0.9f, 1f, 1f), 180f, 4f, 9f, 12, 0.4f, 0.07f, 20f);
            Fx.Burst(p.transform.position, 1.6f, new Color(0.8f, 0.95f, 1f, 0.8f));
            Sfx.Play(Sfx.PaintWash, 0.5f);
            Destroy(par);
        }

        internal static void ClearAll()
        {
            // The values are copied, so the map is not enumerated while components are destroyed
            // and unmapped.
            foreach (var p in new List<Paint>(ByVictim.Values))
                if (p != null)
                {
                    // Restoring here clears _recoloured, so the later OnDestroy does not restore a
                    // second time.
                    p.Restore();
                    Destroy(p);
                }
            ByVictim.Clear();
        }

        private void OnDestroy()
        {
            Restore();
            Paint cur;
            // This removes only its own entry, so a newer paint job for the same player stays
            // mapped.
            if (_victim != null && ByVictim.TryGetValue(_victim.playerID, out cur) && cur == this)
                ByVictim.Remove(_victim.playerID);
        }
    }
}
