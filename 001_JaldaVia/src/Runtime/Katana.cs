using System;
using System.Collections.Generic;
using System.Linq;
using JaldaVia.Core;
using UnboundLib;
using UnboundLib.Networking;
using HarmonyLib;
using UnityEngine;

namespace JaldaVia.Runtime
{
    // A melee weapon: the gun becomes a katana.
    //
    // FIRE SWINGS. ONE BUTTON. A tap of fire slashes the ready katana; the gun's
    // reload time is how long the next draw takes.
    //
    // PARRY is a short window after the slash: enemy bullets that fly through
    // the arc come back at the player who fired them.
    //
    // LASER KATANA: holding the laser adds a beam swept down the blade, with a
    // long draw.
    internal sealed class Katana : MonoBehaviour
    {
        // Multiplier on the gun's bullet damage.
        internal const float Share = 1.3f;
        // Arc in degrees; more projectiles widen it.
        internal const float BaseArc = 100f;
        internal const float ArcPerProjectile = 15f;
        internal const float MaxArc = 200f;
        // Range of the blade.
        internal const float BaseReach = 3.2f;
        // Laser Katana: the beam reaches this far beyond the blade.
        internal const float BeamReachMult = 4.5f;
        internal const float MaxBeamReach = 16f;
        // The parry window; bounces lengthen it.
        internal const float BaseParry = 0.2f;
        internal const float ParryPerBounce = 0.03f;
        internal const float MaxBounces = 5f;
        // Each converted gun card adds damage; extra clip rounds add some more, capped.
        internal const float ConvertBonus = 0.1f;
        internal const float RoundBonus = 0.04f;
        internal const float MaxRoundBonus = 0.4f;
        internal const float MinCooldown = 0.35f;
        // How soon the blade is back after a clean parry: you won the exchange.
        internal const float ParryReady = 0.25f;
        /// <summary>
        /// SwingTime plus the 0.18s smear fade in Draw adds up to ShowTime.
        /// </summary>
        internal const float SwingTime = 0.12f;
        internal const float ShowTime = 0.3f;
        // A parried round goes back fast.
        internal const float DeflectBoost = 1.25f;
        // Knockback of a clean cut.
        internal const float Knock = 4200f;
        // Gun cards that the katana turns into extra slash damage.
        internal const Weapon Converts = Weapon.Laser | Weapon.Sawblade | Weapon.SplitterPods |
                                         Weapon.Railgun | Weapon.ChargeCannon | Weapon.BoxLauncher |
                                         Weapon.Bipolar | Weapon.BlackHoleRound | Weapon.ReloadRelay |
                                         Weapon.BulletRider | Weapon.BlackPowder | Weapon.LastWord |
                                         Weapon.VacuumChamber;

        private static readonly Dictionary<int, Katana> ByPlayer = new Dictionary<int, Katana>();

        private Player _p;
        /// <summary>
        /// -99 keeps the blade sheathed from the start, and a zero ready time means the first slash
        /// is available at once.
        /// </summary>
        private float _slashAt = -99f, _readyAt = 0f;
        private float _parryUntil = 0f;
        private float _arc = BaseArc, _beam = 0f;
        private float _reach = BaseReach;
        private Vector2 _aim = Vector2.right;
        private bool _readyShown = true;
        private bool _fireWasHeld = false;
        private readonly HashSet<ProjectileHit> _deflected = new HashSet<ProjectileHit>();

        // The visible parts of the sword.
        private GameObject _rig;
        private SpriteRenderer _sheath, _hilt, _glint, _blade, _edge, _smear;
        private SpriteRenderer _beamGlow, _beamCore;
        private string _lastSummary;
        private KatanaStats _shown;
        private bool _haveShown;
        private int _lastCards = -1;

        internal bool Drawn { get { return Time.time - _slashAt < ShowTime; } }
        internal bool Ready { get { return Time.time >= _readyAt; } }
        internal bool Parrying { get { return Time.time < _parryUntil; } }
        internal float ReadyAt { get { return _readyAt; } }

        // ---------------------------------------------------------------------
        // Registry.

