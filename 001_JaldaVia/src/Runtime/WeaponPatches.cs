/*
 * Hooks every bullet a Gun initialises and attaches this mod's weapon behaviour to it, and defines
 * the hot-potato bomb. The Harmony postfix reads the shooter's Weapon flags and gives the bullet a
 * TelletixBullet. It adds per-weapon extras only to bullets that are not split children, and
 * mirror bullets skip the steps that would spawn further mirrors or riders. Potato keeps one bomb
 * per attacker in a static map. The authority's Update decides passes and detonation and sends
 * them as RPCs through Perks, while Pass moves the bomb and Boom explodes it, dealing damage only
 * on the authority.
 */
namespace JaldaVia.Runtime
{
    using System;
    using JaldaVia.Core;
    using HarmonyLib;
    using UnityEngine;

    [HarmonyPatch(typeof(Gun), nameof(Gun.BulletInit))]
    internal static class BulletInitPatch
    {
        /// <summary>
        /// Runs after Gun.BulletInit, so the bullet is already set up by the game when the mod's
        /// parts are added.
        /// </summary>
        private static void Postfix(Gun __instance, GameObject bullet)
        {
            // Everything sits inside try/catch, so a failure here is logged instead of being
            // thrown back into the game's shooting code.
            try
            {
                if (bullet == null || __instance == null || __instance.player == null)
                {
                    return;
                }

                Weapon w = Loadout.Of(__instance.player);
                // None means no mod weapon, and the bullet is left as the game made it.
                if (w == Weapon.None)
                {
                    return;
                }

                // Reuses an existing TelletixBullet rather than adding a second one.
                TelletixBullet cb = bullet.GetComponent<TelletixBullet>() ?? bullet.AddComponent<TelletixBullet>();
                // Splitter's static flags mark whether the bullet being created right now is a
                // split child or a mirror; children get no per-weapon extras below.
                bool child = Splitter.InitialisingChild;
                cb.Init(__instance.player, w, child);

                // Arsenal receives true for both split children and mirror copies.
                Arsenal.OnBulletInit(__instance.player, bullet, child || Splitter.InitialisingMirror);

                if (!child)
                {
                    // Weapon is tested as bit flags, so one loadout can switch on several of these
                    // extras at once; the component check keeps one orb per bullet.
                    if ((w & Weapon.BlackHoleRound) != 0 && bullet.GetComponent<BlackHoleOrb>() == null)
                    {
                        bullet.AddComponent<BlackHoleOrb>().Init();
                    }

                    if ((w & Weapon.ChargeCannon) != 0)
                    {
                        cb.ApplyCharge(ChargeShots.For(__instance.player));
                    }

                    if ((w & Weapon.LightningArc) != 0)
                    {
                        NodeZaps.OnShot(__instance.player);
                    }

                    // Only the owner's client makes mirrors, and never from a bullet that is
                    // itself being built as a mirror.
                    if ((w & Weapon.Bipolar) != 0 && !Splitter.InitialisingMirror && Util.IsMine(__instance.player))
                    {
                        Bipolar.Mirror(__instance.player, bullet);
                    }

                    if ((w & Weapon.BulletRider) != 0 && !Splitter.InitialisingMirror)
                    {
                        Moves.OnBullet(__instance.player, bullet);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Warn("BulletInit: " + e.Message);
            }
        }
    }

    /// <summary>
    /// "Hot Potato": a bomb stuck on a player that passes to whoever comes close; when its fuse
    /// runs out it hits the holder for 2.5x the attacker's bullet damage and throws them up.
    /// </summary>
    internal sealed class Potato : MonoBehaviour
    {
        private Player _attacker;
        private Player _holder;
        private float _end;
        private float _lastPass;
        private float _nextBeep;
        private bool _boomSent;
        private AudioSource _fuse;
        private SpriteRenderer _body;
        private SpriteRenderer _glow;

        /// <summary>
        /// At most one live bomb per attacker id; entries that point at destroyed objects fail the
        /// != null checks and count as absent.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, Potato> ByAttacker
            = new System.Collections.Generic.Dictionary<int, Potato>();

        internal const float Fuse = 3f;
        internal const float PassRange = 1.4f;
        internal const float PassCooldown = 0.4f;
        internal const float DamageMultiplier = 2.5f;

        internal static bool HasLive(int attackerId)
        {
            return ByAttacker.TryGetValue(attackerId, out Potato p) && p != null;
        }

        internal static Player HolderOf(int attackerId)
        {
            return ByAttacker.TryGetValue(attackerId, out Potato p) && p != null ? p._holder : null;
        }

        internal static void Attach(Player attacker, Player holder)
        {
            // A further hit while the attacker's bomb is still live neither adds a bomb nor resets
            // the fuse.
            if (attacker == null || holder == null || HasLive(attacker.playerID))
            {
                return;
            }

            GameObject go = new GameObject("CGC_Potato");
            go.transform.position = holder.transform.position;
            Potato p = go.AddComponent<Potato>();
            p._attacker = attacker;
            p._holder = holder;
            // The fuse end is fixed here, and Pass does not change it, so passing never buys time.
            p._end = Time.time + 5f;
            // Starting _lastPass now means the bomb cannot pass during its first PassCooldown
            // seconds.
            p._lastPass = Time.time;
            p._glow = Fx.MakeSprite("glow", Fx.Glow, new Color(1f, 0.3f, 0.2f, 0.5f), 7);
            p._glow.transform.SetParent(go.transform, false);
            p._glow.transform.localScale = Vector3.one * PassRange;
            p._body = Fx.MakeSprite("bomb", Fx.Disc, new Color(0.15f, 0.15f, 0.18f, 1f), 8);
            p._body.transform.SetParent(go.transform, false);
            p._body.transform.localScale = Vector3.one * 0.6f;
            ByAttacker[attacker.playerID] = p;
            // A failure while setting up the fuse sound is swallowed, so the bomb still works,
            // only without the loop.
            try
            {
                p._fuse = Sfx.MakeSource(go.transform, "fuse");
                p._fuse.clip = Sfx.FuseLoop;
                p._fuse.loop = true;
                p._fuse.volume = 0.35f;
                p._fuse.Play();
            }
            catch { }

            Fx.Burst(holder.transform.position, 1.3f, new Color(1f, 0.5f, 0.2f, 0.9f));
            Sfx.Play(Sfx.PotatoStick, 0.6f);
        }

        private float _nextSpark;

        internal static void Pass(int attackerId, Player to)
        {
            if (to == null || !ByAttacker.TryGetValue(attackerId, out Potato p) || p == null)
            {
                return;
            }

            // Only the holder and the pass time change; the fuse keeps running.
            p._holder = to;
            p._lastPass = Time.time;
            Fx.Burst(to.transform.position, 1.1f, new Color(1f, 0.5f, 0.2f, 0.8f));
            Sfx.Play(Sfx.PotatoPass, 0.6f);
        }

        internal static void Boom(int attackerId)
        {
            if (!ByAttacker.TryGetValue(attackerId, out Potato p) || p == null)
            {
                return;
            }

            // Removed from the map first, so a second Boom for the same attacker finds nothing and
            // does nothing.
            ByAttacker.Remove(attackerId);
            Vector2 pos = p.transform.position;
            Fx.Burst(pos, 2.6f, new Color(1f, 0.55f, 0.2f, 1f));
            Perks.Sparks(pos, Vector2.up, new Color(1f, 0.7f, 0.3f, 1f), 180f, 8f, 20f, 16, 0.5f, 0.12f, 25f);
            Sfx.Explosion(pos);

            // The holder takes 2.5x from whoever fired it, even if they have since walked off.
            PowderCloud.Scatter(pos, 2.5f);
            // Damage and knockback come from the authority alone, and only while the holder is
            // alive; other clients see only the effects.
            if (Util.IsAuthority() && p._holder != null && Util.Alive(p._holder))
            {
                // The attacker's current bullet damage is scaled: 40 damage becomes 40 x 2.5 = 100
                // for the holder.
                float baseDamage = Util.BulletDamage(Util.GunOf(p._attacker));
                Util.Damage(p._holder, baseDamage * DamageMultiplier, pos + (Vector2.down * 0.1f), p._attacker);
                Util.Push(p._holder, Vector2.up * 5000f, 0.5f);
            }

            Destroy(p.gameObject);
        }

        internal static void ClearAll()
        {
            foreach (Potato p in ByAttacker.Values)
            {
                if (p != null)
                {
                    // Bombs are destroyed without exploding, and the map is emptied so Attach can
                    // start fresh.
                    Destroy(p.gameObject);
                }
            }

            ByAttacker.Clear();
        }

        private void Update()
        {
            // If the holder is gone or dead, the bomb disappears without exploding and frees the
            // attacker's slot.
            if (this._holder == null || !Util.Alive(this._holder))
            {
                if (this._attacker != null)
                {
                    ByAttacker.Remove(this._attacker.playerID);
                }

                Destroy(this.gameObject);
                return;
            }

            // hover above the head
            this.transform.position = this._holder.transform.position + new Vector3(0f, 1.4f, 0f);

            float remaining = this._end - Time.time;

            // pulse and flicker tell you how long you have left.
            float flicker = remaining < 1f ? 16f : 7f;
            if (this._glow != null)
            {
                this._glow.color = new Color(1f, 0.3f, 0.2f, 0.3f + (0.4f * (0.5f + 0.5f * Mathf.Sin(Time.time * flicker))));
            }

            // _nextSpark and _nextBeep start at 0, so the first frame both sparks and beeps;
            // sparks then come every 0.05 s.
            if (Time.time >= this._nextSpark)
            {
                this._nextSpark = Time.time + 0.05f;
                Perks.Sparks(this.transform.position + new Vector3(0.25f, 0.3f, 0f), Vector2.up, new Color(1f, 0.75f, 0.3f, 1f), 50f, 2f, 5f, 1, 0.25f, 0.05f, 12f);
            }

            if (Time.time >= this._nextBeep)
            {
                Sfx.Play(Sfx.Beep, 0.2f);
                // The beep gap shrinks with the time left: 5 s or more gives 0.5 s, 2.5 s gives
                // 0.3 s, and 0 gives 0.1 s.
                this._nextBeep = Time.time + Mathf.Lerp(0.1f, 0.5f, Mathf.Clamp01(remaining / 5f));
            }

            // Everything below decides outcomes and runs only on the authority; other clients just
            // animate.
            if (!Util.IsAuthority())
            {
                return;
            }

            if (remaining <= 0f)
            {
                // _boomSent keeps this to one RPC, because Update goes on running until the bomb
                // is destroyed.
                if (!this._boomSent)
                {
                    this._boomSent = true;
                    // Tell everyone, not just the holder.
                    UnboundLib.NetworkingManager.RPC(typeof(Perks), nameof(Perks.RPCA_PotatoBoom), this._attacker.playerID);
                }

                return;
            }

            // No pass is tried within PassCooldown of the last pass.
            if (Time.time - this._lastPass < PassCooldown || PlayerManager.instance == null)
            {
                return;
            }

            // Any other living player within PassRange of the holder takes the bomb, the attacker
            // included; the first one found in the player list wins.
            foreach (Player p in PlayerManager.instance.players)
            {
                if (p == null || p == this._holder || !Util.Alive(p))
                {
                    continue;
                }

                if (((Vector2)p.transform.position - (Vector2)this._holder.transform.position).magnitude <= PassRange)
                {
                    // _lastPass is set here as well as in Pass, so this loop sends no second pass
                    // during the next PassCooldown seconds, even before Pass has run.
                    this._lastPass = Time.time;
                    UnboundLib.NetworkingManager.RPC(typeof(Perks), nameof(Perks.RPCA_PotatoPass), this._attacker.playerID, p.playerID);
                    return;
                }
            }
        }
    }
}
