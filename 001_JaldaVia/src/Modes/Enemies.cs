/*
 * Spawns and manages enemy bodies, which are player prefabs with an Enemy component attached. On
 * the authority, Spawn opens a portal and instantiates the prefab over the network high above the
 * spot. It then sends three RPCs in a fixed order: setup (id, team, colour, health and brain, with
 * the body hidden and its physics off), activate after the portal delay (placed, revived,
 * playing), and stats after the cards are given (damage scaled, health raised, build applied). The
 * static Live list is shared by every query and is pruned of destroyed entries before each read.
 * Drain, KillMinions and ClearAll act on Live and reach every machine through RPCs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JaldaVia.Core;
using JaldaVia.Runtime;
using ModdingUtils.Extensions;
using ModdingUtils.Utils;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Extensions;
using UnboundLib.Networking;
using UnityEngine;

namespace JaldaVia.Modes
{
    /// <summary>
    /// Enemy combatants: ordinary players that also carry an Enemy component. The authority
    /// spawns them; every machine sets them up, activates, scales and removes them through RPCs.
    /// </summary>
    public static class Enemies
    {
        /// <summary>
        /// Reflection handle for PlayerVelocity's "simulated" field, written false during setup and
        /// true again on activation.
        /// </summary>
        private static FieldInfoCache _simulated = new FieldInfoCache(typeof(PlayerVelocity), "simulated");
        /// <summary>
        /// Every enemy known on this machine. RPCA_Setup adds to it, RPCA_Remove and ClearAll take
        /// from it, and Prune drops entries whose component or player is gone.
        /// </summary>
        internal static readonly List<Enemy> Live = new List<Enemy>();
        /// <summary>
        /// Highest player id NextId has handed out. With -1, the first call starts from 0 before
        /// human ids are considered. ClearAll resets it.
        /// </summary>
        private static int _issued = -1;

        internal const float Grace = 1.5f; // seconds after spawning in which an enemy counts as in grace
        /// <summary>
        /// Seconds Spawn waits between setup and activation, counted in unscaled time so a changed
        /// timescale does not stretch or shrink it.
        /// </summary>
        internal const float PortalTime = 0.6f;

        /// <summary>Active enemies that are still standing.</summary>
        internal static int AliveCount
        {
            get
            {
                // Enemies that are set up but not yet activated are not counted here.
                Prune();
                return Live.Count(e => e.Active && e.Player != null && !e.Player.data.dead);
            }
        }

        /// <summary>
        /// Counts activated enemies whether dead or alive.
        /// </summary>
        internal static int ActiveCount
        {
            get
            {
                Prune();
                return Live.Count(e => e.Active);
            }
        }

        /// <summary>
        /// Hands back Live itself rather than a copy, so a setup or removal during enumeration
        /// breaks the caller's loop with an exception.
        /// </summary>
        internal static IEnumerable<Enemy> All
        {
            get
            {
                Prune();
                return Live;
            }
        }

        /// <summary>
        /// Unity's overloaded == makes destroyed components compare equal to null, so enemies whose
        /// objects were destroyed are dropped too.
        /// </summary>
        private static void Prune() { Live.RemoveAll(e => e == null || e.Player == null); }

        /// <summary>
        /// Null gives false, and any exception from GetComponent, such as one on a destroyed
        /// player, is swallowed as false.
        /// </summary>
        internal static bool IsEnemy(Player p)
        {
            if (p == null) return false;
            try { return p.GetComponent<Enemy>() != null; }
            catch { return false; }
        }

        internal static bool InGrace(Player p)
        {
            if (p == null) return false;
            // An enemy is in grace while inactive, or until Grace seconds after SpawnedAt. With
            // SpawnedAt 10.0, it is in grace at 11.2 (1.2 < 1.5) and out of it at 11.6. A player
            // without an Enemy component is never in grace.
            try { var e = p.GetComponent<Enemy>(); return e != null && (!e.Active || Time.time - e.SpawnedAt < Grace); }
            catch { return false; }
        }

        /// <summary>Humans only - no enemies, no twins.</summary>
        internal static List<Player> Humans()
        {
            var res = new List<Player>();
            // Returns an empty list while the player manager is not ready.
            if (PlayerManager.instance == null || PlayerManager.instance.players == null) return res;
            foreach (var p in PlayerManager.instance.players)
                if (p != null && !IsEnemy(p) && !Bipolar.IsTwin(p))
                    res.Add(p);
            return res;
        }

        /// <summary>Idle the body's physics / let it fall again.</summary>
        internal static void SetSimulated(CharacterData data, bool on)
        {
            // Skips silently when data or its velocity is missing. FieldInfoCache also ignores a
            // field it cannot find.
            if (data != null && data.playerVel != null)
                _simulated.Set(data.playerVel, on);
        }

        /// <summary>A team id above every human team.</summary>
        internal static int EnemyTeam()
        {
            // Starts at 1, so with no humans the enemy team is 1. With human teams 0 and 1, it
            // returns 2.
            int next = 1;
            foreach (var h in Humans()) next = Math.Max(next, h.teamID + 1);
            return next;
        }

        /// <summary>A player id above every human and previously issued id.</summary>
        internal static int NextId()
        {
            // Ids only grow until ClearAll. With humans 0 and 1 and _issued -1, the first call
            // gives 2 and the next gives 3 even if the humans are unchanged.
            int next = _issued + 1;
            foreach (var h in Humans()) next = Math.Max(next, h.playerID + 1);
            // The assigner scan excludes only enemy bodies, so non-enemy entries that Humans
            // filters out, such as twins, still push the id up.
            if (PlayerAssigner.instance != null && PlayerAssigner.instance.players != null)
                foreach (var d in PlayerAssigner.instance.players)
                    if (d != null && d.player != null && d.player.GetComponent<Enemy>() == null)
                        next = Math.Max(next, d.player.playerID + 1);
            _issued = next;
            return next;
        }

        /// <summary>A colour avoiding the humans' colours (BossRules.ColorAvoiding).</summary>
        internal static int ColorFor(int wanted)
        {
            var used = new List<int>();
            foreach (var h in Humans())
            {
                // Falls back to the team id when colorID() throws.
                try { used.Add(h.colorID()); }
                catch { used.Add(h.teamID); }
            }
            return BossRules.ColorAvoiding(wanted, used);
        }

        internal static Color SkinColor(int colorId)
        {
            try
            {
                var skin = PlayerSkinBank.GetPlayerSkinColors(colorId);
                if (skin != null) return skin.color;
            }
            catch { }
            // Reddish fallback used when the skin lookup throws or returns null.
            return new Color(0.8f, 0.25f, 0.25f, 1f);
        }

        internal static Camera Cam()
        {
            // Prefers the main game camera's Camera, then Camera.main, and returns null if both
            // fail.
            try { if (MainCam.instance != null) { var c = MainCam.instance.GetComponent<Camera>(); if (c != null) return c; } }
            catch { }
            try { return Camera.main; } catch { return null; }
        }

        /// <summary>A clear, grounded spot in viewing distance of the humans, away from them.</summary>
        internal static Vector2 FindSpawn(List<Vector2> taken)
        {
            var cam = Cam();
            // Without a camera, the view is assumed centred at the origin with half height 20 and
            // a 16:9 width (1.78).
            var center = cam == null ? Vector2.zero : (Vector2)cam.transform.position;
            float half = cam == null ? 20f : Mathf.Max(5f, cam.orthographicSize);
            float halfX = cam == null ? half * 1.78f : half * Mathf.Max(1f, cam.aspect);
            var humans = Humans().Where(Util.Alive).Select(p => (Vector2)p.transform.position).ToList();
            // Fallback used when no probe qualifies: 40% of the half height above the view centre,
            // with no ground check.
            Vector2 best = center + Vector2.up * half * 0.4f;
            float bestScore = float.MinValue;
            // Forty-eight random probes are taken within ±85% of the half width and 10% to 85% of
            // the half height above the centre. Each probe is cast downward up to the full view
            // height against the ground mask.
            for (int i = 0; i < 48; i++)
            {
                Vector2 probe = new Vector2(
                    center.x + UnityEngine.Random.Range(-0.85f, 0.85f) * halfX,
                    center.y + UnityEngine.Random.Range(0.10f, 0.85f) * half);
                var hit = Physics2D.Raycast(probe, Vector2.down, half * 2f, Util.GroundMask);
                if (!hit || hit.collider == null) continue;
                // Ground that carries a DamageBox is never chosen.
                try { if (hit.collider.GetComponent<DamageBox>() != null) continue; } catch { }
                // The spot sits 1.6 above the hit. Spots below 90% of the half height under the
                // centre, or above 95% over it, are rejected.
                Vector2 spot = hit.point + Vector2.up * 1.6f;
                if (spot.y < center.y - half * 0.9f || spot.y > center.y + half * 0.95f) continue;
                // Only probes that began at least 1.8 above the surface are scored, which leaves
                // room above the spot.
                if ((probe - hit.point).magnitude >= 1.8f)
                {
                    // A spot close to a human is penalised.
                    bool touch = humans.Count != 0 && humans.Min(p => (p - spot).magnitude) < 7f;
                    float nearest = humans.Count == 0 ? 20f : humans.Min(p => (p - spot).magnitude);
                    float spread = taken.Count == 0 ? 10f : taken.Min(p => (p - spot).magnitude);
                    // Distances are capped at 18 and 6. For example, a nearest human at 10 and a
                    // nearest taken spot at 4 score 10*1.5+4 = 19. A human at 5 scores
                    // 7.5+spread-40, which is below any spot without a close human. With no humans
                    // and no taken spots, the score is 18*1.5+6 = 33.
                    float score = Mathf.Min(nearest, 18f) * 1.5f + Mathf.Min(spread, 6f) - (touch ? 40f : 0f);
                    if (score > bestScore)
                    {
                        bestScore = score;
                        best = spot;
                    }
                }
            }
            return best;
        }

        internal static IEnumerator Spawn(Brain brain, float health, float damage, EnemyCards cards, Vector2 at, int colorId, bool boss, bool elite, bool minion, Action<Player> done)
        {
            // Same as the full overload with Build.Normal.
            return Spawn(brain, health, damage, cards, at, colorId, boss, elite, minion, Build.Normal, done);
        }

        /// <summary>Spawn one enemy with its whole loadout (server side).</summary>
        internal static IEnumerator Spawn(Brain brain, float health, float damage, EnemyCards cards, Vector2 at, int colorId, bool boss, bool elite, bool minion, Build build, Action<Player> done)
        {
            // Off the authority, the coroutine ends at once and done is never called.
            if (!Util.IsAuthority()) yield break;
            if (PlayerAssigner.instance == null || PlayerAssigner.instance.playerPrefab == null)
            {
                Plugin.Warn("No player prefab; cannot spawn enemies.");
                yield break;
            }

            // The portal cue first, before the body exists.
            Portal.Open(at, SkinColor(colorId), boss);
            // The authority opened its own portal just above, and RPCA_Portal skips the authority
            // so it does not open twice.
            NetworkingManager.RPC(typeof(Enemies), nameof(RPCA_Portal), at.x, at.y, colorId, boss);

            GameObject go = null;
            try
            {
                // Created at the spawn x but 200 units high. RPCA_Activate later moves it onto the
                // spot.
                go = PhotonNetwork.Instantiate(PlayerAssigner.instance.playerPrefab.name, new Vector3(at.x, 200f, 0f), Quaternion.identity, 0);
            }
            catch (Exception e) { Plugin.Warn("Enemy spawn failed: " + e.Message); }
            // A failed instantiate ends the coroutine without calling done.
            if (go == null) yield break;

            var data = go.GetComponent<CharacterData>();
            if (data == null || data.view == null) { Plugin.Warn("Spawned enemy has no CharacterData"); yield break; }

            // The id and team are chosen here and sent, so that every machine assigns the same
            // values.
            int id = NextId();
            NetworkingManager.RPC(typeof(Enemies), nameof(RPCA_Setup), data.view.ViewID, id, EnemyTeam(), colorId, (int)brain, boss, elite, minion, health, damage);

            // Wait out the portal in unscaled time.
            float wait = 0f;
            while (wait < PortalTime)
            {
                // If unscaled delta is zero, each frame counts 0.02, so the wait still ends after
                // 30 frames.
                wait += Time.unscaledDeltaTime > 0f ? Time.unscaledDeltaTime : 0.02f;
                yield return null;
            }

            // Go live: alive, playing, free to move and shoot.
            NetworkingManager.RPC(typeof(Enemies), nameof(RPCA_Activate), data.view.ViewID, at.x, at.y);
            // One frame or more passes between activation, cards and stats, so each step runs in a
            // later frame than the one before it.
            yield return null;
            yield return null;

            GiveCards(data.player, cards);
            yield return null;
            // Sent after the cards, so the damage multiplier and the health floor apply to values
            // the cards already changed.
            NetworkingManager.RPC(typeof(Enemies), nameof(RPCA_Stats), data.view.ViewID, health, damage, (int)build);
            Loadout.Invalidate();
            done?.Invoke(data.player);
        }

        /// <summary>
        /// Collects names from Rules.Cards whose weapon is set in cards.Mine, then adds the vanilla
        /// names. Each name is matched with Find, and unknown names are skipped. A failing card is
        /// logged and the rest continue. A failure outside the loop abandons all remaining cards.
        /// </summary>
        private static void GiveCards(Player p, EnemyCards cards)
        {
            if (p == null || cards == null) return;
            try
            {
                var all = ModdingUtils.Utils.Cards.all;
                if (all == null) return;
                var names = new List<string>();
                foreach (var c in Rules.Cards)
                    if (Rules.Has(cards.Mine, c.Weapon)) names.Add(c.Name);
                names.AddRange(cards.Vanilla);
                foreach (var n in names)
                {
                    var card = Find(all, n);
                    if (card == null) continue;
                    try { ModdingUtils.Utils.Cards.instance.AddCardToPlayer(p, card, false, string.Empty, 0f, 0f, false); }
                    catch (Exception e) { Plugin.Warn("Enemy card " + n + ": " + e.Message); }
                }
            }
            catch (Exception e) { Plugin.Warn("Enemy cards skipped: " + e.Message); }
        }

        /// <summary>
        /// Returns the first card whose key equals the name's key, or null when none matches.
        /// </summary>
        internal static CardInfo Find(IEnumerable<CardInfo> all, string name)
        {
            string key = Key(name);
            foreach (var a in all)
                if (a != null && Key(a.cardName) == key) return a;
            return null;
        }

        private static string Key(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // Keeps only letters and digits, lowercased, so "Big Bullet" and "big-bullet" both
            // become "bigbullet".
            return new string(s.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        }

        [UnboundRPC]
        public static void RPCA_Portal(float x, float y, int colorId, bool boss)
        {
            // Only non-authority machines open the portal here.
            if (!Util.IsAuthority()) Portal.Open(new Vector2(x, y), SkinColor(colorId), boss);
        }

        /// <summary>Every machine: make this body an enemy, listed but inactive until activated.</summary>
        [UnboundRPC]
        public static void RPCA_Setup(int viewId, int id, int team, int colorId, int brain, bool boss, bool elite, bool minion, float health, float damage)
        {
            try
            {
                var view = PhotonView.Find(viewId);
                if (view == null) return;
                var data = view.GetComponent<CharacterData>();
                if (data == null) return;
                // Uses data.player when set, and otherwise the Player component on the view.
                var p = data.player != null ? data.player : view.GetComponent<Player>();

                // Clear any AI the body arrived with before setting it up.
                try { data.SetAI(null); } catch { }

                // Reuses an existing Enemy component, and the Contains check keeps Live free of
                // duplicates, so a repeated setup adds nothing twice.
                var enemy = p.gameObject.GetComponent<Enemy>() ?? p.gameObject.AddComponent<Enemy>();
                enemy.Init(p, boss, elite, minion, SkinColor(colorId));
                if (!Live.Contains(enemy)) Live.Add(enemy);

                // If the Assign methods throw, the id and team fields are written directly. The
                // colour has no such fallback.
                try { p.AssignPlayerID(id); } catch { p.playerID = id; }
                try { p.AssignTeamID(team); } catch { p.teamID = team; }
                try { p.AssignColorID(colorId); } catch { }

                // Listed with the assigner and the player manager, sorted by player id.
                if (PlayerAssigner.instance != null && PlayerAssigner.instance.players != null && !PlayerAssigner.instance.players.Contains(data)) PlayerAssigner.instance.players.Add(data);
                var pm = PlayerManager.instance.players;
                if (!pm.Contains(p)) pm.Add(p);
                // NextId exceeds every human id, so after sorting the enemies come after the
                // humans.
                pm.Sort((a, b) => a.playerID.CompareTo(b.playerID));

                // RPCA_Stats may later raise this health, but never lowers it.
                data.maxHealth = health;
                data.health = health;
                data.isPlaying = false;
                _simulated.Set(data.playerVel, false);
                // Hidden, not playing and without physics until RPCA_Activate runs.
                p.gameObject.SetActive(false);

                // Only the owner (or offline) gets the AI brain.
                BrainFor(p, (Brain)brain, view);
            }
            catch (Exception e) { Plugin.Warn("Enemy setup: " + e.Message); }
        }

        private static void BrainFor(Player p, Brain brain, PhotonView view)
        {
            // Online, a view this machine does not own gets no brain. The owner, or every machine
            // in offline mode, builds one.
            if (view != null && !view.IsMine && !PhotonNetwork.OfflineMode) return;
            var brainObject = new GameObject("CGC_Brain");
            brainObject.transform.SetParent(p.transform, false);
            System.Type type;
            switch (brain)
            {
                // Rusher maps to PlayerAIWilhelm, Marksman to PlayerAIPhilip, and any other value
                // to PlayerAI.
                case Brain.Rusher: type = typeof(PlayerAIWilhelm); break;
                case Brain.Marksman: type = typeof(PlayerAIPhilip); break;
                default: type = typeof(PlayerAI); break;
            }
            try { brainObject.AddComponent(type); }
            catch (Exception e)
            {
                Plugin.Warn("Enemy brain " + type.Name + ": " + e.Message);
                // If the chosen type fails to attach, a plain PlayerAI is tried once.
                try { brainObject.AddComponent(typeof(PlayerAI)); } catch { }
            }
        }

        /// <summary>Every machine: appear at the same synced spot, revived and playing.</summary>
        [UnboundRPC]
        public static void RPCA_Activate(int viewId, float x, float y)
        {
            try
            {
                var view = PhotonView.Find(viewId);
                if (view == null) return;
                var data = view.GetComponent<CharacterData>();
                // A view without CharacterData throws here and ends in the warning below.
                var p = data.player;
                var pos = new Vector3(x, y, 0f);

                p.gameObject.SetActive(true);
                data.isPlaying = true;
                // Every machine places the body at the coordinates the authority chose.
                p.transform.position = pos;
                try
                {
                    var col = p.GetComponent<PlayerCollision>();
                    // Calls IgnoreWallForFrames(2) right after the jump from the high spawn point.
                    if (col != null) col.IgnoreWallForFrames(2);
                }
                catch { }

                // Back on its feet.
                try { var input = p.GetComponent<GeneralInput>(); if (input != null) input.enabled = true; }
                catch { }
                _simulated.Set(data.playerVel, true);
                try { data.healthHandler.Revive(true); } catch { }
                // Health is refilled after the revive, so the body starts at its full set-up
                // health.
                data.health = data.maxHealth;

                var e = p.GetComponent<Enemy>();
                if (e != null) e.Activate();

                try
                {
                    if (PlayerManager.instance.soundCharacterSpawn != null && PlayerManager.instance.soundCharacterSpawn.Length > 0)
                        Runtime.Sfx.PlayGame(PlayerManager.instance.soundCharacterSpawn[0], pos);
                }
                catch { }

                Loadout.Invalidate();
            }
            catch (Exception e) { Plugin.Warn("Enemy activate: " + e.Message); }
        }

        /// <summary>Every machine: stats after the cards - gun damage scaled, health raised, build
        /// applied. Runs once per enemy.</summary>
        [UnboundRPC]
        public static void RPCA_Stats(int viewId, float health, float damage, int build)
        {
            try
            {
                var view = PhotonView.Find(viewId);
                if (view == null) return;
                var data = view.GetComponent<CharacterData>();
                var enemy = data.player.GetComponent<Enemy>();
                // The Scaled flag turns a repeated call into a no-op, so damage and size are never
                // multiplied twice.
                if (enemy == null || enemy.Scaled) return;
                enemy.Scaled = true;

                var gun = Util.GunOf(data.player);
                // A multiplier on the carded gun: damage 0.8 with a factor of 2 becomes 1.6.
                if (gun != null) gun.damage *= damage;
                // Health is only raised. With max 150 from cards, a health value of 100 leaves 150
                // and a value of 300 gives 300. The body is then healed to full.
                if (data.maxHealth < health) data.maxHealth = health;
                data.health = data.maxHealth;

                enemy.Build = (Build)build;
                Shape(data, (Build)build, enemy.Boss);
                Loadout.Invalidate();
                Loadout.EnforceMagazine(data.player);
            }
            catch (Exception e) { Plugin.Warn("Enemy stats: " + e.Message); }
        }

        /// <summary>Size and speed through the character stats, then the game's own
        /// ConfigureMassAndSize (resolved by reflection). Build.Normal on a non-boss is a no-op.</summary>
        internal static void Shape(CharacterData data, Build build, bool boss)
        {
            var s = data == null ? null : data.stats;
            if (s == null) return;
            // A boss gets 15% more size, so a build size of 1.2 becomes 1.38.
            float size = (float)Builds.Size(build) * (boss ? 1.15f : 1f);
            float speed = (float)Builds.Speed(build);
            // Returns early when both factors lie within 0.001 of 1.
            if (Mathf.Abs(size - 1f) < 0.001f && Mathf.Abs(speed - 1f) < 0.001f) return;
            // These multiply the existing stats, so each further call compounds them.
            s.sizeMultiplier *= size;
            s.movementSpeed *= speed;
            try
            {
                // Looked up lazily. If the method is not found, _configure stays null and the
                // lookup is retried on the next call.
                if (_configure == null)
                    _configure = HarmonyLib.AccessTools.Method(typeof(CharacterStatModifiers), "ConfigureMassAndSize");
                if (_configure != null) _configure.Invoke(s, null);
            }
            catch (Exception e) { Plugin.Warn("Enemy size: " + e.Message); }
        }

        [UnboundRPC]
        public static void RPCA_Enrage(int playerId)
        {
            Player p = Util.PlayerById(playerId);
            if (p == null) return;
            var e = p.GetComponent<Enemy>();
            // HUD flashes even when the player has no Enemy component.
            if (e != null) e.Enrage();
            ModeHud.Flash();
        }

        /// <summary>Authority: hurts every active, living enemy by a fraction of its max health.</summary>
        internal static void Drain(float fraction)
        {
            if (!Util.IsAuthority()) return;
            // Iterates a copy, so Live changing during the loop does not break it.
            foreach (var e in Live.ToArray())
            {
                if (e == null || !e.Active || e.Player == null || !Util.Alive(e.Player)) continue;
                // At least 1 damage. Max health 200 at fraction 0.1 gives 20, and max health 5
                // gives 0.5, which is raised to 1.
                NetworkingManager.RPC(typeof(Enemies), nameof(RPCA_Hurt), e.Player.playerID, Mathf.Max(1f, e.Player.data.maxHealth * fraction));
            }
        }

        /// <summary>Authority: kills every living minion.</summary>
        internal static void KillMinions()
        {
            if (!Util.IsAuthority()) return;
            foreach (var e in Live.ToArray())
            {
                if (e == null || !e.Minion || e.Player == null || !Util.Alive(e.Player)) continue;
                // Far above max health: 200 becomes 3000. Because this exceeds max health,
                // RPCA_Hurt also plays the burst.
                NetworkingManager.RPC(typeof(Enemies), nameof(RPCA_Hurt), e.Player.playerID, e.Player.data.maxHealth * 10f + 1000f);
            }
        }

        [UnboundRPC]
        public static void RPCA_Hurt(int playerId, float amount)
        {
            Player p = Util.PlayerById(playerId);
            if (!Util.Alive(p)) return;
            var e = p.GetComponent<Enemy>();
            // A burst plays only when the hit exceeds max health, as KillMinions' hits do.
            if (amount > p.data.maxHealth && e != null) Fx.Burst(p.transform.position, 2.5f, e.Tint);
            try
            {
                // The damage vector points upward with a length equal to the amount.
                p.data.healthHandler.DoDamage(Vector2.up * amount, p.transform.position, new Color(1f, 0.3f, 0.25f, 1f), null, null, false, true, true);
            }
            catch (Exception ex) { Plugin.Warn("Enemy hurt: " + ex.Message); }
        }

        /// <summary>Removes every enemy on every machine and unlists it from the player books.</summary>
        internal static void ClearAll()
        {
            // No authority check. This machine unlists and forgets its enemies at once, then asks
            // every machine to remove each collected view.
            var viewIds = new List<int>();
            foreach (var e in Live.ToArray())
            {
                // Entries without a player or data are skipped, and Live.Clear below drops them
                // anyway.
                if (e == null || e.Player == null || e.Player.data == null) continue;
                if (e.Player.data.view != null) viewIds.Add(e.Player.data.view.ViewID);
                Unlist(e.Player);
            }
            Live.Clear();
            _issued = -1;
            foreach (var view in viewIds) NetworkingManager.RPC(typeof(Enemies), nameof(RPCA_Remove), view);
        }

        private static void Unlist(Player p)
        {
            if (p == null) return;
            // Removes the player from both player books on this machine only.
            if (PlayerManager.instance != null && PlayerManager.instance.players != null) PlayerManager.instance.players.Remove(p);
            if (p.data != null && PlayerAssigner.instance != null && PlayerAssigner.instance.players != null) PlayerAssigner.instance.players.Remove(p.data);
            Loadout.Invalidate();
        }

        [UnboundRPC]
        public static void RPCA_Remove(int viewId)
        {
            try
            {
                var view = PhotonView.Find(viewId);
                if (view == null) return;
                var data = view.GetComponent<CharacterData>();
                var p = data == null ? null : data.player;
                if (p != null)
                {
                    var e = p.GetComponent<Enemy>();
                    if (e != null) Live.Remove(e);
                    if (PlayerManager.instance != null && PlayerManager.instance.players != null) PlayerManager.instance.players.Remove(p);
                }
                if (data != null && PlayerAssigner.instance != null && PlayerAssigner.instance.players != null) PlayerAssigner.instance.players.Remove(data);
                Loadout.Invalidate();
                // The owner, or any machine offline, destroys the network object, falling back to
                // a local destroy. Other machines only deactivate their copy.
                if (view.IsMine || PhotonNetwork.OfflineMode)
                {
                    try { PhotonNetwork.Destroy(view.gameObject); }
                    catch { UnityEngine.Object.Destroy(view.gameObject); }
                }
                else view.gameObject.SetActive(false);
            }
            catch (Exception e) { Plugin.Warn("Enemy remove: " + e.Message); }
        }

        /// <summary>
        /// Filled by Shape on first use, and stays null if the method cannot be found.
        /// </summary>
        private static System.Reflection.MethodInfo _configure; // ConfigureMassAndSize, resolved once (Shape)

        /// <summary>A field looked up once by name and set by reflection; failures are ignored.</summary>
        internal sealed class FieldInfoCache
        {
            private readonly System.Type _type;
            private readonly string _name;
            private System.Reflection.FieldInfo _f;
            private bool _looked;

            internal FieldInfoCache(System.Type type, string name)
            {
                _type = type;
                _name = name;
            }

            internal void Set(object target, object value)
            {
                if (target == null) return;
                if (!_looked)
                {
                    _looked = true;
                    // AccessTools.Field finds non-public fields as well as public ones.
                    _f = HarmonyLib.AccessTools.Field(_type, _name);
                }
                if (_f == null) return;
                // A failed write, such as one with a wrong value type, is swallowed without a
                // warning.
                try { _f.SetValue(target, value); }
                catch { }
            }
        }
    }
}