        internal static void Ensure(Player p)
        {
            if (p == null) return;
            // A destroyed component compares equal to null in Unity, so a stale entry gets
            // replaced rather than kept.
            if (ByPlayer.TryGetValue(p.playerID, out var k) && k != null) return;
            k = p.gameObject.AddComponent<Katana>();
            k._p = p;
            k.Build();
            ByPlayer[p.playerID] = k;
        }

        internal static Katana Of(Player p)
        {
            return p != null && ByPlayer.TryGetValue(p.playerID, out var k) ? k : null;
        }

        internal static bool Active(Player p)
        {
            // Only while no other melee head (Hammer, Wrecking Ball) is held.
            return p != null && Loadout.Has(p, Weapon.Katana) &&
                   !Loadout.Has(p, Weapon.KineticHammer) && !Loadout.Has(p, Weapon.WreckingBall);
        }

        // Per round: nothing the previous round left may strand the next one's
        // first slash.
        internal static void ClearAll()
        {
            // Components destroyed since registration read as null and are skipped.
            foreach (var k in ByPlayer.Values)
            {
                if (k == null) continue;
                k._readyAt = 0f;
                k._slashAt = -99f;
                k._parryUntil = 0f;
                k._deflected.Clear();
                k._readyShown = true;
            }
        }

        // The gun's own stats, once, for both the slash and the narration.
        internal static KatanaStats StatsFor(Player p)
        {
            var g = Util.GunOf(p);

            var st = default(KatanaStats);

            // Count the held gun cards the katana converts.
            var held = Loadout.Of(p);
            // Weapon is a 64-bit flag set. Each converting card held adds one to Converted.
            for (int bit = 0; bit < 64; bit++)
            {
                var w = (Weapon)(1L << bit);
                if ((Converts & w) != 0 && (held & w) != 0) st.Converted++;
            }

            // At least one projectile, so the arc never drops below BaseArc. Three projectiles
            // give 130 degrees, and eight would give 205, capped to 200.
            int count = g == null ? 1 : Mathf.Max(1, g.numberOfProjectiles);
            float speed = g != null && g.projectileSpeed > 0f ? g.projectileSpeed : 1f;
            int bounces = g == null ? 0 : Mathf.Clamp(g.reflects, 0, (int)MaxBounces);

            var ammo = g == null ? null : g.GetComponentInChildren<GunAmmo>(true);
            // With no ammo component the clip counts as 3, giving no extra rounds.
            int clip = ammo == null ? 3 : ammo.maxAmmo;
            st.ExtraRounds = Mathf.Max(0, clip - 3);
            // Extra rounds add 4% each up to 40%, reached at 10 extra. A clip of 8 gives 5 extra,
            // which is 20%.
            var ammoBonus = Mathf.Min(MaxRoundBonus, RoundBonus * st.ExtraRounds);
            // Example: bullet damage 50 gives 65, and two converted cards make 78. Five extra
            // rounds then make 93.6.
            st.Damage = Util.BulletDamage(g) * Share * (1f + ConvertBonus * st.Converted) * (1f + ammoBonus);
            // More projectiles widen the arc; faster bullets reach further.
            st.Arc = Mathf.Min(MaxArc, BaseArc + ArcPerProjectile * (count - 1));
            // Reach scales with the square root of bullet speed, kept to 2.56 to 5.12. Speed 2
            // gives about 4.5.
            st.Reach = BaseReach * Mathf.Clamp(Mathf.Sqrt(speed), 0.8f, 1.6f);
            // Bounces are clamped to 0 to 5, so parry runs from 0.2s to 0.35s. Three bounces give
            // 0.29s.
            st.Parry = BaseParry + ParryPerBounce * bounces;
            // The draw is the gun's own reload, 2s when there is none to read.
            float draw = 2f;
            // If reading the reload time throws, the draw stays at 2s.
            try { if (ammo != null) draw = ammo.ReloadTime(); } catch { }
            st.Cooldown = Mathf.Max(MinCooldown, draw);

            if ((Loadout.Of(p) & Weapon.Laser) != 0)
            {
                st.LaserBlade = true;
                // A base reach of 3.2 gives a 14.4 beam. Any reach above about 3.56 hits the 16
                // cap.
                st.BeamReach = Mathf.Min(MaxBeamReach, st.Reach * BeamReachMult);
                // Beam damage from the same effective shots/damage as the laser.
                float perShot = g == null ? 1f : Mathf.Max(0f, g.damage * g.bulletDamageMultiplier);
                st.BeamDamage = (float)(Rules.LaserDps(count, perShot) * Rules.LaserDuration(count));
                // The laser blade draws slowly: at least 5s.
                st.Cooldown = Mathf.Max(st.Cooldown, 5f);
            }
            return st;
        }

