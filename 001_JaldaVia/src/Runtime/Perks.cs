using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Networking;
using JaldaVia.Core;

namespace JaldaVia.Runtime
{
    /// The perks: per-player state, the damage, force, jump and block hooks, and the
    /// RPCs that keep every client in step.
    public static class Perks
    {
        internal const float BreakawayThreshold = 0.25f;   // a single hit this large sheds the shell
        /// <summary>
        /// The share of a shell-breaking hit that still lands.
        /// </summary>
        internal const float BreakawayKeep = 0.5f;
        internal const float SwitchWindow = 0.75f;         // being hit this recently arms the switch
        internal const float SwitchRadius = 6f;
        /// <summary>
        /// Caps the quill count and sets the pip spacing: 360 / 6 = 60°.
        /// </summary>
        internal const int MaxQuills = 6;
        internal const float QuillPercent = 0.08f;
        internal const float ExitHold = 0.5f;              // hold block this long to mark the line
        internal const float CounterAbsorb = 0.4f;
        /// <summary>
        /// The most force Counterweight can store. It is also the divisor that maps the store to
        /// 0..1.
        /// </summary>
        internal const float CounterCap = 15000f;
        /// <summary>
        /// Movement speed lost at a full store.
        /// </summary>
        internal const float CounterSlow = 0.30f;
        internal const float PickRange = 1.6f;
        /// <summary>
        /// Seconds between steals for one thief-victim pair.
        /// </summary>
        internal const float PickCooldownTime = 3f;
        internal const float DudRange = 1.1f;
        internal const float CoverLife = 2f;
        internal const float BridgeLife = 4f;

        /// The perks that redirect damage.
        const Weapon DamagePerks = Weapon.BreakawayArmour | Weapon.DeadMansSwitch
            | Weapon.EmergencyExit | Weapon.EmergencyUnzip;

        static readonly Dictionary<int, LifeState> States = new Dictionary<int, LifeState>();
        static readonly HashSet<long> DudPairs = new HashSet<long>();
        static readonly Dictionary<long, float> PickCooldown = new Dictionary<long, float>();

        internal static LifeState Of(Player p)
        {
            // Of creates a state on first use. Peek and QuillsOf only read and never add one.
            if (!States.TryGetValue(p.playerID, out LifeState s)) { s = new LifeState(); States[p.playerID] = s; }
            return s;
        }

        /// <summary>
        /// Null for a null player or for one that has no state yet.
        /// </summary>
        internal static LifeState Peek(Player p)
            => p != null && States.TryGetValue(p.playerID, out LifeState s) ? s : null;

        internal static void ResetAll()
        {
            // Undo the movement penalty the moment we let the table go; every other effect
            // is rebuilt next bout.
            foreach (KeyValuePair<int, LifeState> kv in States)
            {
                Player p = Util.PlayerById(kv.Key);
                // The speed delta is undone before States.Clear, because the state holds the only
                // record of what was added.
                if (p != null && p.data != null && p.data.stats != null && kv.Value.SpeedDelta != 0f)
                    p.data.stats.movementSpeed -= kv.Value.SpeedDelta;
                ClearMarkers(kv.Value);
            }
            States.Clear();
            DudPairs.Clear();
            PickCooldown.Clear();
            TempWall.ClearAll();
            Magazine.ClearAll();
            Unzip.ClearAll();
            Potato.ClearAll();
            WallSlide.ClearAll();
        }

        static void ClearMarkers(LifeState s)
        {
            if (s.MarkFx != null) UnityEngine.Object.Destroy(s.MarkFx);
            s.MarkFx = null;
            foreach (SpriteRenderer q in s.QuillFx)
                if (q != null) UnityEngine.Object.Destroy(q.gameObject);
            s.QuillFx.Clear();
            foreach (GameObject g in s.MarkSprites)
                if (g != null)
                    UnityEngine.Object.Destroy(g);
            s.MarkSprites.Clear();
        }

        // =====================================================================
        //  Incoming damage
        // =====================================================================

