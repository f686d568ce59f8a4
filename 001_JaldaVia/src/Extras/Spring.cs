/*
 * Lets players who hold the Spring Loaded stack charge a jump by crouching on the ground, and
 * releases that charge as a larger jump multiplier. Tick, on the owning client, adds frame time to
 * a per-player charge up to FullCharge, with effects at each quarter mark and at full charge. Jump
 * receives the outgoing multiplier, applies the Wild jump scale, then consumes any stored charge
 * for that player.
 */
using System.Collections.Generic;
using JaldaVia.Core;
using JaldaVia.Runtime;
using UnityEngine;

namespace JaldaVia.Extras
{
    internal static class Spring
    {
        internal const float FullCharge = 1f;
        internal const float Bonus = 0.9f;

        private static readonly Dictionary<int, float> Charge = new Dictionary<int, float>();

        internal static void ResetAll()
        {
            Charge.Clear();
        }

        internal static void Tick()
        {
            if (PlayerManager.instance == null || PlayerManager.instance.players == null) return;
            // Frame time is capped at 0.05, so one long frame adds at most that much charge.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            List<Player> players = PlayerManager.instance.players;

            for (int i = 0; i < players.Count; i++)
            {
                Player p = players[i];
                if (p == null) continue;
                try
                {
                    if (!Util.IsMine(p) || !Util.Alive(p) || !Loadout.Has(p, Stacks.SpringLoaded)) continue;
                    // Letting go of crouch or leaving the ground pauses charging but keeps the
                    // stored charge until the next jump or ResetAll.
                    if (!Controls.CrouchHeld(p) || !Movement.Ground(p, Movement.GroundReach(p) + 0.3f)) continue;

                    float before;
                    Charge.TryGetValue(p.playerID, out before);
                    float now = Mathf.Min(FullCharge, before + dt);
                    Charge[p.playerID] = now;

                    // Fires when the charge crosses a quarter mark, e.g. 0.24 to 0.26 moves the
                    // quarter count from 0 to 1.
                    if (now < FullCharge && (int)(before * 4f) != (int)(now * 4f))
                    {
                        Fx.Burst(((Vector2)p.transform.position) + Vector2.down * 0.6f,
                            0.35f + 0.5f * now, new Color(0.75f, 0.9f, 1f, 0.5f));
                    }
                    if (before < FullCharge && now >= FullCharge)
                    {
                        Controls.Trace("Spring Loaded: fully charged, player " + p.playerID);
                        Fx.Burst(p.transform.position, 1.1f, new Color(0.75f, 0.9f, 1f, 0.8f));
                    }
                }
                catch (System.Exception e)
                {
                    Guard.Warn("Spring Loaded", e);
                }
            }
        }

        internal static float Jump(PlayerJump jump, float multiplier)
        {
            try
            {
                if (jump == null) return multiplier;
                Player owner = jump.GetComponent<Player>() ?? jump.GetComponentInParent<Player>();

                multiplier *= Wild.JumpScale(owner);

                // Returns early when nobody holds charge, after the Wild scale has already been
                // applied.
                if (Charge.Count == 0) return multiplier;
                if (owner == null || !Util.IsMine(owner)) return multiplier;

                float charge;
                if (!Charge.TryGetValue(owner.playerID, out charge)) return multiplier;
                // Any jump consumes the charge; below 0.05 it is discarded with no bonus.
                Charge.Remove(owner.playerID);
                if (charge < 0.05f) return multiplier;

                float scale = Stacks.Scale(owner, Stacks.SpringLoaded);
                Fx.Burst(((Vector2)owner.transform.position) + Vector2.down * 0.6f, 0.8f + charge,
                    new Color(0.75f, 0.9f, 1f, 0.8f));
                Controls.Trace("Spring Loaded: released " + charge.ToString("0.00") + " for player " + owner.playerID);

                // e.g. full charge at stack scale 1 multiplies the jump by 1.9, and half charge by
                // 1.45.
                return multiplier * (1f + Bonus * Mathf.Clamp01(charge / FullCharge) * scale);
            }
            catch (System.Exception e)
            {
                Guard.Warn("Spring Loaded", e);
                return multiplier;
            }
        }
    }
}