        // Three numbers a player can act on, and the changes a card makes.
        internal static string Summary(KatanaStats st)
        {
            string line = "DMG " + Mathf.RoundToInt(st.Damage)
                + "  ARC " + Mathf.RoundToInt(st.Arc)
                + "  REACH " + st.Reach.ToString("0.0")
                + "  PARRY " + st.Parry.ToString("0.00") + "S"
                + "  DRAW " + st.Cooldown.ToString("0.0") + "S";
            if (st.LaserBlade)
                line += "  LASER " + Mathf.RoundToInt(st.BeamDamage) + " DMG TO " + st.BeamReach.ToString("0.0");
            return line;
        }

        // What a pick changed, in words and in damage - this is the screen the
        // player reads between rounds to know what they are building.
        internal static List<string> Changes(KatanaStats before, KatanaStats after)
        {
            var lines = new List<string>();
            if (after.LaserBlade && !before.LaserBlade)
                lines.Add("LASER KATANA: SWEEP " + Mathf.RoundToInt(after.BeamDamage)
                    + " DMG, REACH " + after.BeamReach.ToString("0.0"));
            // Only one damage line per pick. Converted cards win over clip size, which wins over
            // any other damage change.
            if (after.Converted > before.Converted)
                lines.Add("GUN CARD BECOMES SLASH +" + Mathf.RoundToInt(10f * (after.Converted - before.Converted)) + " DMG");
            else if (after.ExtraRounds != before.ExtraRounds)
                lines.Add("AMMO BECOMES SLASH " + Signed(after.Damage - before.Damage) + " DMG");
            else if (Mathf.Abs(after.Damage - before.Damage) > 0.5f)
                lines.Add("SLASH " + Signed(after.Damage - before.Damage) + " DMG");
            if (Mathf.Abs(after.Arc - before.Arc) > 0.5f)
                lines.Add("BULLETS BECOME ARC " + Signed(after.Arc - before.Arc));
            if (Mathf.Abs(after.Reach - before.Reach) > 0.05f)
                lines.Add("SPEED BECOMES REACH " + (after.Reach > before.Reach ? "+" : "-")
                    + Mathf.Abs(after.Reach - before.Reach).ToString("0.0"));
            if (Mathf.Abs(after.Parry - before.Parry) > 0.005f)
                lines.Add("BOUNCES BECOME PARRY +" + (after.Parry - before.Parry).ToString("0.00") + "S");
            if (Mathf.Abs(after.Cooldown - before.Cooldown) > 0.05f)
                lines.Add("NEXT DRAW " + after.Cooldown.ToString("0.0") + "S");
            return lines;
        }

        private static string Signed(float v) { return (v >= 0 ? "+" : "-") + Mathf.RoundToInt(Mathf.Abs(v)); }

        // ---------------------------------------------------------------------
        // The blade.

        private void Build()
        {
            // The rig is a separate root object, not a child of the player. Draw places it every
            // frame, and OnDestroy must remove it.
            _rig = new GameObject("CGC_Katana");
            _sheath = Part("CGC_KatanaSheath", Fx.Pixel, new Color(0.16f, 0.12f, 0.14f, 1f), 4);
            _hilt   = Part("CGC_KatanaHilt",   Fx.Pixel, new Color(0.75f, 0.2f, 0.18f, 1f), 4);
            _glint  = Part("CGC_KatanaGlint",  Fx.Glow,  new Color(1f, 1f, 1f, 0f), 6);
            _smear  = Part("CGC_KatanaArc",    Fx.SoftLine, new Color(0.85f, 0.95f, 1f, 0f), 7);
            _blade  = Part("CGC_KatanaBlade",  Fx.Pixel, new Color(0.86f, 0.90f, 0.95f, 1f), 8);
            _edge   = Part("CGC_KatanaEdge",   Fx.Pixel, new Color(1f, 1f, 1f, 1f), 9);

            var c = Util.ColourOf(_p);
            _beamGlow = Part("CGC_KatanaBeam",   Fx.SoftLine, new Color(c.r, c.g, c.b, 0f), 7);
            _beamCore = Part("CGC_KatanaBeamCore", Fx.Pixel,  new Color(1f, 1f, 1f, 0f), 8);
            // The beam parts stay hidden until a laser slash draws them.
            _beamGlow.gameObject.SetActive(false);
            _beamCore.gameObject.SetActive(false);
        }