        /// Called before the health is actually taken.
        ///
        /// Returns false to swallow a lethal hit the bearer exits.
        internal static bool OnDamage(HealthHandler hh, ref Vector2 damage, Player attacker,
            bool lethal, bool ignoreBlock)
        {
            Player p = hh.GetComponent<Player>() ?? hh.GetComponentInParent<Player>();
            // A missing or dead player takes the damage unchanged.
            if (p == null || p.data == null || p.data.dead) return true;

            float mag = damage.magnitude;
            if (mag <= 0.001f) return true;   // a push, not damage

            // Ignore a blocked hit.
            if (!ignoreBlock && Util.IsBlocking(p)) return true;

            Weapon w = Loadout.Of(p);
            // The overwhelming majority of players carry no damage perk: skip the work.
            if ((w & DamagePerks) == 0) return true;
            LifeState s = Of(p);

            // Arm the switch on being hit. The arm sound only plays for the person who
            // will benefit and only on the hit that opens the window, so a string of
            // small ticks doesn't spam it.
            if ((w & Weapon.DeadMansSwitch) != 0
                && Time.time - s.LastHurt > SwitchWindow
                && Util.IsMine(p)) Sfx.Play(Sfx.SwitchArm, 0.45f);
            // Every unblocked hit restarts the window, so the arm sound only plays when the
            // previous hit was more than SwitchWindow ago.
            s.LastHurt = Time.time;

            // Breakaway Armour: a blow that takes more than a quarter of your health sheds
            // the shell once and is halved and pushed away.
            if ((w & Weapon.BreakawayArmour) != 0
                && !s.ShellUsed
                && mag > BreakawayThreshold * p.data.maxHealth)
            {
                s.ShellUsed = true;
                damage = damage * BreakawayKeep;
                // mag is halved along with the vector, so the lethal check below sees the reduced
                // hit and a shed shell can make a lethal blow survivable. With maxHealth 100, a 30
                // hit passes the 25 threshold and lands as 15.
                mag *= BreakawayKeep;
                ShedShell(p, damage, attacker);
            }

            // A lethal hit: Exit first, then Emergency Unzip, each once.
            if (lethal && p.data.health - mag <= 0f)
            {
                if ((w & Weapon.EmergencyExit) != 0 && s.HasMark && !s.ExitUsed)
                {
                    s.ExitUsed = true;
                    ExitReturn(p, s);
                    return false;
                }
                if ((w & Weapon.EmergencyUnzip) != 0 && !s.UnzipUsed)
                {
                    s.UnzipUsed = true;
                    Unzip.Begin(p, damage);
                    return false;
                }
            }
            return true;
        }

        static void ShedShell(Player p, Vector2 hit, Player attacker)
        {
            Vector2 at = p.transform.position;
            Color c = new Color(0.75f, 0.8f, 0.9f, 1f);
            Sparks(at, Vector2.up, c, 180f, 8f, 18f, 14, 0.5f, 0.12f, 30f);
            Fx.Burst(at, 1.6f, c);
            Fx.Burst(at, 2.4f, new Color(c.r, c.g, c.b, 0.5f));
            Sfx.Play(Sfx.ShellBreak, 0.75f);

            // The effects play on every client; only the owner applies the shove.
            if (Util.IsMine(p))
            {
                // Shove away from whoever hit you, plus a little up.
                Vector2 away = (attacker != null && attacker != p)
                    ? (at - (Vector2)attacker.transform.position) : hit;
                // Falls back to straight up when the attacker stands on the bearer or the hit
                // vector is zero.
                if (away.sqrMagnitude < 0.0001f) away = Vector2.up;
                Util.Push(p, (away.normalized + Vector2.up * 0.35f).normalized * 9000f, 0.6f);
            }
        }

        static void ExitReturn(Player p, LifeState s)
        {
            // Survive the hit with 1 health and warp back to the mark.
            p.data.health = 1f;

            Vector2 at = p.transform.position;
            Color c = Util.ColourOf(p);

            // LEAVE
            Fx.Burst(at, 1.4f, c);
            Fx.FlashLine(at, s.Mark, 0.25f,
                new Color(c.r, c.g, c.b, 0.6f), 0.35f);

            // ARRIVE
            Fx.Burst(s.Mark, 1.8f, c);
            Fx.Burst(s.Mark, 2.8f, new Color(c.r, c.g, c.b, 0.5f));
            Sparks(s.Mark, Vector2.up, c, 180f, 3f, 9f, 12, 0.5f, 0.07f, 0f);
            Sfx.Play(Sfx.ExitWarp, 0.7f);

            // Effects and the health change happen on every client; only the owner moves the body
            // and stops it.
            if (Util.IsMine(p))
            {
                // Teleport by moving the player's own object.
                p.transform.position = new Vector3(s.Mark.x, s.Mark.y, p.transform.position.z);
                // Reset velocity so the warp carries no momentum.
                Motion.Stop(p);
            }
            // Using the exit consumes the mark.
            if (s.MarkFx != null) UnityEngine.Object.Destroy(s.MarkFx);
            s.MarkFx = null;
            s.HasMark = false;
        }

