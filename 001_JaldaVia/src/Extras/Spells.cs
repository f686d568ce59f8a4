/*
 * Runs a set of spell card effects: sheep, dancing, disco balls, dimension doors, animated objects
 * and falling chairs. Hooks such as OnBullet, OnBulletHit, OnBlock and OnHurt start effects on the
 * peer that owns the player. That peer broadcasts an UnboundRPC, and every peer then writes the
 * result into the shared static lists and dictionaries. Tick must run every frame: it turns
 * bullets, moves and draws doors, discos, things and chairs, and applies per-player sheep and
 * dance effects. OnPointStart clears all of that state at each point, so nothing carries over
 * between points.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using JaldaVia.Core;
using JaldaVia.Runtime;
using JaldaVia.Presentation;

namespace JaldaVia.Extras
{
    /// <summary>
    /// All state is static and shared by every hook and RPC here, so one instance of the effects
    /// exists per game client; ResetAll is the single place that empties it.
    /// </summary>
    public static class Spells
    {
        // ---------------------------------------------------------------- glow
        internal const float SheepTime = 5f;       // seconds a shot keeps someone sheep
        /// <summary>
        /// OnHurt checks this, so a hit that lands within 0.25 s of RPC_Sheep does not end the
        /// sheep state at once.
        /// </summary>
        internal const float SheepGrace = 0.25f;   // ignore the very first hit (the one that scared them)
        /// <summary>
        /// Minimum time between two baa RPCs sent by BlocksFire, so holding fire while a sheep does
        /// not play a sound every frame.
        /// </summary>
        internal const float BaaGap = 0.45f;

        /// <summary>
        /// Base dance length from a disco ball, multiplied by the OttoDance stack scale; RPC_Disco
        /// clamps the total to 20 seconds.
        /// </summary>
        internal const float DanceTime = 4f;
        /// <summary>
        /// Seconds removed from a disco ball's life each time a dancing player blocks inside it
        /// (OnBlock then RPC_DiscoCut).
        /// </summary>
        internal const float DanceBlockCut = 1.5f;
        /// <summary>
        /// RunPlayer makes a dancing local player hop at most this often, and only while grounded.
        /// </summary>
        internal const float DanceHopEvery = 0.5f;
        /// <summary>
        /// Vertical velocity set for each dance hop; the horizontal velocity is kept.
        /// </summary>
        internal const float DanceHop = 7f;
        /// <summary>
        /// Peak sideways turn in degrees given to each bullet fired while dancing; the angle swings
        /// between -14 and +14 with time.
        /// </summary>
        internal const float DanceWobbleDeg = 14f;

        /// <summary>
        /// Base door reach, scaled by the DimensionDoor stack and by bullet speed clamped to
        /// 0.75..2; for example a scale of 1 and a speed of 1.5 gives 21 units.
        /// </summary>
        internal const float DoorRange = 14f;
        internal const float DoorBeside = 1.6f;    // clear of the body
        /// <summary>
        /// OpenDoor gives up when the far door would land nearer than DoorBeside + DoorMinApart,
        /// which is 5.6 units.
        /// </summary>
        internal const float DoorMinApart = 4f;    // shorter rides would feel pointless
        /// <summary>
        /// Base player trigger radius; RunDoors multiplies it by the player's size whenever that
        /// size exceeds 1.
        /// </summary>
        internal const float DoorRadius = 1f;
        internal const float DoorBulletRadius = 0.7f;
        internal const float DoorPlayerGap = 0.8f; // strictly less than DoorRadius
        internal const float DoorBulletGap = 0.4f;

        /// <summary>
        /// RunDiscos uses the value stored on each ball, which OnBulletHit sets to this times the
        /// square root of the owner's shot count: 4 shots gives 10, and RPC_Disco clamps the result
        /// to 2..15.
        /// </summary>
        internal const float DiscoRadius = 5f;     // baseline; a shooty Holy Rage makes it bigger
        /// <summary>
        /// Interval between the tick sounds a disco ball plays in RunDiscos.
        /// </summary>
        internal const float DiscoBeat = 0.5f;

        /// <summary>
        /// Animate builds the object count as ObjectCount plus one per extra AnimateObjects copy,
        /// capped at ObjectMax. Three copies give 3 + 2 = 5; four copies would give 6, which is cut
        /// to 5.
        /// </summary>
        internal const int ObjectCount = 3;
        internal const int ObjectMax = 5;
        /// <summary>
        /// Hostile bullets absorbed by a launched box; at this count RunThings ends the thing.
        /// </summary>
        internal const int ObjectHits = 2;
        internal const float ObjectLife = 6f;
        /// <summary>
        /// Seconds a thing twitches between the start of a wobble and the hop that follows it.
        /// </summary>
        internal const float ObjectWobble = 0.4f;
        /// <summary>
        /// Rest between hops. It also sets the first hop delay for launched boxes and the ram
        /// window for loose bodies.
        /// </summary>
        internal const float ObjectRest = 0.8f;
        /// <summary>
        /// Fraction of the owner's gun bullet damage dealt by a launched box or by a loose body
        /// ramming an enemy.
        /// </summary>
        internal const float ObjectDamage = 0.15f;
        internal const float ObjectReach = 45f;
        internal const float ObjectSize = 1f;
        internal const float ObjectHopX = 9f;
        internal const float ObjectHopY = 12f;
        /// <summary>
        /// Force handed to NetworkPhysicsObject.BulletPush along the hop direction when Shove moves
        /// a networked loose body.
        /// </summary>
        internal const float ObjectPush = 6000f;

        /// <summary>
        /// Reach of the aim raycast in Summon; without a wall hit, the chair drops exactly this far
        /// along the aim.
        /// </summary>
        internal const float ChairRange = 12f;
        internal const float ChairHeight = 7f;
        /// <summary>
        /// Delay between RPC_ChairWarn and the owner firing the chair box; RunChairs grows the
        /// shadow over the same span.
        /// </summary>
        internal const float ChairWarn = 0.6f;
        internal const float ChairDamage = 0.6f;
        /// <summary>
        /// Chance per summon, rolled once on the caster's peer, that the chair is the folding kind
        /// with ChairCritDamage.
        /// </summary>
        internal const float ChairCritChance = 0.2f;
        internal const float ChairCritDamage = 1.5f;
        internal const float ChairSize = 1.1f;

        /// <summary>
        /// Starting value of _nextId, the id counter shared by animated boxes and chairs that pairs
        /// with the owner's player id in LaunchedBox.Find.
        /// </summary>
        internal const int FirstId = 100000;

        /// <summary>
        /// Incremented once per point in OnPointStart; ResetAll leaves it alone.
        /// </summary>
        static int _points;
        /// <summary>
        /// Created lazily in Summon and used only for the chair crit roll.
        /// </summary>
        static System.Random _rng;

        // ---------------------------------------------------------------- glow state

        internal class Mind
        {
            /// <summary>
            /// Fields start at -99 so that comparisons such as Time.time &lt; SheepUntil are false
            /// for a fresh Mind.
            /// </summary>
            internal float SheepUntil = -99f;
            internal float SheepSince = -99f;
            internal float LastBaa = -99f;
            /// <summary>
            /// Extended by RPC_Dance and by RunDiscos; IsDancing compares it with Time.time.
            /// </summary>
            internal float DanceUntil = -99f;
            /// <summary>
            /// Time of the next allowed dance hop; RPC_Dance sets it to now, so the first hop can
            /// happen at once.
            /// </summary>
            internal float NextHop;
        }

        internal class Door
        {
            /// <summary>
            /// A is the entry portal beside the caster and B is the far one; players and bullets
            /// touching either one come out at the other.
            /// </summary>
            internal Vector2 A;
            internal Vector2 B;
            /// <summary>
            /// Next time RunDoors emits idle sparks for this pair, spaced 0.3 s apart.
            /// </summary>
            internal float NextSpark;
        }

        /// <summary>A disco ball that makes enemies under it dance.</summary>
        internal class Disco
        {
            /// <summary>
            /// May be null when the player id in RPC_Disco is unknown; RunDiscos then makes every
            /// living player under the ball dance, not just the owner's enemies.
            /// </summary>
            internal Player Owner;
            internal Vector2 At;
            /// <summary>
            /// Already clamped to 2..15 by RPC_Disco.
            /// </summary>
            internal float Radius;
            internal float Until;
            /// <summary>
            /// Starts at 0, so the first RunDiscos pass plays a beat at once.
            /// </summary>
            internal float NextBeat;
        }
        /// <summary>
        /// A list rather than a map because RPC_Disco merges balls by distance: a new ball within
        /// 2.5 units of an existing one only extends that ball.
        /// </summary>
        internal static readonly List<Disco> Discos = new List<Disco>();
        /// <summary>
        /// One Mind per player id, created on demand by MindOf; the read-only checks use
        /// TryGetValue so they never add entries.
        /// </summary>
        internal static readonly Dictionary<int, Mind> Minds = new Dictionary<int, Mind>();
        /// <summary>
        /// Keyed by caster player id, so each player has at most one pair of doors and a new
        /// RPC_Door replaces the old pair.
        /// </summary>
        internal static readonly Dictionary<int, Door> Doors = new Dictionary<int, Door>();
        /// <summary>
        /// One animated object, either a loose physics body taken over by the caster or a box fired
        /// through Net.RPCA_BoxFire. Only the caster's peer holds these.
        /// </summary>
        internal class Thing
        {
            internal Player Owner;
            internal int Id = -1;            // >= 0 for a launched box, -1 for a loose one
            /// <summary>
            /// Set only for a loose body; RunThings drops the thing once the collider is destroyed.
            /// </summary>
            internal Collider2D Loose;
            /// <summary>
            /// Creation time plus ObjectLife, so Until - ObjectLife recovers the creation time;
            /// RunThings uses that for its spawn grace.
            /// </summary>
            internal float Until;
            internal float NextHop;
            /// <summary>
            /// Negative means not wobbling; otherwise it holds the time the current wobble began.
            /// </summary>
            internal float WobbleFrom = -99f;
            internal int Hits;
            /// <summary>
            /// Set after a loose body is shoved and cleared on the next landed pass; RunThings does
            /// not read it.
            /// </summary>
            internal bool Hopping;
        }
        internal static readonly List<Thing> Things = new List<Thing>();
        /// <summary>
        /// A chair announced by RPC_ChairWarn. Every peer draws its shadow, but only the owner's
        /// peer fires it.
        /// </summary>
        internal class Falling
        {
            internal Player Owner;
            internal Vector2 From;
            internal Vector2 Ground;
            /// <summary>
            /// Time the chair is fired; Until is 1.6 s later, when the entry is dropped.
            /// </summary>
            internal float At;
            internal float Until;
            internal bool Crit;
            /// <summary>
            /// Guards the owner's peer so the chair box is fired exactly once.
            /// </summary>
            internal bool Sent;
        }
        internal static readonly List<Falling> Chairs = new List<Falling>();
        /// <summary>
        /// A pending direction change for a bullet, applied by Tick once the bullet is moving.
        /// </summary>
        internal class Turn
        {
            internal MoveTransform Move;
            internal float Degrees;
        }
        static readonly List<Turn> Turns = new List<Turn>();
        /// <summary>
        /// Instance ids of ProjectileHit components marked by MarkSpell; OnBulletHit removes each
        /// one on its first hit, so its effect fires once.
        /// </summary>
        static readonly HashSet<int> SpellBullets = new HashSet<int>();
        /// <summary>
        /// Last door jump time per bullet instance id, so a bullet that exits inside a portal
        /// radius is not sent straight back; RunDoors clears it past 400 entries.
        /// </summary>
        static readonly Dictionary<int, float> Travelled = new Dictionary<int, float>();
        /// <summary>
        /// Last door use per player id. RPC_Door also stamps every player, so nobody is carried
        /// through a door in the 0.8 s after it opens.
        /// </summary>
        static readonly Dictionary<int, float> Stepped = new Dictionary<int, float>();
        /// <summary>
        /// Last ram time per loose collider, limiting each body to one hit every 0.8 s.
        /// </summary>
        static readonly Dictionary<int, float> Rammed = new Dictionary<int, float>();
        static int _nextId = FirstId;

        // ------------------------------------------------------------- lifecycle

        internal static IEnumerator OnPointStart(IGameModeHandler gm)
        {
            // Errors are logged rather than thrown so a failure here cannot break the game mode's
            // coroutine chain.
            try { ResetAll(); _points++; }
            catch (Exception e) { Guard.Warn("Spell cards", e); }
            yield break;
        }

        /// <summary>
        /// Empties every effect list and drawing used by this class; OnPointStart calls it at the
        /// start of each point.
        /// </summary>
        internal static void ResetAll()
        {
            Visuals.Reset();
            Minds.Clear(); Doors.Clear(); Discos.Clear(); Things.Clear(); Chairs.Clear();
            Turns.Clear(); SpellBullets.Clear(); Travelled.Clear(); Stepped.Clear(); Rammed.Clear();
            Pen.ClearAll();
        }

        /// <summary>
        /// Returns the player's Mind, creating and storing an empty one the first time; RPCs use it
        /// so they can write timers for any player id.
        /// </summary>
        internal static Mind MindOf(int playerId)
        {
            if (!Minds.TryGetValue(playerId, out Mind m)) { m = new Mind(); Minds[playerId] = m; }
            return m;
        }

        internal static bool IsSheep(Player p)
        {
            // Read-only: a player with no Mind is not a sheep, and no entry is created.
            return p != null && Minds.TryGetValue(p.playerID, out Mind m) && Time.time < m.SheepUntil;
        }

        internal static bool IsDancing(Player p)
        {
            return p != null && Minds.TryGetValue(p.playerID, out Mind m) && Time.time < m.DanceUntil;
        }

        /// <summary>
        /// Called when a player tries to fire. While the sheep state is active it returns true,
        /// meaning the shot is refused, and sends at most one baa RPC every BaaGap seconds. With no
        /// Mind or after SheepUntil it returns false and sends nothing.
        /// </summary>
        internal static bool BlocksFire(Player p)
        {
            if (p == null || !Minds.TryGetValue(p.playerID, out Mind m) || Time.time >= m.SheepUntil) return false;
            if (Time.time - m.LastBaa > BaaGap)
            {
                m.LastBaa = Time.time;
                // Failures to send are ignored so the block itself still takes effect.
                try { NetworkingManager.RPC(typeof(Spells), nameof(RPC_Baa), p.playerID); }
                catch { }
            }
            return true;
        }

        /// <summary>
        /// Any damage taken more than SheepGrace after the polymorph ends the sheep state early.
        /// Each peer runs this on its own copy of the Mind.
        /// </summary>
        internal static void OnHurt(Player victim)
        {
            if (victim != null && Minds.TryGetValue(victim.playerID, out Mind m)
                && Time.time < m.SheepUntil && Time.time - m.SheepSince > SheepGrace)
                m.SheepUntil = -99f;
        }

        /// <summary>
        /// Standard 2D rotation, counterclockwise for positive degrees; for example (1, 0) by 90
        /// degrees gives about (0, 1).
        /// </summary>
        internal static Vector2 Rotate(Vector2 v, float degrees)
        {
            double a = degrees * Math.PI / 180.0;
            float c = (float)Math.Cos(a), s = (float)Math.Sin(a);
            return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
        }

        /// <summary>Dimension Door never invents room. If a wall is nearer than the
        /// normal hop, the second portal is placed just in front of that wall.</summary>
        internal static float DoorDistance(float range, float wall)
        {
            // A negative wall value means nothing was hit. Examples with range 14: wall -1 gives
            // 14; wall 10 gives min(14, 8.8) = 8.8; wall 0.5 gives max(0, -0.7) = 0.
            return wall < 0f ? range : Mathf.Max(0f, Mathf.Min(range, wall - 1.2f));
        }

        /// <summary>Hops carry enough sideways velocity to arrive on a ledge.</summary>
        internal static Vector2 HopVelocity(float dx)
        {
            // Only the sign of dx is used, with 0 counting as rightward. For example dx -3 gives
            // (-9, 12) and dx 0 gives (9, 12).
            return new Vector2((dx >= 0f ? 1f : -1f) * ObjectHopX, ObjectHopY);
        }

        /// <summary>
        /// Finds the closest living enemy of owner strictly nearer than within, or null. The search
        /// starts with within as the best distance, so anyone at or beyond it is never chosen.
        /// </summary>
        static Player NearestEnemy(Player owner, Vector2 from, float within)
        {
            if (PlayerManager.instance == null || PlayerManager.instance.players == null) return null;
            // d shrinks as nearer enemies are found, so the last player to pass the check is the
            // closest.
            Player best = null; float d = within;
            var players = PlayerManager.instance.players;
            for (int i = 0; i < players.Count; i++)
            {
                Player p = players[i];
                if (p == null || p == owner || !Util.Alive(p) || !Util.IsEnemy(owner, p)) continue;
                float h = ((Vector2)p.transform.position - from).magnitude;
                if (h < d) { d = h; best = p; }
            }
            return best;
        }
        // ------------------------------------------------------- bullets change course

        internal static void OnBullet(Player owner, GameObject bullet, bool child)
        {
            if (owner == null || bullet == null || !Util.IsMine(owner)) return;
            PhotonView pv = bullet.GetComponent<PhotonView>();

            if (IsDancing(owner))
            {
                // sin(time * 9) * 14 gives an angle between -14 and +14 degrees, so bullets fired
                // in quick succession fan out in a swaying pattern.
                float deg = (float)Math.Sin(Time.time * 9f) * DanceWobbleDeg;
                if (pv != null) Wire.Now(typeof(Spells), nameof(RPC_Turn), new object[] { pv.ViewID, deg },
                    () => AddTurn(bullet, deg));
                else AddTurn(bullet, deg);
            }

            // Child bullets may still wobble but never become spell bullets.
            if (child) return;
            if ((Loadout.Of(owner) & (Stacks.Polymorph | Stacks.OttoDance)) == 0) return;
            Gun gun = Util.GunOf(owner);
            // A missing gun stops the spell, and the bullet is marked only when AmmoBox.Current
            // returns 0 for the gun's ammo.
            if (gun == null || AmmoBox.Current(gun.GetComponentInChildren<GunAmmo>(true)) != 0) return;

            if (pv != null) Wire.Now(typeof(Spells), nameof(RPC_Spell), new object[] { pv.ViewID },
                () => MarkSpell(bullet));
            else MarkSpell(bullet);
        }

        /// <summary>
        /// The turn is stored rather than applied because a fresh bullet may not have its velocity
        /// yet; Tick applies it once the speed exceeds 1.
        /// </summary>
        static void AddTurn(GameObject bullet, float degrees)
        {
            MoveTransform mt = bullet.GetComponent<MoveTransform>();
            if (mt != null) Turns.Add(new Turn { Move = mt, Degrees = degrees });
        }

        /// <summary>
        /// Registers the bullet for OnBulletHit and gives it a pink halo and a white core as
        /// children. A bullet without ProjectileHit only gets Visuals.SpellProjectile, because
        /// OnBulletHit could never match it.
        /// </summary>
        static void MarkSpell(GameObject bullet)
        {
            ProjectileHit ph = bullet.GetComponent<ProjectileHit>();
            if (ph == null) { Visuals.SpellProjectile(bullet); return; }
            SpellBullets.Add(ph.GetInstanceID());
            SpriteRenderer halo = Fx.MakeSprite("CGC_Spell_Bullet", Fx.Glow,
                new Color(1f, 0.55f, 0.95f, 0.9f), order: 9);
            // Parented with worldPositionStays false, so the sprites sit at the bullet's origin
            // and move with it.
            halo.transform.SetParent(bullet.transform, false);
            halo.transform.localScale = Vector3.one * 1.8f;
            SpriteRenderer core = Fx.MakeSprite("CGC_Spell_Core", Fx.Disc,
                new Color(1f, 1f, 1f, 1f), order: 10);
            core.transform.SetParent(bullet.transform, false);
            core.transform.localScale = Vector3.one * 0.45f;
            Visuals.SpellProjectile(bullet);
        }

        [UnboundRPC]
        public static void RPC_Spell(int viewId)
        {
            PhotonView pv = PhotonView.Find(viewId);
            // Remote peers mark the same bullet, so every peer can show the hit effects; Wire.Echo
            // screens out the call for the view on the peer that already handled it locally.
            if (pv != null && !Wire.Echo(pv)) MarkSpell(pv.gameObject);
        }

        [UnboundRPC]
        public static void RPC_Turn(int viewId, float degrees)
        {
            PhotonView pv = PhotonView.Find(viewId);
            if (pv != null && !Wire.Echo(pv)) AddTurn(pv.gameObject, degrees);
        }

        /// <summary>A bullet ends: sheep on every peer, the disco ball is placed by its firer.</summary>
        internal static void OnBulletHit(ProjectileHit ph, Vector2 point, Player victim, bool blocked)
        {
            // Quick exit when no spell bullets exist, which is true for almost every hit.
            if (ph == null || SpellBullets.Count == 0) return;
            if (!SpellBullets.Remove(ph.GetInstanceID())) return;

            Fx.Burst(point, 1.5f, new Color(1f, 0.6f, 0.95f, 0.9f));
            Perks.Sparks(point, Vector2.up, new Color(1f, 0.8f, 1f, 1f), 180f, 3f, 9f, 10, 0.5f, 0.07f, 4f);

            Player own = ph.ownPlayer;
            if (own == null || !Util.IsMine(own)) return;

            if (Loadout.Has(own, Stacks.OttoDance))
            {
                // The radius grows with the square root of shots per trigger: 1 shot gives 5, and
                // 9 shots give 15, the RPC_Disco maximum.
                float ballSize = DiscoRadius * Mathf.Sqrt(Stat.Shots(own));
                NetworkingManager.RPC(typeof(Spells), nameof(RPC_Disco),
                    own.playerID, point.x, point.y + 1.2f, ballSize, DanceTime * Stacks.Scale(own, Stacks.OttoDance));
            }

            // The disco needs no victim; the sheep requires an unblocked hit on an enemy.
            if (victim == null || blocked || !Util.IsEnemy(own, victim)) return;

            if (Loadout.Has(own, Stacks.Polymorph))
                NetworkingManager.RPC(typeof(Spells), nameof(RPC_Sheep),
                    victim.playerID, SheepTime * Stacks.Scale(own, Stacks.Polymorph));
        }

        /// <summary>
        /// Turns a player into a sheep on every peer. SheepSince starts the grace window used by
        /// OnHurt, and the duration is clamped to 0..10 seconds.
        /// </summary>
        [UnboundRPC]
        public static void RPC_Sheep(int pid, float seconds)
        {
            Mind m = MindOf(pid);
            m.SheepSince = Time.time;
            m.SheepUntil = Time.time + Mathf.Clamp(seconds, 0f, 10f);
            Player p = Util.PlayerById(pid);
            if (p != null) Fx.Burst(p.transform.position, 2f, new Color(1f, 1f, 1f, 0.9f));
            Sfx.Play(WildSound.Baa, 0.4f);
            Visuals.SheepBurst(pid, seconds);
        }

        [UnboundRPC]
        public static void RPC_Baa(int pid)
        {
            Sfx.PlayPitched(WildSound.Baa, 0.35f, 1.1f);
            Player p = Util.PlayerById(pid);
            if (p != null) Fx.Burst((Vector2)p.transform.position + new Vector2(0f, 0.6f),
                0.8f, new Color(1f, 1f, 1f, 0.7f));
        }

        [UnboundRPC]
        public static void RPC_Dance(int pid, float seconds)
        {
            Mind m = MindOf(pid);
            if (seconds >= 0f)
            {
                m.DanceUntil = Time.time + Mathf.Clamp(seconds, 0f, 20f);
                m.NextHop = Time.time;
                Sfx.PlayPitched(Sfx.BeatHit, 0.35f, 1.2f);
                return;
            }
            m.DanceUntil += seconds;
        }

        internal static bool Under(Vector2 player, Vector2 ball, float radius)
        {
            // Inclusive, so a player exactly on the edge counts as under the ball.
            return (player - ball).magnitude <= radius;
        }

        [UnboundRPC]
        public static void RPC_Disco(int pid, float x, float y, float radius, float seconds)
        {
            Vector2 at = new Vector2(x, y);
            for (int i = 0; i < Discos.Count; i++)
                if ((Discos[i].At - at).magnitude < 2.5f)
                { Discos[i].Until = Mathf.Max(Discos[i].Until, Time.time + seconds); return; }
            Discos.Add(new Disco
            {
                Owner = Util.PlayerById(pid),
                At = at,
                Radius = Mathf.Clamp(radius, 2f, 15f),
                Until = Time.time + Mathf.Clamp(seconds, 0f, 20f)
            });
            Fx.Burst(at, Mathf.Clamp(radius, 2f, 15f), new Color(1f, 0.6f, 0.95f, 0.8f));
            Sfx.PlayPitched(Sfx.BeatHit, 0.35f, 1.2f);
        }

        [UnboundRPC]
        public static void RPC_DiscoCut(float x, float y, float seconds)
        {
            Vector2 at = new Vector2(x, y);
            for (int i = 0; i < Discos.Count; i++)
                if ((Discos[i].At - at).magnitude < 0.5f) Discos[i].Until -= seconds;
        }

        /// <summary>
        /// Draws each ball and keeps every enemy under it dancing for another 0.3 s each frame.
        /// Dancing therefore lingers 0.3 s after a player leaves the radius or the ball ends.
        /// </summary>
        static void RunDiscos()
        {
            float t = Time.time;
            // Walks backwards so RemoveAt does not skip the next ball.
            for (int i = Discos.Count - 1; i >= 0; i--)
            {
                Disco d = Discos[i];
                // Drawing keys include the list index, so each ball's sprites keep separate names
                // in Pen.
                string key = "disco" + i + "_";
                if (t >= d.Until) { Discos.RemoveAt(i); Pen.Off("disco"); continue; }

                Pen.Line(key + "string", d.At + new Vector2(0f, 0.4f), d.At + new Vector2(0f, 3f),
                    0.05f, new Color(0.8f, 0.8f, 0.85f, 0.7f), 5);
                SpriteRenderer reach = Pen.Get(key + "reach", Fx.Ring,
                    new Color(1f, 0.6f, 0.95f, 0.35f), 4);
                reach.transform.position = d.At; reach.transform.localScale = Vector3.one * d.Radius * 2f;

                Color[] beam = {
                    new Color(1f, 0.4f, 0.7f, 0.22f),
                    new Color(0.4f, 1f, 0.6f, 0.22f),
                    new Color(0.4f, 0.75f, 1f, 0.22f),
                    new Color(1f, 0.85f, 0.3f, 0.22f) };
                // Eight beams a quarter of pi apart, rotating at 1.3 rad/s; the four colours
                // repeat, so opposite beams share a colour.
                for (int k = 0; k < 8; k++)
                {
                    float a = t * 1.3f + k * (float)(Math.PI / 4.0);
                    Vector2 end = d.At + new Vector2((float)Math.Cos(a), (float)Math.Sin(a)) * d.Radius;
                    Fx.PlaceLine(Pen.Get(key + "beam" + k, Fx.SoftLine, beam[k % beam.Length], 4),
                        d.At, end, 0.5f);
                }

                Pen.Dot(key + "ball", d.At, 0.8f, new Color(0.8f, 0.83f, 0.9f, 1f), 9);
                for (int k = 0; k < 5; k++)
                {
                    float a = t * 2.5f + k * 1.2566371f;
                    Vector2 off = new Vector2((float)Math.Cos(a) * 0.27f, (k % 3 - 1) * 0.17f);
                    Pen.Dot(key + "tile" + k, d.At + off, 0.13f,
                        new Color(1f, 1f, 1f, 0.5f + 0.5f * (float)Math.Sin(a)), 10);
                }

                // Pitch cycles through 0.9, 1.0, 1.1 and 1.2 by beat number, so the ticks loop in
                // a four-step pattern.
                if (t >= d.NextBeat) { d.NextBeat = t + DiscoBeat; Sfx.PlayPitched(Sfx.BeatHit, 0.12f, 0.9f + 0.1f * ((int)(t / DiscoBeat) % 4)); }

                if (PlayerManager.instance == null || PlayerManager.instance.players == null) continue;
                var all = PlayerManager.instance.players;
                for (int k = 0; k < all.Count; k++)
                {
                    Player player = all[k];
                    if (player == null || !Util.Alive(player)) continue;
                    // With a known owner, only that owner's enemies are affected, so the caster
                    // and their team can stand under their own ball.
                    if (d.Owner != null && !Util.IsEnemy(d.Owner, player)) continue;
                    if (!Under(player.transform.position, d.At, d.Radius)) continue;
                    Mind m = MindOf(player.playerID);
                    // Max keeps any longer dance already set, for example by RPC_Dance.
                    m.DanceUntil = Mathf.Max(m.DanceUntil, t + 0.3f);
                }
            }
        }

        /// <summary>
        /// Runs on the blocking player's own peer. First, a dancing player inside a disco ball cuts
        /// that ball's time. Then each block spell in the loadout fires in a fixed order: door,
        /// objects, chair. All three share one aim direction, which falls back to (1, 0) when there
        /// is no gun or the aim is near zero.
        /// </summary>
        internal static void OnBlock(Player p)
        {
            if (p == null || !Util.IsMine(p) || !Util.Alive(p)) return;
            if (IsDancing(p))
            {
                Vector2 pos = p.transform.position;
                for (int i = 0; i < Discos.Count; i++)
                    if ((pos - Discos[i].At).magnitude <= Discos[i].Radius)
                    {
                        NetworkingManager.RPC(typeof(Spells), nameof(RPC_DiscoCut),
                            Discos[i].At.x, Discos[i].At.y, DanceBlockCut);
                        // Only the first matching ball is cut per block.
                        break;
                    }
            }

            Weapon mask = Loadout.Of(p);
            // Leaves early when the loadout has none of the three block spells.
            if ((mask & (Stacks.DimensionDoor | Stacks.AnimateObjects | Stacks.SummonChair)) == 0) return;
            Gun src = Util.GunOf(p);
            Vector2 pos2 = p.transform.position;
            Vector2 aim = src != null ? Util.AimDirection(src) : new Vector2(1f, 0f);
            if (aim.sqrMagnitude < 0.0001f) aim = new Vector2(1f, 0f);
            aim = aim.normalized;

            if ((mask & Stacks.DimensionDoor) != 0) OpenDoor(p, pos2, aim);
            if ((mask & Stacks.AnimateObjects) != 0) Animate(p, pos2, src);
            if ((mask & Stacks.SummonChair) != 0) Summon(p, pos2, aim);
        }

        // ----------------------------------------------------- dimension door

        static void OpenDoor(Player p, Vector2 pos, Vector2 aim)
        {
            if (!Visuals.CanUseDoors()) return;
            // The bullet speed clamp keeps doors between 0.75x and 2x of the scaled range.
            float range = DoorRange * Stacks.Scale(p, Stacks.DimensionDoor)
                        * Mathf.Clamp(Stat.BulletSpeed(p), 0.75f, 2f);

            RaycastHit2D near = Physics2D.Raycast(pos, aim, range, Util.GroundMask);
            // A wall hit caps the far door 1.2 units before the wall; for example a wall 8 units
            // away gives 6.8. If that is below 5.6 no door opens.
            float dist = DoorDistance(range, near ? (near.point - pos).magnitude : -1f);
            if (dist < DoorBeside + DoorMinApart) return;

            // The near door sits 1.6 units ahead of the caster along the aim, and the far door at
            // dist along the same line.
            Vector2 a = pos + aim * DoorBeside;
            Vector2 b = pos + aim * dist;

            NetworkingManager.RPC(typeof(Spells), nameof(RPC_Door), p.playerID, a.x, a.y, b.x, b.y);
        }

        [UnboundRPC]
        public static void RPC_Door(int pid, float ax, float ay, float bx, float by)
        {
            if (!Visuals.CanUseDoors()) return;
            Door d = new Door { A = new Vector2(ax, ay), B = new Vector2(bx, by) };
            Doors[pid] = d;
            if (PlayerManager.instance != null && PlayerManager.instance.players != null)
                foreach (Player p in PlayerManager.instance.players)
                    if (p != null) Stepped[p.playerID] = Time.time;
            Fx.Burst(d.A, 2f, new Color(0.5f, 0.9f, 1f, 0.9f));
            Fx.Burst(d.B, 2f, new Color(1f, 0.55f, 0.95f, 0.9f));
            Sfx.Play(Sfx.TunnelWhoosh, 0.35f);
        }

        /// <summary>
        /// Reflection handles for the game's RayCastTrail type, resolved once by ResolveTrail and
        /// used by Retrail.
        /// </summary>
        static Type _trailType;
        static MethodInfo _moveRay;
        static MethodInfo _getComponent;
        static FieldInfo _lastPos;
        static bool _trailResolved;

        /// <summary>
        /// Looks up RayCastTrail, its MoveRay method, its lastPos field and
        /// GameObject.GetComponent(Type). _trailResolved is set before the lookup, so a failed
        /// lookup is not retried and the warning is logged at most once.
        /// </summary>
        static void ResolveTrail()
        {
            if (_trailResolved) return;
            _trailResolved = true;
            try
            {
                _trailType = AccessTools.TypeByName("RayCastTrail");
                if (_trailType != null)
                {
                    _moveRay = AccessTools.Method(_trailType, "MoveRay");
                    _lastPos = AccessTools.Field(_trailType, "lastPos");
                    _getComponent = typeof(GameObject).GetMethod("GetComponent", new[] { typeof(Type) });
                }
                if (_getComponent == null || (_moveRay == null && _lastPos == null))
                    Plugin.Warn("Dimension Door: could not find the bullet trail (RayCastTrail.MoveRay); " +
                        "a bullet sent through a door may be stopped by a wall between the two doors.");
            }
            catch { }
        }

        /// <summary>
        /// After a bullet is moved through a door, updates its trail so the next trail step starts
        /// from the exit. A parameterless MoveRay is called if present; otherwise lastPos is set to
        /// the bullet's new position, as either Vector3 or Vector2 to match the field type.
        /// </summary>
        static void Retrail(GameObject bullet)
        {
            ResolveTrail();
            if (_getComponent == null || _trailType == null) return;
            object trail = _getComponent.Invoke(bullet, new object[] { _trailType });
            if (trail == null) return;
            if (_moveRay != null && _moveRay.GetParameters().Length == 0)
            {
                _moveRay.Invoke(trail, null);
                return;
            }
            if (_lastPos != null)
            {
                if (_lastPos.FieldType == typeof(Vector3)) _lastPos.SetValue(trail, bullet.transform.position);
                else if (_lastPos.FieldType == typeof(Vector2))
                    _lastPos.SetValue(trail, (Vector2)bullet.transform.position);
            }
        }

        /// <summary>
        /// Runs door contact for every pair. Local living players touching a portal are placed at
        /// the other one and an effect RPC is sent. Any bullet touching a portal is moved across
        /// with its offset from the portal kept. When Visuals.CanUseDoors is false,
        /// Visuals.EndDoors is called and no doors work.
        /// </summary>
        static void RunDoors(float dt)
        {
            if (!Visuals.CanUseDoors()) { Visuals.EndDoors(); return; }
            if (Doors.Count == 0) return;
            float t = Time.time;

            foreach (KeyValuePair<int, Door> kv in Doors)
            {
                Door d = kv.Value;
                DrawDoor("door" + kv.Key + "a", d.A, new Color(0.45f, 0.9f, 1f, 1f), t);
                DrawDoor("door" + kv.Key + "b", d.B, new Color(1f, 0.5f, 0.95f, 1f), t + 1.3f);
                if (t >= d.NextSpark)
                {
                    d.NextSpark = t + 0.3f;
                    Perks.Sparks(d.A, Vector2.up, new Color(0.7f, 0.95f, 1f, 1f), 180f, 1f, 4f, 2, 0.6f, 0.05f, -3f);
                    Perks.Sparks(d.B, Vector2.up, new Color(1f, 0.75f, 1f, 1f), 180f, 1f, 4f, 2, 0.6f, 0.05f, -3f);
                }

                if (PlayerManager.instance == null || PlayerManager.instance.players == null) continue;
                var all = PlayerManager.instance.players;
                for (int i = 0; i < all.Count; i++)
                {
                    Player p = all[i];
                    if (p == null || !Util.IsMine(p) || !Util.Alive(p)) continue;
                    // Skips players who went through any door, or had one open, within the last
                    // 0.8 s. Without this, a player arriving inside the exit's radius would bounce
                    // straight back.
                    if (Stepped.TryGetValue(p.playerID, out float at) && t - at < 0.8f) continue;
                    Vector2 pos = p.transform.position;
                    // Trigger only on body contact; the radius grows with the player's size.
                    float hit = DoorRadius * Mathf.Max(1f, Wild.SizeOf(p));
                    bool inA = (pos - d.A).magnitude < hit;
                    bool inB = (pos - d.B).magnitude < hit;
                    if (!inA && !inB) continue;
                    Stepped[p.playerID] = t;
                    // A player touching both portals goes to B.
                    Vector2 dest = inA ? d.B : d.A;
                    Motion.Place(p, dest);
                    NetworkingManager.RPC(typeof(Spells), nameof(RPC_Through),
                        pos.x, pos.y, dest.x, dest.y);
                }

                foreach (ProjectileHit ph in Wild.Bullets())
                {
                    // Bullets scaled to almost nothing are skipped.
                    if (ph == null || ph.transform.localScale.sqrMagnitude < 0.0001f) continue;
                    Vector2 at = ph.transform.position;
                    bool inA = (at - d.A).magnitude < DoorBulletRadius;
                    bool inB = (at - d.B).magnitude < DoorBulletRadius;
                    if (!inA && !inB) continue;
                    int key = ph.GetInstanceID();
                    // A bullet is moved at most once per 0.4 s. The exit keeps its offset, so it
                    // may still be inside the radius on arrival.
                    if (Travelled.TryGetValue(key, out float was) && t - was < 0.4f) continue;
                    Travelled[key] = t;
                    // Keep the bullet's offset from whichever doorway it touched.
                    Vector2 offset = at - (inA ? d.A : d.B);
                    // For example, a bullet 0.3 units right of A comes out 0.3 units right of B.
                    Vector2 exit = (inA ? d.B : d.A) + offset;
                    ph.transform.position = new Vector3(exit.x, exit.y, ph.transform.position.z);
                    try
                    {
                        Retrail(ph.gameObject);
                    }
                    catch (Exception e) { Guard.Warn("Dimension Door", e); }
                }
            }
            // Crude size cap: all bullet jump times are dropped once more than 400 accumulate.
            if (Travelled.Count > 400) Travelled.Clear();
        }

        static void DrawDoor(string key, Vector2 at, Color colour, float t)
        {
        }

        [UnboundRPC]
        public static void RPC_Through(float fx, float fy, float tx, float ty)
        {
            if (!Visuals.CanUseDoors()) return;
            Fx.Burst(new Vector2(fx, fy), 1.4f, new Color(1f, 1f, 1f, 0.8f));
            Fx.Burst(new Vector2(tx, ty), 1.4f, new Color(1f, 1f, 1f, 0.8f));
            Sfx.PlayPitched(Sfx.TunnelWhoosh, 0.3f, 1.3f);
            Visuals.PortalBurst(fx, fy, tx, ty);
        }

        // ----------------------------------------------------- animate objects
        //
        // The caster takes hold of the nearest movable bodies; whatever is
        // missing up to the count is fired as boxes. They wobble, hop toward
        // the nearest enemy and break after a few hits or when their time is up.

        static int Extra(Player p, Weapon card)
        {
            return Math.Max(0, Loadout.Count(p, card) - 1);
        }

        /// <summary>
        /// Fills up to count things for the caster. The nearest movable bodies within the 90 x 90
        /// capsule come first, and boxes are fired for the rest. Nothing happens while the caster
        /// still has any thing alive.
        /// </summary>
        static void Animate(Player p, Vector2 pos, Gun gun)
        {
            int count = Math.Min(ObjectMax, ObjectCount + Extra(p, Stacks.AnimateObjects));

            // One grab at a time.
            for (int i = 0; i < Things.Count; i++)
                if (Things[i].Owner == p) return;

            int set = 0;
            Collider2D[] found = null;
            try { found = Physics2D.OverlapCapsuleAll(pos, new Vector2(90f, 90f),
                CapsuleDirection2D.Vertical, 0f); } catch { }
            HashSet<int> seen = new HashSet<int>();
            if (found != null)
            {
                // Sorts by squared distance from the caster, with null colliders sorted last.
                Array.Sort(found, (a, b) =>
                {
                    float da = a != null ? ((Vector2)a.transform.position - pos).sqrMagnitude
                                         : float.MaxValue;
                    float db = b != null ? ((Vector2)b.transform.position - pos).sqrMagnitude
                                         : float.MaxValue;
                    return da.CompareTo(db);
                });
                for (int i = 0; i < found.Length && set < count; i++)
                {
                    Collider2D c = found[i];
                    // Skips colliders Catapult.Movable rejects and any that belong to a
                    // LaunchedBox, so boxes from earlier casts are not grabbed as loose bodies.
                    if (c == null || !Catapult.Movable(c) || c.GetComponentInParent<LaunchedBox>() != null) continue;
                    Rigidbody2D rb = c.attachedRigidbody;
                    // Keyed by rigidbody when there is one, so a body with several colliders is
                    // taken once.
                    int key = rb != null ? rb.GetInstanceID() : c.GetInstanceID();
                    if (!seen.Add(key)) continue;
                    Things.Add(new Thing
                    {
                        Owner = p, Loose = c,
                        Until = Time.time + ObjectLife,
                        NextHop = Time.time + 0.2f + 0.25f * set
                    });
                    set++;
                }
            }

            // The rest are fired as boxes, numbered so every peer sees the same one.
            float damage = Util.BulletDamage(gun) * ObjectDamage;
            for (int i = set; i < count; i++)
            {
                // The id comes from the shared counter; the RPC sends it to all peers so the same
                // box can be found there by owner and id.
                int id = _nextId++;
                // Alternates sides at growing spacing: i = 0 gives +1.6, i = 1 gives -1.6, i = 2
                // gives +2.5, i = 3 gives -2.5, i = 4 gives +3.4. The box is thrown outward at 1.5
                // times that offset and upward at 5.
                float side = (i % 2 == 0 ? 1f : -1f) * (1.6f + 0.9f * (i / 2));
                NetworkingManager.RPC(typeof(Net), nameof(Net.RPCA_BoxFire), new object[]
                {
                    p.playerID, id, pos.x + side, pos.y + 0.6f, side * 1.5f, 5f, damage, ObjectSize
                });
                Things.Add(new Thing
                {
                    Owner = p, Id = id, Until = Time.time + ObjectLife,
                    NextHop = Time.time + ObjectRest + 0.25f * i
                });
            }
        }

        /// <summary>
        /// Drives each thing through a cycle run on the caster's peer: wait until NextHop, wobble
        /// for ObjectWobble, hop toward the nearest enemy, rest. Launched boxes are changed through
        /// RPCs so every peer moves them alike; loose bodies are shoved directly. A thing ends on
        /// timeout, after ObjectHits absorbed bullets, or when its object is gone. Any exception
        /// removes only that thing.
        /// </summary>
        static void RunThings()
        {
            float t = Time.time;
            for (int i = Things.Count - 1; i >= 0; i--)
            {
                Thing th = Things[i];
                try
                {
                    if (th.Owner == null) { Things.RemoveAt(i); continue; }
                    LaunchedBox box = th.Id >= 0 ? LaunchedBox.Find(th.Owner.playerID, th.Id) : null;
                    // Gives a launched box 0.5 s to appear from RPCA_BoxFire before a failed
                    // lookup counts as gone.
                    if (th.Id >= 0 && box == null && t - (th.Until - ObjectLife) > 0.5f)
                    { Things.RemoveAt(i); continue; }
                    if (th.Id < 0 && th.Loose == null) { Things.RemoveAt(i); continue; }

                    Vector2 at = box != null ? (Vector2)box.transform.position
                        : th.Loose != null ? (Vector2)th.Loose.transform.position : new Vector2();

                    // Launched boxes are crumbled on all peers through RPC_ThingEnd; a loose body
                    // is left in place with just a burst.
                    if (t >= th.Until || th.Hits >= ObjectHits)
                    {
                        if (th.Id >= 0)
                            NetworkingManager.RPC(typeof(Spells), nameof(RPC_ThingEnd), th.Owner.playerID, th.Id);
                        else Fx.Burst(at, 1.2f, new Color(0.8f, 0.7f, 1f, 0.8f));
                        Things.RemoveAt(i);
                        continue;
                    }

                    // Hostile bullets that reach a box are absorbed and count as a hit.
                    if (box != null)
                    {
                        ProjectileHit[] bullets = Wild.Bullets();
                        // At most one hostile bullet is absorbed per frame, and only by launched
                        // boxes; it must be within half the box size plus 0.35.
                        for (int b = 0; b < bullets.Length; b++)
                            if (Wild.Hostile(bullets[b], th.Owner)
                                && ((Vector2)bullets[b].transform.position - at).magnitude
                                    < box.Size * 0.5f + 0.35f)
                            { Wild.Absorb(bullets[b]); th.Hits++;
                              Fx.Burst(at, 1f, new Color(0.9f, 0.7f, 0.4f, 0.9f));
                              break; }
                    }

                    // A box in the air waits until it has landed.
                    if (!(box == null || box.Landed)) continue;
                    th.Hopping = false;

                    // Phase one: once NextHop is reached, the wobble starts and the hop waits for
                    // the next phase.
                    if (th.WobbleFrom < 0f)
                    {
                        if (t < th.NextHop) continue;
                        th.WobbleFrom = t;
                        if (th.Id >= 0)
                            NetworkingManager.RPC(typeof(Spells), nameof(RPC_ThingWobble),
                                th.Owner.playerID, th.Id);
                        else
                        {
                            Fx.Burst(at, 1.1f, new Color(0.8f, 0.7f, 1f, 0.9f));
                            Perks.Sparks(at, Vector2.up, new Color(0.8f, 0.7f, 1f, 1f), 120f, 2f, 5f, 4, 0.4f, 0.06f, 6f);
                        }
                        continue;
                    }

                    // Phase two: after the wobble time, the thing hops and NextHop is set for the
                    // next rest.
                    if (t - th.WobbleFrom < ObjectWobble) continue;
                    th.WobbleFrom = -99f;
                    th.NextHop = t + ObjectRest;
                    Player near = NearestEnemy(th.Owner, at, 60f);
                    // Hops toward the nearest enemy within 60 units; with none, away from the
                    // owner.
                    Vector2 hop = HopVelocity(near != null
                        ? near.transform.position.x - at.x
                        : (th.Owner.transform.position.x - at.x) * -1f);
                    if (th.Id >= 0)
                        NetworkingManager.RPC(typeof(Spells), nameof(RPC_ThingHop),
                            th.Owner.playerID, th.Id, hop.x, hop.y);
                    else
                    {
                        Shove(th, hop);
                        th.Hopping = true;
                        // A loose body gets 0.6 s more rest than a box, so its next cycle starts
                        // 1.4 s after this shove.
                        th.NextHop = t + ObjectRest + 0.6f;
                    }
                }
                catch (Exception e) { Guard.Warn("Animate Objects", e); Things.RemoveAt(i); }
            }

            // A loose body that hops into an enemy hurts them.
            for (int i = 0; i < Things.Count; i++)
            {
                Thing th = Things[i];
                if (th.Id >= 0 || th.Loose == null || t > th.NextHop) continue;
                Vector2 at = th.Loose.transform.position;
                Player victim = NearestEnemy(th.Owner, at, 1.4f);
                if (victim == null) continue;
                int key = th.Loose.GetInstanceID();
                if (Rammed.TryGetValue(key, out float was) && t - was < 0.8f) continue;
                Rammed[key] = t;
                Stat.Hit(th.Owner, victim, Util.BulletDamage(Util.GunOf(th.Owner)) * ObjectDamage, at);
            }
        }

        /// <summary>Pushes a loose body, through its network owner when it has one.</summary>
        static void Shove(Thing t, Vector2 hop)
        {
            Vector2 at = t.Loose.transform.position;
            NetworkPhysicsObject np = t.Loose.GetComponentInParent<NetworkPhysicsObject>();
            if (np != null)
            {
                np.RequestOwnership(t.Owner.data);
                np.BulletPush(hop.normalized * ObjectPush, at, t.Owner.data);
                return;
            }
            Rigidbody2D rb = t.Loose.attachedRigidbody;
            if (rb != null) rb.AddForce(hop.normalized * Mathf.Clamp(rb.mass * 12f, 8f, 80f), ForceMode2D.Impulse);
        }

        /// <summary>
        /// Packs the player id into the high 32 bits and the box id into the low 32 bits.
        /// DrawWobbles unpacks it with &gt;&gt; 32 and an int cast; for example pid 2, id 100000
        /// gives 2 * 2^32 + 100000.
        /// </summary>
        static long BoxKey(int pid, int id) { return ((long)pid << 32) | (uint)id; }

        /// <summary>
        /// Start time of each launched box's wobble, on every peer; DrawWobbles twitches its sprite
        /// from this.
        /// </summary>
        static readonly Dictionary<long, float> Wobbling = new Dictionary<long, float>();

        [UnboundRPC]
        public static void RPC_ThingWobble(int pid, int id)
        {
            Wobbling[BoxKey(pid, id)] = Time.time;
            Visuals.Enchant(pid, id);
        }

        [UnboundRPC]
        public static void RPC_ThingHop(int pid, int id, float vx, float vy)
        {
            Wobbling.Remove(BoxKey(pid, id));
            LaunchedBox box = LaunchedBox.Find(pid, id);
            if (box == null) { Visuals.Enchant(pid, id); return; }
            box._sr.transform.rotation = Quaternion.Euler(0f, 0f, 0f);
            box.Landed = false;
            box._awaitingLand = false;
            box._collider.enabled = false;
            box._hitPlayers.Clear();
            box._launched = Time.time;
            box._vel = new Vector2(vx, vy);
            box.transform.position = (Vector2)box.transform.position + new Vector2(0f, 0.08f);
            Visuals.Enchant(pid, id);
        }

        [UnboundRPC]
        public static void RPC_ThingEnd(int pid, int id)
        {
            Wobbling.Remove(BoxKey(pid, id));
            LaunchedBox box = LaunchedBox.Find(pid, id);
            if (box != null) box.Crumble();
            Visuals.EndEnchant(pid, id);
        }

        /// <summary>Twitches launched boxes while they wobble.</summary>
        static void DrawWobbles()
        {
            // Each wobble rocks the sprite by up to 14 degrees; entries are dropped when the box
            // is gone or older than the cutoff.
            if (Wobbling.Count == 0) return;
            List<long> gone = null;
            foreach (KeyValuePair<long, float> kv in Wobbling)
            {
                LaunchedBox b = LaunchedBox.Find((int)(kv.Key >> 32), (int)kv.Key);
                float age = Time.time - kv.Value;
                if (b == null || age > 0.70000005f)
                { (gone ?? (gone = new List<long>())).Add(kv.Key); continue; }
                b._sr.transform.rotation = Quaternion.Euler(0f, 0f, (float)Math.Sin(age * 45f) * 14f);
            }
            if (gone != null) for (int i = 0; i < gone.Count; i++) Wobbling.Remove(gone[i]);
        }

        // ------------------------------------- phone star: chair fall

        static void Summon(Player p, Vector2 pos, Vector2 aim)
        {
            RaycastHit2D wall = Physics2D.Raycast(pos, aim, ChairRange, Util.GroundMask);
            Vector2 spot = wall ? wall.point - aim * 0.8f : pos + aim * ChairRange;
            RaycastHit2D sky = Physics2D.Raycast(spot, new Vector2(0f, 1f), ChairHeight, Util.GroundMask);
            // The start is at least 0.5 above the spot, and 0.9 below a ceiling when there is one.
            // With no ceiling within ChairHeight it is exactly 7 units up.
            float top = sky ? Mathf.Max(spot.y + 0.5f, sky.point.y - 0.9f)
                            : spot.y + ChairHeight;
            RaycastHit2D floor = Physics2D.Raycast(spot, new Vector2(0f, -1f), 40f, Util.GroundMask);
            // Without a floor within 40 units, the shadow goes 6 units below the spot.
            float ground = floor ? floor.point.y : spot.y - 6f;

            if (_rng == null) _rng = new System.Random();
            bool crit = _rng.NextDouble() < ChairCritChance;

            NetworkingManager.RPC(typeof(Spells), nameof(RPC_ChairWarn),
                p.playerID, spot.x, top, ground, crit);
        }

        [UnboundRPC]
        public static void RPC_ChairWarn(int pid, float x, float top, float ground, bool crit)
        {
            Falling f = new Falling
            {
                Owner = Util.PlayerById(pid),
                From = new Vector2(x, top),
                Ground = new Vector2(x, ground),
                At = Time.time + ChairWarn,
                Until = Time.time + ChairWarn + 1.6f,
                Crit = crit
            };
            Chairs.Add(f);
            Fx.Burst(f.From, 1.2f, new Color(1f, 0.85f, 0.5f, 0.8f));
        }

        /// <summary>
        /// Draws each chair's shadow on the landing spot, growing during the warning. On the
        /// owner's peer it fires the chair once as a falling box, then sends RPC_Chair so all peers
        /// give that box the chair sprite.
        /// </summary>
        static void RunChairs()
        {
            float t = Time.time;
            for (int i = Chairs.Count - 1; i >= 0; i--)
            {
                Falling f = Chairs[i];
                string key = "chair" + i + "_";
                if (t >= f.Until || f.Owner == null) { Chairs.RemoveAt(i); Pen.Off("chair"); continue; }

                // Goes from 0 when the warning starts to 1 when the chair fires; the shadow widens
                // from 0.6 to 1.5 times ChairSize and darkens from 0.25 to 0.55 alpha.
                float grow = Mathf.Clamp01((t - (f.At - ChairWarn)) / ChairWarn);
                SpriteRenderer shadow = Pen.Get(key + "shadow", Fx.Disc,
                    new Color(0f, 0f, 0f, 0.25f + 0.3f * grow), order: 4);
                shadow.transform.position = f.Ground + new Vector2(0f, 0.08f);
                shadow.transform.localScale = new Vector3(ChairSize * (0.6f + 0.9f * grow),
                    0.22f, 1f);

                // Only the owner's peer fires, and Sent makes sure it happens once even though the
                // entry lasts another 1.6 s.
                if (!f.Sent && t >= f.At && Util.IsMine(f.Owner))
                {
                    f.Sent = true;
                    int id = _nextId++;
                    // Damage is the owner's bullet damage times 1.5 for a crit or 0.6 otherwise,
                    // times the SummonChair stack scale.
                    float dmg = Util.BulletDamage(Util.GunOf(f.Owner))
                              * (f.Crit ? ChairCritDamage : ChairDamage)
                              * Stacks.Scale(f.Owner, Stacks.SummonChair);
                    NetworkingManager.RPC(typeof(Net), nameof(Net.RPCA_BoxFire), new object[]
                    {
                        f.Owner.playerID, id, f.From.x, f.From.y,
                        0f, -2f, dmg, ChairSize
                    });
                    NetworkingManager.RPC(typeof(Spells), nameof(RPC_Chair), f.Owner.playerID, id, f.Crit);
                }
            }
        }

        [UnboundRPC]
        public static void RPC_Chair(int pid, int id, bool crit)
        {
            LaunchedBox b = LaunchedBox.Find(pid, id);
            if (b == null || b._sr == null) return;
            b._sr.sprite = crit ? FoldingChair : WoodenChair;
            if (crit) Sfx.Play(Sfx.PlungeClang, 0.4f);
        }

        /// <summary>
        /// Pixel mask for a 32 x 32 chair. Rectangles form the back, legs and seat; the folding
        /// chair also has two crossing diagonal back bars one pixel wide on either side.
        /// Coordinates outside the grid never match, which lets MakeChair's edge test treat the
        /// border as empty.
        /// </summary>
        internal static bool ChairPixel(int x, int y, bool folding)
        {
            if (!folding)
            {
                bool back = x >= 5 && x <= 8 && y >= 2 && y <= 30;
                bool legs = x >= 5 && x <= 12 && ((y >= 20 && y <= 23) || (y >= 26 && y <= 30));
                bool seat = x >= 5 && x <= 27 && y >= 12 && y <= 16;
                bool rest = x >= 23 && x <= 27 && y >= 2 && y <= 12;
                return back || legs || seat || rest;
            }
            bool upRest = x >= 5 && x <= 7 && y >= 14 && y <= 30;
            bool upLegs = x >= 5 && x <= 12 && y >= 23 && y <= 30;
            bool seatF = x >= 5 && x <= 27 && y >= 14 && y <= 17;
            // Integer division: (y - 2) * 22 / 12 moves the bar from x = 5 at y = 2 to x = 27 at y
            // = 14.
            bool back1 = y >= 2 && y <= 14 && Math.Abs(x - 5 - (y - 2) * 22 / 12) <= 1;
            bool back2 = y >= 2 && y <= 14 && Math.Abs((27 - x) - (y - 2) * 22 / 12) <= 1;
            return upRest || upLegs || seatF || back1 || back2;
        }

        /// <summary>
        /// Builds the chair texture from ChairPixel. Filled pixels with an empty neighbour get the
        /// darker trim colour and the inside gets the body colour. The texture is kept across scene
        /// loads, and the sprite is one unit across at 32 pixels per unit with a centred pivot.
        /// </summary>
        static Sprite MakeChair(bool folding)
        {
            Texture2D tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            Color wood = folding ? new Color(0.72f, 0.75f, 0.8f, 1f) : new Color(0.62f, 0.4f, 0.2f, 1f);
            Color trim = folding ? new Color(0.45f, 0.48f, 0.55f, 1f) : new Color(0.4f, 0.25f, 0.1f, 1f);
            Color none = new Color(0f, 0f, 0f, 0f);
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    bool hit = ChairPixel(x, y, folding);
                    bool edge = hit && (!ChairPixel(x - 1, y, folding) || !ChairPixel(x + 1, y, folding)
                                        || !ChairPixel(x, y - 1, folding) || !ChairPixel(x, y + 1, folding));
                    tex.SetPixel(x, y, !hit ? none : edge ? trim : wood);
                }
            tex.Apply();
            UnityEngine.Object.DontDestroyOnLoad(tex);
            return Sprite.Create(tex, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 32f);
        }

        /// <summary>
        /// Built on first use by the properties below and then reused by every RPC_Chair.
        /// </summary>
        static Sprite _chair, _folding;
        static Sprite WoodenChair { get { if (_chair == null) _chair = MakeChair(false); return _chair; } }
        static Sprite FoldingChair { get { if (_folding == null) _folding = MakeChair(true); return _folding; } }

        // -------------------------------------------------------------- tick

        internal static void Tick()
        {
            // Frame time capped at 0.05 s and passed to RunDoors.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);

            for (int i = Turns.Count - 1; i >= 0; i--)
            {
                Turn tn = Turns[i];
                if (tn.Move == null) { Turns.RemoveAt(i); continue; }
                Vector2 v = tn.Move.velocity;
                // Turn once, as soon as the bullet has picked up speed.
                if (v.sqrMagnitude > 1f)
                {
                    tn.Move.velocity = Rotate(v, tn.Degrees);
                    Turns.RemoveAt(i);
                }
            }

            RunDoors(dt);
            RunDiscos();
            RunThings();
            DrawWobbles();
            RunChairs();

            if (PlayerManager.instance == null || PlayerManager.instance.players == null) return;
            var players = PlayerManager.instance.players;

            // Each player is guarded so one failure does not stop the rest.
            for (int i = 0; i < players.Count; i++)
            {
                Player p = players[i];
                if (p == null || p.data == null) continue;
                try { RunPlayer(p); }
                catch (Exception e) { Guard.Warn("Spell cards", e); }
            }
        }

        /// <summary>
        /// Applies one player's sheep and dance effects on every peer. Only the owner's peer
        /// performs the dance hop, resetting vertical velocity to DanceHop every DanceHopEvery
        /// seconds while grounded. Pen keys are built from the player id, so ending a state clears
        /// only that player's drawings.
        /// </summary>
        static void RunPlayer(Player p)
        {
            bool alive = Util.Alive(p);
            bool mine = Util.IsMine(p);
            Vector2 pos = p.transform.position;
            float size = Wild.SizeOf(p);
            float now = Time.time;
            string sheep = "sheep" + p.playerID + "_";
            string note = "note" + p.playerID + "_";

            if (Minds.TryGetValue(p.playerID, out Mind m) && alive && now < m.SheepUntil)
            {
                // Wool positions and sizes scale with the player's ground reach, so larger players
                // get a larger sheep.
                float reach = Movement.GroundReach(p) * 1.9f;   // above the hat cloud
                for (int i = 0; i < 6; i++)
                {
                    float a = i * (float)(Math.PI / 3.0) + 0.3f;
                    NoLegacyDot(sheep + "wool" + i, pos
                        + new Vector2((float)Math.Cos(a), (float)Math.Sin(a)) * (0.32f * reach),
                        0.6f * reach, new Color(0.97f, 0.97f, 0.95f, 1f), 12);
                }
                NoLegacyDot(sheep + "wool6", pos, 0.8f * reach,
                    new Color(1f, 1f, 1f, 1f), 12);
                NoLegacyDot(sheep + "head", pos + new Vector2(0.42f * reach, 0.12f * reach),
                    0.42f * reach, new Color(0.18f, 0.16f, 0.18f, 1f), 13);
                NoLegacyDot(sheep + "eye", pos + new Vector2(0.5f * reach, 0.2f * reach),
                    0.1f * reach, new Color(1f, 1f, 1f, 1f), 14);
            }
            else Pen.Off(sheep);

            // m may be null here when the player has no Mind, in which case neither state applies.
            if (m != null && alive && now < m.DanceUntil)
            {
                for (int i = 0; i < 3; i++)
                {
                    float w = (float)Math.Sin(now * 8f + i * 2.1f);
                    Color colour = i == 0 ? new Color(1f, 0.45f, 0.75f, 1f)
                                 : i == 1 ? new Color(0.5f, 1f, 0.6f, 1f)
                                 : new Color(0.45f, 0.8f, 1f, 1f);
                    NoLegacyDot(note + i, pos + new Vector2((i - 1) * 0.6f * size, (1.3f + 0.2f * w) * size),
                        0.22f, colour, 12);
                }
                // The ground check reaches 0.15 beyond the normal ground reach, so a player just
                // above the floor can still hop.
                if (mine && now >= m.NextHop && Movement.Ground(p, Movement.GroundReach(p) + 0.15f))
                {
                    m.NextHop = now + DanceHopEvery;
                    Vector2 v = Motion.Velocity(p);
                    Motion.SetVelocity(p, new Vector2(v.x, DanceHop));
                }
            }
            else Pen.Off(note);
        }

        // Sheep and note dots are not drawn; the card effects still apply.
        static void NoLegacyDot(string key, Vector2 at, float scale, Color colour, int order)
        {
        }

        /// <summary>
        /// Game mode hook that hands off to Visuals for ending doors.
        /// </summary>
        internal static IEnumerator OnDoorBoundary(IGameModeHandler gm)
        {
            return Visuals.EndDoorsHook(gm);
        }

        /// <summary>
        /// Game mode hook that hands off to Visuals for starting doors in battle.
        /// </summary>
        internal static IEnumerator OnDoorBattle(IGameModeHandler gm)
        {
            return Visuals.BeginDoorsHook(gm);
        }

        [UnboundRPC]
        public static void RPC_ManualReload(int pid)
        {
            Visuals.BeginManualReload(pid);
        }
    }
}