        private SpriteRenderer Part(string name, Sprite sprite, Color c, int order)
        {
            var s = Fx.MakeSprite(name, sprite, c, order);
            s.transform.SetParent(_rig.transform, false);
            return s;
        }

        // The rig dies with the component.
        private void OnDestroy()
        {
            if (_rig != null) Destroy(_rig);
            // Only remove the entry if it still points at this instance, so a newer component
            // registered under the same ID survives.
            if (_p != null && ByPlayer.TryGetValue(_p.playerID, out var k) && k == this)
                ByPlayer.Remove(_p.playerID);
        }

        // ---------------------------------------------------------------------
        // The sword.

        private void Update()
        {
            // The component goes with its player or its card.
            if (_p == null) { Destroy(this); return; }
            // Destroying here also unregisters the component through OnDestroy. A later RPCA_Slash
            // recreates it through Ensure.
            if (!Active(_p)) { Destroy(this); return; }

            // The display comes down with the body.
            bool alive = Util.Alive(_p);
            _rig.SetActive(alive);
            // Clearing this while dead means fire still held at revival counts as a fresh tap, so
            // it slashes if the blade is ready.
            if (!alive) { _fireWasHeld = false; return; }

            // The work - the owner only.
            if (Util.IsMine(_p)) { Drive(); Announce(); }
            // The blade - and only after the work, so a slash reads that frame's aim.

            Deflect();
            Draw();
        }

        // Narrates the katana's stats whenever the card count changes.
        private void Announce()
        {
            int cards = _p.data != null && _p.data.currentCards != null ? _p.data.currentCards.Count : 0;
            // Stats are recomputed only when the card count changes, so swapping one card for
            // another at the same count is not narrated.
            if (cards == _lastCards) return;
            _lastCards = cards;

            var stats = StatsFor(_p);
            var summary = Summary(stats);
            // The summary rounds its numbers, so a change too small to show in it produces no
            // lines.
            if (summary == _lastSummary) return;

            List<string> lines = _haveShown ? Changes(_shown, stats)
                : new List<string> { "FIRE TO SLASH", "TIME IT TO PARRY" };
            _lastSummary = summary;
            _shown = stats;
            _haveShown = true;
            Plugin.Log("Katana: " + summary);
            // At most four lines, stacked bottom-up.
            for (int i = 0; i < lines.Count && i < 4; i++)
                JaldaVia.Modes.FloatingLabel.Show(_p, lines[i],
                    new Color(0.85f, 0.95f, 1f, 1f), lines.Count - 1 - i);
        }

        private void Drive()
        {
            bool held = Controls.FireHeld(_p);
            // Only the press edge slashes; holding fire never repeats.
            bool tapped = held && !_fireWasHeld;
            _fireWasHeld = held;

            // The sheathe sound plays once per draw, when the cooldown ends.
            if (!_readyShown && Ready) { _readyShown = true; Sfx.Play(Sfx.KatanaSheathe, 0.35f); }
            if (tapped && Ready) Slash();
        }