        /// Called from the Prefix on HealthHandler.AddForce. No RPC: the absorbed force
        /// is stored locally and spent on the next jump.
        internal static void OnForce(HealthHandler hh, ref Vector2 force)
        {
            Player p = hh.GetComponent<Player>() ?? hh.GetComponentInParent<Player>();
            if (p == null) return;
            if (!Loadout.Has(p, Weapon.Counterweight)) return;

            LifeState s = Of(p);
            // 40% of each push is absorbed and 60% still lands: a 5000 push stores 2000 and leaves
            // 3000. The store stops growing at CounterCap, but the absorbed part is still taken
            // from the force.
            Vector2 take = force * CounterAbsorb;
            force -= take;
            // Only a real shove makes the store sound.
            s.Stored = Mathf.Min(CounterCap, s.Stored + take.magnitude);
            // An absorbed amount over 400 means a push over 1000. The sound repeats at most every
            // 0.2 s.
            if (take.magnitude > 400f && Time.time - s.LastStoreSound > 0.2f)
            {
                s.LastStoreSound = Time.time;
                Sfx.Play(Sfx.CounterStore, 0.5f);
            }
        }

        /// Called from the patch on PlayerJump.Jump.
        internal static void OnJump(PlayerJump jump, ref float multiplier)
        {
            Player p = jump.GetComponent<Player>() ?? jump.GetComponentInParent<Player>();
            if (p == null || !Loadout.Has(p, Weapon.Counterweight)) return;

            LifeState s = Of(p);
            // Nothing stored, nothing to release.
            if (s.Stored <= 1f)
                return;
            // The fraction of the cap being spent, above 1/15000 and at most 1. With 7500 stored,
            // spend is 0.5 and the jump is 1.5×; a full store doubles it. The release volume
            // likewise runs from 0.4 to 0.8.
            float spend = s.Stored / CounterCap;
            multiplier *= 1f + spend;
            s.Stored = 0f;
            Sparks(p.transform.position + new Vector3(0f, -0.8f, 0f), Vector2.up, new Color(0.8f, 0.9f, 1f, 1f), 70f, 6f, 14f, 8, 0.35f, 0.1f, 20f);
            Fx.Burst(p.transform.position + new Vector3(0f, -0.8f, 0f), 1.2f + spend, new Color(0.8f, 0.9f, 1f, 0.8f));
            Sfx.Play(Sfx.CounterRelease, 0.4f + 0.4f * spend);
        }

        // =====================================================================
        //  Outgoing fire
        // =====================================================================

        /// Called after ProjectileHit.Hit.
        internal static void OnBulletHit(ProjectileHit ph, Vector2 point, Vector2 normal,
            int viewID, bool blocked)
        {
            // Blocked shots trigger nothing.
            if (ph == null || ph.ownPlayer == null || blocked) return;

            Player attacker = ph.ownPlayer;
            // Resolve the hit view back to a player, if it was one.
            Player victim = null;
            if (viewID > 0)
            {
                PhotonView photonView = PhotonNetwork.GetPhotonView(viewID);
                if (photonView != null)
                    victim = photonView.GetComponentInParent<Player>()
                          ?? photonView.GetComponentInChildren<Player>();
            }

            // The Arsenal first, the base set second. Neither stands in for the other.
            Arsenal.OnBulletHit(ph, point, victim, blocked);

            // Shooting yourself adds no quill and passes no potato.
            if (victim != null && victim != attacker)
            {
                // Porcupine: count hits, show them when they land.
                if (Loadout.Has(victim, Weapon.Porcupine))
                {
                    LifeState vs = Of(victim);
                    if (vs.Quills < MaxQuills)
                    {
                        vs.Quills++;
                        ShowQuills(victim, vs);
                    }
                }

                // Hot Potato: hand the potato to the victim if armed.
                TryPotato(attacker, victim);
            }
            else if (victim == null && Loadout.Has(attacker, Weapon.HostileArchitecture))
            {
                // Terrain: mark it for Hostile Architecture.
                MarkTerrain(attacker, point);
            }
        }

        /// Arms the owner's potato, if they carry one.
        internal static void ArmPotato(Player owner)
        {
            if (owner != null && Loadout.Has(owner, Weapon.HotPotato))
                Of(owner).PotatoArmed = true;
        }

        internal static void TryPotato(Player owner, Player victim)
        {
            if (owner == null || victim == null || !Loadout.Has(owner, Weapon.HotPotato)) return;
            // Only the owner's machine decides; the RPC then attaches the potato on every client.
            if (!Util.IsMine(owner)) return;
            if (!Util.IsEnemy(owner, victim)) return;   // don't damage your own side
            // One live potato per owner.
            LifeState s = Of(owner);
            // The armed flag is consumed here and is set again when a reload finishes in Tick. No
            // second potato is sent while the owner's is still live.
            if (!s.PotatoArmed || Potato.HasLive(owner.playerID)) return;
            s.PotatoArmed = false;
            NetworkingManager.RPC(typeof(Perks), nameof(RPCA_Potato),
                owner.playerID, victim.playerID);
        }

