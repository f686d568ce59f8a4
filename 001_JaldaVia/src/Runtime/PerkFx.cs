/*
 * Each frame reads the player's loadout and perk life state and shows up to three child sprites: a
 * pulsing shell, a flashing ring after recent hurt, and a glow scaled by stored force. Ensure
 * attaches one component per player. Each sprite is created the first time its condition holds and
 * afterwards is only toggled and restyled.
 */
using UnityEngine;
using JaldaVia.Core;

namespace JaldaVia.Runtime
{
    /// <summary>
    /// Visual tells for the perk systems: a pulsing shell while Breakaway Armour can still pop,
    /// a flashing red ring shortly after a Dead Man's Switch holder was hurt, and a glow under the
    /// player that grows as the counterweight stores force. All cosmetic, so nothing is RPC'd.
    /// </summary>
    internal sealed class PerkFx : MonoBehaviour
    {
        private Player _p;
        private SpriteRenderer _shell, _switch, _weight;

        internal static void Ensure(Player p)
        {
            // Does nothing if the player already has one.
            if (p == null || p.GetComponent<PerkFx>() != null) return;
            PerkFx f = p.gameObject.AddComponent<PerkFx>();
            f._p = p;
        }

        private SpriteRenderer Make(string name, Sprite sprite, Color c, int order)
        {
            SpriteRenderer r = Fx.MakeSprite(name, sprite, c, order);
            // Parented to the player so the tells follow it without positions being set each
            // frame.
            r.transform.SetParent(transform, false);
            return r;
        }

        private void Update()
        {
            if (_p == null || _p.data == null) return;
            Weapon loadout = Loadout.Of(_p);
            LifeState life = Perks.Peek(_p);
            bool alive = Util.Alive(_p);

            // A missing life state counts as the shell not yet used.
            bool shellReady = alive && (loadout & Weapon.BreakawayArmour) != 0 && (life == null || !life.ShellUsed);
            // Active for 0.75 s after LastHurt.
            bool handBurns = alive && (loadout & Weapon.DeadMansSwitch) != 0 && life != null && Time.time - life.LastHurt <= 0.75f;
            // E.g. Stored 7500 gives 0.5: the glow is then 2.0 wide, 0.5 tall and half opaque.
            float stored = life == null || (loadout & Weapon.Counterweight) == 0 ? 0f : Mathf.Clamp01(life.Stored / 15000f);

            if (shellReady && _shell == null) _shell = Make("CGC_Shell", Fx.Ring, new Color(0.75f, 0.85f, 1f, 0.45f), 4);
            if (_shell != null)
            {
                _shell.gameObject.SetActive(shellReady);
                // Pulses between scale 2.25 and 2.35.
                _shell.transform.localScale = Vector3.one * (2.3f + 0.05f * Mathf.Sin(Time.time * 2f));
            }

            if (handBurns && _switch == null) _switch = Make("CGC_Switch", Fx.Ring, new Color(1f, 0.35f, 0.3f, 0.8f), 6);
            if (_switch != null)
            {
                _switch.gameObject.SetActive(handBurns);
                if (handBurns)
                {
                    // t falls from 1 to 0 over the window, so the ring shrinks from 2.5 to 1.9
                    // while its alpha flickers between 0.4 and 0.9.
                    float t = 1f - (Time.time - life.LastHurt) / 0.75f;
                    _switch.transform.localScale = Vector3.one * (1.9f + 0.6f * t);
                    _switch.color = new Color(1f, 0.35f, 0.3f, 0.4f + 0.5f * Mathf.Abs(Mathf.Sin(Time.time * 18f)));
                }
            }

            if (stored > 0.01f && _weight == null) _weight = Make("CGC_Weight", Fx.Glow, new Color(0.8f, 0.9f, 1f, 0.6f), 4);
            if (_weight != null)
            {
                // Hidden when the player is dead, even if force is still stored.
                _weight.gameObject.SetActive(alive && stored > 0.01f);
                _weight.transform.localPosition = new Vector3(0f, -0.9f, 0f);
                _weight.transform.localScale = new Vector3(1.2f + 1.6f * stored, 0.35f + 0.3f * stored, 1f);
                _weight.color = new Color(0.8f, 0.9f, 1f, 0.25f + 0.5f * stored);
            }
        }
    }
}