        // The owner's slash: announces the swing, then hits every enemy in the
        // arc, applying the held cards' on-hit effects, and cuts the wall ahead.
        private void Slash()
        {
            var g = Util.GunOf(_p);
            var st = StatsFor(_p);
            Vector2 aim = Util.AimDirection(g);
            // A near-zero aim falls back to the right, before Normalize could act on it.
            if (aim.sqrMagnitude < 0.01f) aim = Vector2.right;
            aim.Normalize();

            // The cooldown is read from stats recomputed at the moment of the slash, so a card
            // picked mid-round counts at once.
            _readyAt = Time.time + st.Cooldown;
            _readyShown = false;
            // Aim, arc, reach, slash time and parry window are set only inside RPCA_Slash, never
            // here. The owner's own blade and parry depend on that call arriving.
            NetworkingManager.RPC(typeof(Katana), "RPCA_Slash",
                _p.playerID, aim.x, aim.y, st.Arc, st.Reach, st.Parry, st.LaserBlade ? st.BeamReach : 0f);
            Perks.ArmPotato(_p);

            var held = Loadout.Of(_p);
            var me = (Vector2)_p.transform.position;
            float half = st.Arc * 0.5f;
            bool hitSomeone = false;

            if (PlayerManager.instance != null)
            {
                foreach (var enemy in PlayerManager.instance.players)
                {
                    if (!Util.Alive(enemy) || !Util.IsEnemy(_p, enemy)) continue;
                    var at = (Vector2)enemy.transform.position;
                    var to = at - me;
                    // Enemies within 0.2 units count whatever the angle, where the direction to
                    // them is too short to measure.
                    if (to.sqrMagnitude > 0.04f && Vector2.Angle(aim, to) > half) continue;

                    // The extra 0.5 lets a body whose centre sits just past the tip still be cut.
                    bool inReach = to.magnitude <= st.Reach + 0.5f;
                    // Only the beam checks for ground in the way; the blade is never stopped by
                    // walls.
                    bool inBeam = st.LaserBlade && to.magnitude <= st.BeamReach + 0.5f && !Blocked(me, at);
                    if (!inReach && !inBeam) continue;
                    hitSomeone = true;

                    // An enemy inside blade reach with the laser held takes both the beam and the
                    // blade.
                    if (inBeam)
                    {
                        Util.Damage(enemy, st.BeamDamage, me, _p);
                        NetworkingManager.RPC(typeof(Katana), "RPCA_BeamCut", at.x, at.y, aim.x, aim.y);
                    }
                    if (!inReach) continue;

                    Util.Damage(enemy, st.Damage, me, _p);
                    // The push is tilted upward: aim plus a quarter up, normalized, times Knock.
                    Util.Push(enemy, (aim + Vector2.up * 0.25f).normalized * Knock, 0.4f);
                    NetworkingManager.RPC(typeof(Katana), "RPCA_Cut", at.x, at.y, aim.x, aim.y);

                    if ((held & Weapon.LightningArc) != 0)
                    {
                        var next = Payload.ChainTarget(_p, enemy, at);
                        if (next != null)
                        {
                            Util.Damage(next, st.Damage * (float)Rules.LightningMultiplier, at, _p);
                            NetworkingManager.RPC(typeof(Net), "RPCA_Arc",
                                at.x, at.y, next.transform.position.x, next.transform.position.y);
                        }
                    }
                    // Paint is sent only when this player is not already the enemy's painter.
                    if ((held & Weapon.Paintball) != 0 && Paint.PainterOf(enemy) != _p)
                        NetworkingManager.RPC(typeof(Arsenal), "RPCA_Paint", enemy.playerID, _p.playerID, at.x, at.y);
                    if ((held & Weapon.Harpoon) != 0)
                        Util.Push(enemy, Payload.PullForce(at, me) * 0.6f, 0.4f);
                    if ((held & Weapon.Shockwave) != 0)
                        Net.SendSpawn(HazardKind.Shockwave, _p, at, Vector2.up, aim, Util.BulletDamage(g));
                    if ((held & Weapon.GravityWell) != 0)
                        Net.SendSpawn(HazardKind.Well, _p, at, Vector2.up, aim, Util.BulletDamage(g));
                    Perks.TryPotato(_p, enemy);
                }
            }

            var wall = Physics2D.Raycast(me, aim, st.Reach, Util.GroundMask);
            // Player colliders on the ground layer are ignored, so only real terrain counts as a
            // wall.
            if (wall && wall.collider != null && Util.PlayerFromCollider(wall.collider) == null)
            {
                // The wall spark plays only when nobody was cut, aimed into the surface.
                if (!hitSomeone)
                    NetworkingManager.RPC(typeof(Katana), "RPCA_Cut",
                        wall.point.x, wall.point.y, -wall.normal.x, -wall.normal.y);
                if ((held & (Weapon.Mines | Weapon.RemoteCharges)) != 0)
                    Net.SendSpawn(HazardKind.Charge, _p, wall.point, wall.normal, aim, Util.BulletDamage(g));
                if ((held & Weapon.HostileArchitecture) != 0)
                    NetworkingManager.RPC(typeof(Perks), "RPCA_BridgeMark", _p.playerID, wall.point.x, wall.point.y);
            }
        }