        [UnboundRPC]
        public static void RPCA_BridgeMark(int ownerId, float x, float y)
        {
            Player owner = Util.PlayerById(ownerId);
            if (owner != null) MarkTerrain(owner, new Vector2(x, y));
        }

        internal static void MarkTerrain(Player owner, Vector2 point)
        {
            LifeState s = Of(owner);
            s.Marks.Add(point);
            // Only the two newest marks are kept, so a third hit drops the oldest. The sprites are
            // rebuilt from scratch on each call.
            if (s.Marks.Count > 2) s.Marks.RemoveAt(0);

            foreach (GameObject g in s.MarkSprites)
                if (g != null)
                    UnityEngine.Object.Destroy(g);
            s.MarkSprites.Clear();
            Color c = Util.ColourOf(owner);
            foreach (Vector2 m in s.Marks)
            {
                SpriteRenderer sr = Fx.MakeSprite($"CGC_BridgeMark", Fx.Ring,
                    new Color(c.r, c.g, c.b, 0.9f), order: 6);
                sr.transform.position = m;
                sr.transform.localScale = Vector3.one * 0.6f;
                s.MarkSprites.Add(sr.gameObject);
            }
            if (s.Marks.Count == 2)
                Fx.FlashLine(s.Marks[0], s.Marks[1], 0.08f,
                    new Color(c.r, c.g, c.b, 0.5f), 0.4f);
            Sfx.Play(Sfx.BridgeMark, 0.4f);
        }

        static void DropQuills(LifeState s)
        {
            s.Quills = 0;
            foreach (SpriteRenderer q in s.QuillFx)
                if (q != null) UnityEngine.Object.Destroy(q.gameObject);
            s.QuillFx.Clear();
        }

        /// The quills currently stuck in this player.
        internal static int QuillsOf(Player p)
        {
            if (p == null || !States.TryGetValue(p.playerID, out LifeState s)) return 0;
            return s.Quills;
        }

        static void ShowQuills(Player p, LifeState s)
        {
            // A pip per quill, around the body. They're local decoration: the
            // count that matters is in the struck player's own table.
            while (s.QuillFx.Count < s.Quills)
            {
                SpriteRenderer q = Fx.MakeSprite("CGC_Quill", Fx.Pixel,
                    new Color(0.95f, 0.9f, 0.75f, 1f), order: 8);
                q.transform.SetParent(p.transform, false);
                s.QuillFx.Add(q);
            }
            for (int i = 0; i < s.QuillFx.Count; i++)
            {
                // Slots are spaced by MaxQuills rather than by the count, so each pip keeps its
                // place as more arrive. They sit 60° apart, starting straight up.
                float a = (90f + 360f * i / MaxQuills) * Mathf.Deg2Rad;
                Vector2 dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                SpriteRenderer q = s.QuillFx[i];
                q.transform.localPosition = dir * 0.95f;
                q.transform.localRotation = Quaternion.Euler(0f, 0f, a * Mathf.Rad2Deg);
                q.transform.localScale = new Vector3(0.5f, 0.09f, 1f);
            }
            Sfx.Play(Sfx.QuillStick, 0.45f);
        }

        // =====================================================================
        //  On block
        // =====================================================================