        // True when ground stands between the two points.
        private static bool Blocked(Vector2 from, Vector2 to)
        {
            var d = to - from;
            float len = d.magnitude;
            // Points this close count as unblocked, and this also avoids dividing by a near-zero
            // length.
            if (len < 0.05f) return false;
            var hit = Physics2D.Raycast(from, d / len, len, Util.GroundMask);
            return hit && hit.collider != null && Util.PlayerFromCollider(hit.collider) == null;
        }

        // Where the beam landed, on everyone.
        [UnboundRPC]
        public static void RPCA_BeamCut(float x, float y, float dx, float dy)
        {
            var to = new Vector2(x, y);
            Fx.Burst(to, 1.6f, new Color(1f, 0.6f, 0.4f, 0.9f));
            Perks.Sparks(to, new Vector2(dx, dy), new Color(1f, 0.7f, 0.5f, 1f), 50f, 6f, 16f, 10, 0.3f, 0.06f, 10f);
            Sfx.Play(Sfx.Hit, 0.5f);
        }

        // A slash arrived. Everyone derives the arc; the owner did the damage.
        [UnboundRPC]
        public static void RPCA_Slash(int pid, float ax, float ay, float arc, float reach, float parry, float beam)
        {
            var p = Util.PlayerById(pid);
            if (p == null) return;
            // Remote clients get the component on the first slash they see. If the player is not
            // Active, Update destroys it again on the next frame.
            Ensure(p);
            var k = Of(p);
            if (k == null) return;

            k._aim = new Vector2(ax, ay);
            k._arc = arc;
            k._reach = reach;
            k._beam = beam;
            k._slashAt = Time.time;
            if (beam > 0f) Sfx.Play(Sfx.Start, 0.5f);
            k._parryUntil = Time.time + parry;
            // A new slash opens a fresh window in which rounds already deflected once can be
            // turned again.
            k._deflected.Clear();
            Sfx.Play(Sfx.KatanaDraw, 0.45f);
            Sfx.Play(Sfx.KatanaSlash, 0.55f);
        }

        // The world end of a cut - on everyone, because it is the same call for
        // everyone: a slash is a hit you can see land.
        [UnboundRPC]
        public static void RPCA_Cut(float x, float y, float dx, float dy)
        {
            var to = new Vector2(x, y);
            Fx.Burst(to, 1.2f, new Color(0.9f, 0.97f, 1f, 0.9f));
            Perks.Sparks(to, new Vector2(dx, dy), new Color(1f, 1f, 1f, 1f), 50f, 6f, 14f, 6, 0.2f, 0.05f, 0f);
        }

        // A parry, announced to everyone; the parrying player also gets the
        // blade back early.
        [UnboundRPC]
        public static void RPCA_Parry(int pid, float x, float y)
        {
            var p = Util.PlayerById(pid);
            var at = new Vector2(x, y);
            Fx.Burst(at, 1.8f, new Color(1f, 1f, 1f, 1f));
            Perks.Sparks(at, Vector2.up, new Color(0.85f, 0.95f, 1f, 1f), 180f, 6f, 16f, 10, 0.3f, 0.06f, 0f);
            Sfx.Play(Sfx.KatanaParry, 0.6f);
            var k = Of(p);
            if (k != null && Util.IsMine(p))
            {
                // Min means a parry can only shorten the wait, never lengthen a draw that was
                // already nearly done.
                k._readyAt = Mathf.Min(k._readyAt, Time.time + ParryReady);
                JaldaVia.Modes.FloatingLabel.Show(p, "PARRY", new Color(0.85f, 0.95f, 1f, 1f));
            }
        }