        /// Called when a player blocks.
        internal static void OnBlock(Player p)
        {
            Weapon w = Loadout.Of(p);
            if (w == 0) return;
            LifeState s = Of(p);
            Vector2 at = p.transform.position;

            // Dead Man's Switch: blocking soon after being hit releases a pulse where you stood.
            if ((w & Weapon.DeadMansSwitch) != 0 && Time.time - s.LastHurt <= SwitchWindow)
            {
                // Moving LastHurt far into the past disarms the switch, so a second block in the
                // same window gives no second pulse. The next hit rearms it.
                s.LastHurt = -99f;   // one pulse per arming
                // OnBlock runs on every client, so each one builds its own pulse. Only the
                // owner-gated steps further down send RPCs.
                new GameObject("CGC_Pulse") { transform = { position = at } }
                    .AddComponent<ShockwaveHazard>().InitPulse(p);
            }

            // Porcupine: block to loose what has been accumulating.
            if ((w & Weapon.Porcupine) != 0 && s.Quills > 0)
            {
                int n = s.Quills;
                s.Quills = 0;
                foreach (SpriteRenderer q in s.QuillFx)
                    if (q != null) UnityEngine.Object.Destroy(q.gameObject);
                s.QuillFx.Clear();

                Sfx.Play(Sfx.QuillVolley, 0.6f);
                Fx.Burst(at, 1.6f, new Color(0.95f, 0.9f, 0.75f, 0.9f));
                // Every client clears the quills and plays the effects, but only the owner sends
                // the volley. It carries the count and the block point so every client fires the
                // same ring.
                if (Util.IsMine(p))
                    NetworkingManager.RPC(typeof(Perks), nameof(RPCA_Quills),
                        p.playerID, n, at.x, at.y);
            }

            // Hostile Architecture: block to raise whatever is marked.
            if ((w & Weapon.HostileArchitecture) != 0 && s.Marks.Count == 2)
            {
                Vector2 a = s.Marks[0], b = s.Marks[1];
                s.Marks.Clear();
                foreach (GameObject g in s.MarkSprites)
                    if (g != null)
                        UnityEngine.Object.Destroy(g);
                s.MarkSprites.Clear();

                Vector2 span = b - a;
                // The wall spans the distance between the marks, clamped to 1..30, and sits at
                // their midpoint along their angle. Marks at (0,0) and (6,8) give a wall 10 long
                // and 0.5 thick, centred at (3,4) and tilted 53.13°.
                float len = Mathf.Clamp(span.magnitude, 1f, 30f);
                float angle = Mathf.Atan2(span.y, span.x) * Mathf.Rad2Deg;
                TempWall.Build(p, (a + b) * 0.5f, new Vector2(len, 0.5f), angle,
                    BridgeLife);
            }

            // Everything below is the owner's to start.
            if (!Util.IsMine(p)) return;

            // Borrowed Cover: only if grounded, since a wall standing up from the
            // air would hang there until its timer ran out.
            if ((w & Weapon.BorrowedCover) != 0 && Grounded(p))
            {
                float side = Mathf.Sign(Util.AimDirection(Util.GunOf(p)).x);
                if (side == 0f) side = 1f;
                // Cover stands 1.5 units towards the aimed side. The ray looks up to 4 units down
                // from there; with no hit, the floor is taken as 1 below the player.
                Vector2 base2 = at + new Vector2(side * 1.5f, 0.5f);
                RaycastHit2D down = Physics2D.Raycast(base2, Vector2.down, 4f, Util.GroundMask);
                float floor = (down && down.collider != null) ? down.point.y : at.y - 1f;
                // The wall rests on the floor, and must not start inside it.
                NetworkingManager.RPC(typeof(Perks), nameof(RPCA_Cover),
                    p.playerID, base2.x, floor + 2.2f * 0.5f);
            }

            // Moving Day: start a wall slide.
            if ((w & Weapon.MovingDay) != 0)
                WallSlide.TryStart(p);
        }

        internal static Vector2[] QuillDirs(int n)
        {
            Vector2[] dirs = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                // Unlike the pips, the volley spreads n directions evenly. n = 3 gives 90°, 210°
                // and 330°.
                float a = (90f + 360f * i / n) * Mathf.Deg2Rad;
                dirs[i] = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            }
            return dirs;
        }

        static bool Grounded(Player p)
        {
            // Trust isGrounded when it says so; otherwise look for ground that isn't a player.
            try { if (p.data.isGrounded) return true; } catch { /* not every body exposes it */ }
            // Looks 1.4 down and rejects players, so standing on someone does not count as ground.
            RaycastHit2D hit = Physics2D.Raycast(p.transform.position, Vector2.down, 1.4f, Util.GroundMask);
            return hit && hit.collider != null && Util.PlayerFromCollider(hit.collider) == null;
        }

        // =====================================================================
        //  Reverse Pickpocket — Dud
        // =====================================================================

        /// If a dud is planted on this player, the shot fizzles: a round is spent, the
        /// shooter is kicked back, and everyone is told.
        internal static bool TryDud(Gun gun, Player p)
        {
            if (p == null || !Util.IsMine(p)) return false;
            if (!States.TryGetValue(p.playerID, out LifeState s) || !s.Dud) return false;
            // A reloading gun leaves the dud in place.
            if (gun.isReloading) return false;

            GunAmmo ammo = gun.GetComponentInChildren<GunAmmo>(true);
            int before = AmmoBox.Current(ammo);
            // With no rounds left, the dud stays planted for a later shot.
            if (before == 0) return false;   // the fire itself has nothing to spend

            s.Dud = false;
            if (before > 0) AmmoBox.Set(ammo, before - 1);
            // Kicks the shooter back, against the aim direction.
            Util.Push(p, -Util.AimDirection(gun).normalized * 7000f, 0.4f);

            NetworkingManager.RPC(typeof(Perks), nameof(RPCA_DudFire), p.playerID);
            return true;
        }