        // ---------------------------------------------------------------------
        // The parry: anything already flying that the arc catches turns around.

        private void Deflect()
        {
            if (!Parrying) return;
            var me = (Vector2)_p.transform.position;
            float half = _arc * 0.5f;
            foreach (var ph in UnityEngine.Object.FindObjectsOfType<ProjectileHit>())
            {
                // A round is deflected at most once per parry window. _deflected is emptied only
                // when a new slash arrives or the round resets.
                if (ph == null || ph.ownPlayer == null || ph.ownPlayer == _p || _deflected.Contains(ph)) continue;
                if (!Util.IsEnemy(_p, ph.ownPlayer)) continue;
                if (ph.transform.localScale.sqrMagnitude < 0.0001f) continue;   // the shell pool
                var to = (Vector2)ph.transform.position - me;
                if (to.magnitude > _reach + 0.6f) continue;
                // The parry cone is ArcPerProjectile degrees wider on each side than the slash,
                // with 0.6 extra reach. For a 100 degree arc, bullets within 65 degrees of the aim
                // turn around.
                if (to.sqrMagnitude > 0.04f && Vector2.Angle(_aim, to) > half + ArcPerProjectile) continue;
                var mt = ph.GetComponent<MoveTransform>();
                if (mt == null) continue;

                _deflected.Add(ph);
                // The return speed is at least 20 before the boost. A round at 40 goes back at 50,
                // and a slow one at 8 goes back at 25.
                float speed = Mathf.Max(20f, ((Vector2)mt.velocity).magnitude) * DeflectBoost;
                // Reversing the incoming flight and adding the aim bends the return toward where
                // the blade points. When the two cancel out, normalized gives a zero vector and
                // the check below falls back to the aim alone.
                var dir = -((Vector2)mt.velocity).normalized + _aim;
                dir = dir.normalized;
                if (dir.sqrMagnitude < 0.01f) dir = _aim;

                var owner = ph.ownPlayer;
                if (owner != null && Util.Alive(owner))
                {
                    var aimed = ((Vector2)owner.transform.position - (Vector2)ph.transform.position).normalized;
                    // A dot above 0.5 means within about 60 degrees of the line to the shooter, so
                    // the round snaps straight back at them. Outside that cone it keeps the
                    // blended direction.
                    if (Vector2.Dot(aimed, dir) > 0.5f) dir = aimed;
                }

                mt.velocity = dir * speed;
                ph.transform.position = (Vector2)ph.transform.position + dir * 0.4f;
                // Taking ownership means later hits credit this player. The ownPlayer == _p check
                // also skips this round on every following frame. The shooter, listed as already
                // hit since it fired, is taken off the list so the round can hit them.
                ph.RemoveOwnPlayerFromPlayersHit();
                ph.ownPlayer = _p;
                // Every client turns the round around locally. Only the owner announces it, so the
                // parry effect plays once per round.
                if (Util.IsMine(_p))
                    NetworkingManager.RPC(typeof(Katana), "RPCA_Parry",
                        _p.playerID, ph.transform.position.x, ph.transform.position.y);
            }
        }

        // ---------------------------------------------------------------------
        // The drawing.