        // =====================================================================
        //  RPCs
        // =====================================================================

        [UnboundRPC]
        public static void RPCA_Mark(int pid, float x, float y)
        {
            Player p = Util.PlayerById(pid);
            if (p == null) return;
            LifeState s = Of(p);
            s.HasMark = true;
            s.Mark = new Vector2(x, y);

            if (s.MarkFx != null) UnityEngine.Object.Destroy(s.MarkFx);
            s.MarkFx = new GameObject("CGC_ExitMark");
            s.MarkFx.transform.position = s.Mark;
            s.MarkFx.AddComponent<ExitMarker>().Init(Util.ColourOf(p));

            Fx.Burst(s.Mark, 1.2f, Util.ColourOf(p));
            Sfx.Play(Sfx.ExitMark, 0.5f);
        }

        [UnboundRPC]
        public static void RPCA_Quills(int pid, int n, float x, float y)
        {
            Player owner = Util.PlayerById(pid);
            // An empty or negative count fires nothing.
            if (owner == null || n <= 0) return;
            // A bearer never carries more than MaxQuills.
            n = Math.Min(n, MaxQuills);
            // Everyone emits the same ring from the same point.
            Shard.RingPercent(owner, new Vector2(x, y), QuillDirs(n), QuillPercent);
        }

        [UnboundRPC]
        public static void RPCA_Cover(int pid, float x, float y)
        {
            Player p = Util.PlayerById(pid);
            if (p == null) return;
            TempWall.Build(p, new Vector2(x, y), new Vector2(0.5f, 2.2f), 0f,
                CoverLife);
        }

        [UnboundRPC]
        public static void RPCA_Steal(int thiefId, int victimId)
        {
            // Decided where the victim's gun is held: that is the owning machine.
            Player victim = Util.PlayerById(victimId);
            // Only the victim's owning machine changes the ammo. Every client then gets
            // RPCA_Stolen for the effects.
            if (victim == null || !Util.IsMine(victim)) return;

            Gun gun = Util.GunOf(victim);
            if (gun == null || gun.isReloading) return;   // keep the thing that is loading

            GunAmmo ammo = gun.GetComponentInChildren<GunAmmo>(true);
            int before = AmmoBox.Current(ammo);
            // At least 2 rounds are needed, so a theft always leaves one behind.
            if (before <= 1) return;   // never leave the body dry

            AmmoBox.Set(ammo, before - 1);

            NetworkingManager.RPC(typeof(Perks), nameof(RPCA_Stolen), thiefId, victimId);
        }

        [UnboundRPC]
        public static void RPCA_Stolen(int thiefId, int victimId)
        {
            Player thief  = Util.PlayerById(thiefId);
            Player victim = Util.PlayerById(victimId);
            if (thief == null || victim == null) return;

            // A round flies from the victim to the thief.
            FlyingRound.Send(victim.transform, thief.transform);
            Sfx.Play(Sfx.Pickpocket, 0.55f);

            // The refund happens on the thief's own machine.
            if (Util.IsMine(thief))
            {
                Gun g = Util.GunOf(thief);
                GunAmmo a = (g != null) ? g.GetComponentInChildren<GunAmmo>(true) : null;
                int now = AmmoBox.Current(a);
                // The refund is capped at maxAmmo.
                if (now >= 0 && a != null)
                    AmmoBox.Set(a, Math.Min(now + 1, a.maxAmmo));
            }
        }

        [UnboundRPC]
        public static void RPCA_Dud(int thiefId, int victimId)
        {
            // Every client records the pair, not only the planter. The set lasts until ResetAll,
            // so each ordered pair plants at most once per bout.
            DudPairs.Add(Pair(thiefId, victimId));
            Player victim = Util.PlayerById(victimId);
            if (victim != null)
            {
                Of(victim).Dud = true;
                Sparks(victim.transform.position, Vector2.up,
                    new Color(1f, 0.95f, 0.5f, 1f), 60f, 3f, 7f, 3, 0.3f, 0.06f, 10f);
                // The warble, for everyone.
                Sfx.Play(Sfx.DudPlant, 0.3f);
            }
        }

        [UnboundRPC]
        public static void RPCA_DudFire(int pid)
        {
            Player p = Util.PlayerById(pid);
            if (p == null) return;
            Of(p).Dud = false;

            Gun g = Util.GunOf(p);
            Vector2 at = (g != null) ? Util.Muzzle(g) : (Vector2)p.transform.position;
            Vector2 dir = (g != null) ? Util.AimDirection(g) : Vector2.right;

            // A broad burst of colour from the muzzle.
            Color[] palette =
            {
                new Color(1f, 0.3f, 0.4f), new Color(0.3f, 0.8f, 1f), new Color(1f, 0.9f, 0.2f),
                new Color(0.5f, 1f, 0.4f), new Color(0.9f, 0.4f, 1f)
            };
            foreach (Color c in palette)
                Sparks(at, dir, c, 50f, 6f, 16f, 6, 1.1f, 0.12f, 14f);
            Fx.Burst(at, 0.9f, new Color(1f, 1f, 1f, 0.8f));
            Sfx.Play(Sfx.DudPop, 0.7f);
        }

        [UnboundRPC]
        public static void RPCA_Potato(int attackerId, int holderId)
        {
            Potato.Attach(Util.PlayerById(attackerId), Util.PlayerById(holderId));
        }

        [UnboundRPC]
        public static void RPCA_PotatoPass(int attackerId, int holderId)
        {
            Potato.Pass(attackerId, Util.PlayerById(holderId));
        }

        [UnboundRPC]
        public static void RPCA_PotatoBoom(int attackerId)
        {
            Potato.Boom(attackerId);
        }

        [UnboundRPC]
        public static void RPCA_Mag(int pid, float x, float y, float vx, float vy)
        {
            Magazine.Throw(Util.PlayerById(pid), new Vector2(x, y), new Vector2(vx, vy));
        }

        [UnboundRPC]
        public static void RPCA_MagEnd(int pid, bool caught)
        {
            Magazine.End(pid, caught);
        }

        [UnboundRPC]
        public static void RPCA_Slide(int pid, bool on)
        {
            Player p = Util.PlayerById(pid);
            // The owner is skipped here because it draws its own slide.
            if (p == null || Util.IsMine(p)) return;
            // Remote copies show the slide through an echo component; the owner draws its own.
            SlideEcho echo = p.GetComponent<SlideEcho>();
            if (on && echo == null) p.gameObject.AddComponent<SlideEcho>();
            if (!on && echo != null) UnityEngine.Object.Destroy(echo);
        }

        [UnboundRPC]
        public static void RPCA_Unzip(int pid, bool reformed)
        {
            Unzip.Resolve(Util.PlayerById(pid), reformed);
        }

        // =====================================================================
        //  Shared FX
        // =====================================================================

        internal static void Sparks(Vector2 at, Vector2 dir, Color c, float spreadDeg,
            float minSpeed, float maxSpeed, int count, float life, float width, float gravity)
        {
            // Each spark lives between 60% and 100% of life.
            for (int i = 0; i < count; i++)
                Spark.Emit(at, dir, c, spreadDeg * Mathf.Deg2Rad, minSpeed, maxSpeed,
                    life * 0.6f, life, width, gravity);
        }

        /// <summary>
        /// Packs an ordered pair of ids into one key, with a in the high 32 bits and b in the low
        /// 32. The uint cast stops a negative b from sign-extending over a's half. Pair(3, 5) is
        /// 3·2^32 + 5 = 12884901893, and Pair(5, 3) is a different key, so the thief-to-victim
        /// direction is kept.
        /// </summary>
        internal static long Pair(int a, int b) => ((long)a << 32) | (uint)b;

        // =====================================================================
        //  Tick
        // =====================================================================