        private void Draw()
        {
            var at = (Vector2)_p.transform.position;
            // Player scale is kept between 0.5 and 3 so the sheath and hilt stay visible and in
            // proportion.
            float s = Mathf.Clamp(Mathf.Abs(_p.transform.localScale.y), 0.5f, 3f);
            bool cut = Drawn;

            // The sheath across the back, the hilt over the shoulder.
            var sheathe = at + new Vector2(-0.45f, 0.35f) * s;
            var sheatheTip = at + new Vector2(0.35f, -0.65f) * s;

            Fx.PlaceLine(_sheath, sheathe, sheatheTip, 0.14f * s);
            var hand = sheathe + (sheathe - sheatheTip).normalized * 0.35f * s;
            _hilt.gameObject.SetActive(!cut);
            if (!cut) Fx.PlaceLine(_hilt, sheathe, hand, 0.12f * s);

            // The ready flash: a white catch on the guard the moment the draw
            // finishes, easing out.
            float t = Time.time - _readyAt;
            // The flash lasts 0.35s after the draw ends, fading linearly from full.
            float flash = Ready && t < 0.35f ? 1f - t / 0.35f : 0f;
            _glint.transform.position = hand;
            _glint.transform.localScale = Vector3.one * (0.6f + flash) * s;
            _glint.color = new Color(1f, 1f, 1f, flash * 0.8f);

            _blade.gameObject.SetActive(cut);
            _edge.gameObject.SetActive(cut);
            _smear.gameObject.SetActive(cut);
            if (cut)
            {
                // Drawn from the aim, not hardcoded, so it swings with the player:
                // a fast crescent from one end of the arc to the other over
                // `SwingTime`, with the bright tail a beat behind it.
                float swing = Mathf.Clamp01((Time.time - _slashAt) / SwingTime);
                // This is a quadratic ease-out: halfway through the swing the blade has covered
                // 75% of the arc.
                float eased = 1f - (1f - swing) * (1f - swing);
                float half = _arc * 0.5f;
                float aimDeg = Mathf.Atan2(_aim.y, _aim.x) * Mathf.Rad2Deg;
                // Mirroring by facing makes the swing run from the upper end of the arc to the
                // lower end whichever way the player faces.
                float side = _aim.x >= 0f ? 1f : -1f;
                float bladeDeg = aimDeg + side * Mathf.Lerp(half, -half, eased);
                float bladeRad = bladeDeg * Mathf.Deg2Rad;
                var dir = new Vector2(Mathf.Cos(bladeRad), Mathf.Sin(bladeRad));

                var bladeFrom = at + dir * 0.45f * s;
                var bladeTo = at + dir * _reach;
                Fx.PlaceLine(_blade, bladeFrom, bladeTo, 0.13f);
                Fx.PlaceLine(_edge, bladeFrom + dir * 0.2f, bladeTo, 0.04f);

                // The smear trails the swing from the arc's start and fades after it.
                float smearT = 1f - Mathf.Clamp01((Time.time - _slashAt - SwingTime) / 0.18f);
                float tailDeg = aimDeg + side * half;
                float tailRad = tailDeg * Mathf.Deg2Rad;
                var tail = at + new Vector2(Mathf.Cos(tailRad), Mathf.Sin(tailRad)) * _reach * 0.85f;
                Fx.PlaceLine(_smear, tail, at + dir * _reach * 0.85f, 0.5f);
                _smear.color = new Color(0.85f, 0.95f, 1f, 0.45f * smearT);
                var bc = _blade.color;
                _blade.color = new Color(bc.r, bc.g, bc.b, smearT);
                _edge.color = new Color(1f, 1f, 1f, smearT);

                bool beaming = _beam > 0f;
                _beamGlow.gameObject.SetActive(beaming);
                _beamCore.gameObject.SetActive(beaming);
                if (beaming)
                {
                    float fade = 1f - Mathf.Clamp01((Time.time - _slashAt - 0.08f) / ShowTime);
                    // The beam runs from the blade's root along the swing.
                    var beamTo = at + dir * _beam;
                    Fx.PlaceLine(_beamGlow, bladeFrom, beamTo, 0.9f);
                    Fx.PlaceLine(_beamCore, bladeFrom, beamTo, 0.1f);
                    var gc = _beamGlow.color;
                    _beamGlow.color = new Color(gc.r, gc.g, gc.b, 0.75f * fade);
                    _beamCore.color = new Color(1f, 1f, 1f, fade);
                    if (fade > 0.05f && UnityEngine.Random.Range(0f, 1f) < 0.5f)
                        Spark.Emit(at + dir * UnityEngine.Random.Range(1f, _beam), dir, new Color(gc.r, gc.g, gc.b, 0.9f),
                            0.3f, 2f, 6f, 0.1f, 0.2f, 0.04f, 0f);
                }
            }
            else
            {
                _beamGlow.gameObject.SetActive(false);
                _beamCore.gameObject.SetActive(false);
            }
        }
    }
}