        /// Per-frame work across every player: range checks and polled triggers.
        internal static void Tick()
        {
            if (PlayerManager.instance == null || PlayerManager.instance.players == null) return;
            List<Player> players = PlayerManager.instance.players;

            foreach (Player p in players)
            {
                if (p == null || p.data == null) continue;
                Weapon w = Loadout.Of(p);
                if (w == 0) continue;

                if ((w & (Weapon.BreakawayArmour | Weapon.DeadMansSwitch | Weapon.Counterweight)) != 0)
                    PerkFx.Ensure(p);

                LifeState s = Of(p);

                // Quills fall with the life they were earned in.
                if (s.Quills > 0 && (p.data.dead || (w & Weapon.Porcupine) == 0))
                    DropQuills(s);

                // Counterweight: a speed cost that grows with the stored force, applied
                // to the stats as a delta so it can be taken back.
                if ((w & Weapon.Counterweight) != 0 && p.data.stats != null)
                {
                    // Zero when nothing is stored, falling to -0.30 at the cap. With 7500 stored
                    // the delta is -0.30 × 0.5 = -0.15.
                    float wantDelta = -CounterSlow * Mathf.Clamp01(s.Stored / CounterCap);
                    // The stat is not rewritten for changes under 0.001.
                    if (Mathf.Abs(wantDelta - s.SpeedDelta) > 0.001f)
                    {
                        // Only the change from the last applied delta is added, so the stat never
                        // drifts over many frames. ResetAll can take the whole penalty back by
                        // subtracting SpeedDelta.
                        p.data.stats.movementSpeed += wantDelta - s.SpeedDelta;
                        s.SpeedDelta = wantDelta;
                    }
                }

                // Everything below is this player's to decide — their own hold, their
                // own trigger, their own thrown round — so it must never fire twice.
                if (!Util.IsMine(p) || !Util.Alive(p)) continue;

                // Emergency Exit: hold block to mark the spot. Held, not tapped.
                if ((w & Weapon.EmergencyExit) != 0 && !s.ExitUsed)
                {
                    // Compared with true, so any other result counts as released.
                    if (HarpoonLine.BlockHeld(p) == true)
                    {
                        s.BlockHeldFor += Time.deltaTime;
                        // One mark per hold: after ExitHold of continuous holding it marks once.
                        // Releasing resets both the timer and the flag.
                        if (s.BlockHeldFor >= ExitHold && !s.MarkedThisHold)
                        {
                            s.MarkedThisHold = true;
                            NetworkingManager.RPC(typeof(Perks), nameof(RPCA_Mark), p.playerID,
                                p.transform.position.x, p.transform.position.y);
                        }
                    }
                    else
                    {
                        s.BlockHeldFor = 0f;
                        s.MarkedThisHold = false;
                    }
                }

                // Reload Relay and Hot Potato both key off the reload edge.
                Gun g = Util.GunOf(p);
                if (g != null)
                {
                    bool reloading = g.isReloading;

                    // The start of a reload throws the magazine from 0.8 above the player, moving
                    // 7 across away from the facing and 15 up.
                    if (reloading && !s.WasReloading)
                    {
                        if ((w & Weapon.ReloadRelay) != 0)
                        {
                            float face = Mathf.Sign(Util.AimDirection(g).x);
                            if (face == 0f) face = 1f;
                            NetworkingManager.RPC(typeof(Perks), nameof(RPCA_Mag), p.playerID,
                                p.transform.position.x, p.transform.position.y + 0.8f,
                                -face * 7f, 15f);
                        }
                    }
                    // Finishing a reload arms the potato whether or not the perk is carried;
                    // TryPotato checks the perk.
                    if (!reloading && s.WasReloading) s.PotatoArmed = true;
                    s.WasReloading = reloading;
                }

                // Pickpocket and Reverse Pickpocket both work on nearby enemies.
                // Check every pair; at bout size this is trivial.
                if ((w & (Weapon.Pickpocket | Weapon.ReversePickpocket)) == 0) continue;

                foreach (Player other in players)
                {
                    if (other == null || other == p || !Util.Alive(other) || !Util.IsEnemy(p, other)) continue;
                    float d = ((Vector2)other.transform.position - (Vector2)p.transform.position).magnitude;

                    if ((w & Weapon.Pickpocket) != 0 && d <= PickRange)
                    {
                        long k = Pair(p.playerID, other.playerID);
                        if (!PickCooldown.TryGetValue(k, out float next) || Time.time >= next)
                        {
                            // Only steal when there is room for the round in our own gun.
                            GunAmmo ammo = (g != null) ? g.GetComponentInChildren<GunAmmo>(true) : null;
                            int now = AmmoBox.Current(ammo);
                            if (ammo != null && now >= 0 && now < ammo.maxAmmo)
                            {
                                // The cooldown is per ordered pair and only starts when a steal is
                                // actually sent. A full gun keeps checking every frame.
                                PickCooldown[k] = Time.time + PickCooldownTime;
                                NetworkingManager.RPC(typeof(Perks), nameof(RPCA_Steal), p.playerID, other.playerID);
                            }
                        }
                    }

                    if ((w & Weapon.ReversePickpocket) != 0 && d <= DudRange)
                    {
                        long k = Pair(p.playerID, other.playerID);
                        if (!DudPairs.Contains(k))
                        {
                            // The pair is added here as well as in RPCA_Dud, so the next frame
                            // does not send it again. Adding it twice to the set changes nothing.
                            DudPairs.Add(k);
                            NetworkingManager.RPC(typeof(Perks), nameof(RPCA_Dud), p.playerID, other.playerID);
                        }
                    }
                }
            }
        }
    }
}
