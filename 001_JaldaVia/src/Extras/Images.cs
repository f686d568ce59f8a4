/*
 * Spawns extra networked copies of each local player who holds the Mirror Image stack, records
 * them in ByPlayer, and kills and removes them once their owner dies. Tick starts at most one
 * Spawn coroutine per owner, guarded by Requested until ClearAll. Tick also pushes dying images
 * and dead-owner Twin copies through PutDown. Spawn instantiates the prefabs and broadcasts
 * RPC_ImageSetup, which registers each copy hidden and inactive. After about half a second Spawn
 * broadcasts RPC_ImageActivate to place and revive the copies, or RPC_ImageRemove if the owner or
 * the battle is gone. The game-mode hooks call ClearAll at point, pick, round and game boundaries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JaldaVia.Core;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Extensions;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;
namespace JaldaVia.Extras
{
    public static class Images
    {
        /// <summary>
        /// Count is the base number of images for each owner and Max is the cap; CountFor combines
        /// them with extra stack copies.
        /// </summary>
        internal const int Count = 3;
        internal const int Max = 5;
        /// <summary>
        /// Base of the player IDs given to images; IdFor adds ten per owner ID plus the image
        /// index, e.g. owner 2, index 1 gives 221.
        /// </summary>
        internal const int FirstId = 200;
        /// <summary>
        /// Seconds after dying starts before PutDown stops dealing damage and sends the removal RPC
        /// instead.
        /// </summary>
        internal const float RemoveAfter = 1.0f;

        /// <summary>
        /// Per-image record stored in ByPlayer; Dying, DieAt and NextKill drive the timed clean-up
        /// in Tick and PutDown.
        /// </summary>
        internal sealed class Info
        {
            internal Player Self;
            internal Player Owner;
            internal int OwnerId;
            internal int ViewId;
            internal bool Dying;
            /// <summary>
            /// Time.time when the owner was first seen missing or dead; PutDown measures
            /// RemoveAfter from this value.
            /// </summary>
            internal float DieAt;
            /// <summary>
            /// Earliest Time.time of the next PutDown pass, which limits the passes to one every
            /// 0.2 seconds.
            /// </summary>
            internal float NextKill;
        }

        /// <summary>
        /// Keyed by the image's assigned player ID, not by view ID; RPC_ImageSetup adds entries on
        /// every client and RPC_ImageRemove takes them out.
        /// </summary>
        internal static readonly Dictionary<int, Info> ByPlayer = new Dictionary<int, Info>();
        /// <summary>
        /// Owner player IDs whose Spawn has already started, so Tick starts at most one per owner
        /// until ClearAll empties the set.
        /// </summary>
        private static readonly HashSet<int> Requested = new HashSet<int>();
        /// <summary>
        /// Player IDs of copies being put down; PutDown adds to it and ClearAll empties it.
        /// </summary>
        internal static readonly HashSet<int> Doomed = new HashSet<int>();
        /// <summary>
        /// Per-Twin-copy timers for PutDown: index 0 holds the time clean-up started and index 1
        /// the next allowed pass.
        /// </summary>
        private static readonly Dictionary<int, float[]> TwinKill = new Dictionary<int, float[]>();
        private static bool _hooked;

        /// <summary>
        /// Also checks that the stored Self is this exact Player, so a different player holding the
        /// same ID does not count as an image.
        /// </summary>
        internal static bool IsImage(Player p)
        {
            return p != null
                && ByPlayer.Count > 0
                && ByPlayer.ContainsKey(p.playerID)
                && ByPlayer[p.playerID].Self == p;
        }

        /// <summary>
        /// Returns null unless p passes the same identity check as IsImage.
        /// </summary>
        internal static Player OwnerOf(Player p)
        {
            Info info;
            return p != null && ByPlayer.TryGetValue(p.playerID, out info) && info.Self == p
                ? info.Owner : null;
        }

        /// <summary>
        /// Negative extras count as zero, e.g. 1 extra gives 4 and 4 extras give 5 (capped).
        /// </summary>
        internal static int CountFor(int extraCopies)
        {
            return Math.Min(Max, Count + Math.Max(0, extraCopies));
        }

        /// <summary>
        /// Negative owner IDs clamp to zero; with indices below Max (5), one owner's IDs stay
        /// inside its own block of ten.
        /// </summary>
        internal static int IdFor(int ownerId, int index)
        {
            return FirstId + Math.Max(0, ownerId) * 10 + index;
        }

        /// <summary>
        /// Registers the hooks only once, so repeated calls do not add ClearOnHook to each hook again.
        /// </summary>
        internal static void RegisterHooks()
        {
            if (_hooked) return;
            _hooked = true;
            GameModeManager.AddHook(GameModeHooks.HookPointEnd, ClearOnHook);
            GameModeManager.AddHook(GameModeHooks.HookPickStart, ClearOnHook);
            GameModeManager.AddHook(GameModeHooks.HookRoundEnd, ClearOnHook);
            GameModeManager.AddHook(GameModeHooks.HookGameEnd, ClearOnHook);
        }

        /// <summary>
        /// The exception is logged here instead of escaping from the hook coroutine.
        /// </summary>
        private static IEnumerator ClearOnHook(IGameModeHandler gm)
        {
            try { ClearAll(); } catch (Exception e) { Guard.Warn("Mirror Image", e); }
            yield break;
        }

        internal static void ClearAll()
        {
            // Collects view IDs from a copy of ByPlayer's values, because the removal RPC changes
            // ByPlayer. Only copies owned by this client, or every copy in offline mode, are
            // queued; each client removes its own copies.
            var ids = new List<int>();
            foreach (var info in new List<Info>(ByPlayer.Values))
            {
                if (info.Self != null && info.Self.data != null && info.Self.data.view != null
                    && (PhotonNetwork.OfflineMode || info.Self.data.view.IsMine))
                {
                    ids.Add(info.Self.data.view.ViewID);
                }
            }
            // Emptying Requested lets Tick spawn fresh images in the next round for owners who
            // still hold the stack.
            Requested.Clear();
            Doomed.Clear();
            TwinKill.Clear();
            for (int i = 0; i < ids.Count; i++)
            {
                NetworkingManager.RPC(typeof(Images), nameof(RPC_ImageRemove), ids[i]);
            }
            // ByPlayer itself is emptied by the removal RPCs, not here; Loadout is invalidated
            // only if images were registered.
            if (ByPlayer.Count > 0) JaldaVia.Runtime.Loadout.Invalidate();
        }

        /// <summary>
        /// Makes three passes: it collects owners who need images, advances clean-up of images
        /// whose owner is dead, and then cleans up Twin copies whose owner is dead.
        /// </summary>
        internal static void Tick()
        {
            if (PlayerManager.instance == null || PlayerManager.instance.players == null) return;
            var players = PlayerManager.instance.players;
            // With no GameManager the battle counts as ongoing.
            bool live = GameManager.instance == null || GameManager.instance.battleOngoing;
            List<Player> wanted = null;
            List<Player> twins = null;

            for (int i = 0; i < players.Count; i++)
            {
                Player p = players[i];
                if (p == null || p.data == null) continue;

                // Twin copies are gathered for the last pass only and never get images themselves.
                if (p.GetComponent<JaldaVia.Runtime.Twin>() != null)
                {
                    if (JaldaVia.Runtime.Util.IsMine(p))
                    {
                        if (twins == null) twins = new List<Player>();
                        twins.Add(p);
                    }
                    continue;
                }
                // Skips images, enemies and players owned by other clients, so only the client
                // that owns a player spawns its images.
                if (!live || IsImage(p) || Modes.Enemies.IsEnemy(p) || !JaldaVia.Runtime.Util.IsMine(p)) continue;
                if (!p.data.isPlaying || !JaldaVia.Runtime.Motion.Simulated(p)) continue;
                if (!JaldaVia.Runtime.Util.Alive(p)) continue;
                if (!JaldaVia.Runtime.Loadout.Has(p, Stacks.MirrorImage)) continue;
                if (Requested.Contains(p.playerID)) continue;

                if (wanted == null) wanted = new List<Player>();
                wanted.Add(p);
            }

            if (wanted != null)
            {
                for (int i = 0; i < wanted.Count; i++)
                {
                    // Marked before the coroutine starts, because Spawn waits a frame first and
                    // the next Tick would otherwise request again.
                    Requested.Add(wanted[i].playerID);
                    JaldaVia.Runtime.Runner.Run(Spawn(wanted[i]));
                }
            }

            if (ByPlayer.Count > 0)
            {
                // Iterates over a copy, because PutDown can send the removal RPC, which changes
                // ByPlayer.
                foreach (var info in new List<Info>(ByPlayer.Values))
                {
                    if (info.Self == null || info.Self.data == null) continue;
                    if (!JaldaVia.Runtime.Util.IsMine(info.Self) || !info.Self.data.isPlaying) continue;

                    // Dying starts once, when the owner is missing or dead while the image is
                    // alive; DieAt then anchors the RemoveAfter timer.
                    if (!info.Dying && (info.Owner == null || !JaldaVia.Runtime.Util.Alive(info.Owner))
                        && JaldaVia.Runtime.Util.Alive(info.Self))
                    {
                        info.Dying = true;
                        info.DieAt = Time.time;
                    }

                    // Dying is never cleared, so the image keeps being put down until it is
                    // removed, even if the owner comes back.
                    if (info.Dying) PutDown(info.Self, info.DieAt, ref info.NextKill, false);
                }
            }

            if (twins != null)
            {
                for (int i = 0; i < twins.Count; i++)
                {
                    Player copy = twins[i];
                    Player owner = JaldaVia.Runtime.Bipolar.OwnerOf(copy);
                    // A Twin whose owner is alive, or which is already dead or not playing, loses
                    // its timer, so a later clean-up starts a fresh RemoveAfter window.
                    if (!copy.data.isPlaying || !JaldaVia.Runtime.Util.Alive(copy)
                        || (owner != null && JaldaVia.Runtime.Util.Alive(owner)))
                    {
                        TwinKill.Remove(copy.playerID);
                        continue;
                    }
                    float[] ts;
                    // The array is stored in TwinKill and ts[1] is passed by ref, so PutDown's
                    // throttle update persists between frames.
                    if (!TwinKill.TryGetValue(copy.playerID, out ts)) { ts = new[] { Time.time, 0f }; TwinKill[copy.playerID] = ts; }
                    PutDown(copy, ts[0], ref ts[1], true);
                }
            }
        }

        /// <summary>
        /// Runs at most once every 0.2 seconds. Until RemoveAfter has passed since the start time,
        /// it deals heavy downward damage, then direct damage if the copy is still alive. After
        /// that it sends the matching removal RPC. E.g. since = 10: damage passes at 10.0, 10.2 and
        /// so on, then removal on the first pass after 11.0.
        /// </summary>
        private static void PutDown(Player copy, float since, ref float next, bool twin)
        {
            if (Time.time < next) return;
            next = Time.time + 0.2f;
            // HashSet.Add returns true only the first time, so Loadout is invalidated once per
            // doomed copy.
            if (Doomed.Add(copy.playerID)) JaldaVia.Runtime.Loadout.Invalidate();
            Vector2 where = copy.transform.position;
            try
            {
                if (Time.time - since > RemoveAfter)
                {
                    if (copy.data.view != null)
                    {
                        if (twin)
                            NetworkingManager.RPC(typeof(JaldaVia.Runtime.Bipolar),
                                "RPCA_TwinRemove", copy.data.view.ViewID);
                        else NetworkingManager.RPC(typeof(Images), nameof(RPC_ImageRemove), copy.data.view.ViewID);
                    }
                    return;
                }
                copy.data.healthHandler.CallTakeDamage(
                    new Vector2(0f, -100000f), where, null, null, true);
                // If CallTakeDamage leaves the copy alive, DoDamage is applied directly.
                if (JaldaVia.Runtime.Util.Alive(copy))
                {
                    copy.data.healthHandler.DoDamage(new Vector2(0f, -100000f), where,
                        Color.white, null, null, false, true, true);
                }
            }
            catch (Exception e) { Guard.Warn("Copy clean-up", e); }
        }

        /// <summary>
        /// Indices 0 to 3 sit 2 and 3.6 units left and right, 0.3 above the owner, and index 4 sits
        /// 2 units straight up. If that spot overlaps ground within 0.6 units, it moves above the
        /// owner, 1.2 plus 0.5 per index, e.g. index 2 goes 2.2 up.
        /// </summary>
        private static Vector2 Spot(Player owner, int index)
        {
            Vector2 centre = owner.transform.position;
            float[] side = { -2.0f, 2.0f, -3.6f, 3.6f, 0f };
            Vector2 spot = centre + new Vector2(side[index % 5], index % 5 == 4 ? 2.0f : 0.3f);
            if (Physics2D.OverlapCircle(spot, 0.6f, JaldaVia.Runtime.Util.GroundMask) != null)
                spot = centre + new Vector2(0f, 1.2f + index * 0.5f);
            return spot;
        }

        /// <summary>
        /// Starts from IdFor and adds 1000 until no current player holds the ID, e.g. 221 taken
        /// gives 1221, then 2221; PlayerManager.instance must be set.
        /// </summary>
        private static int FreeId(int ownerId, int index)
        {
            int id = IdFor(ownerId, index);
            bool used = true;
            while (used)
            {
                used = false;
                foreach (var other in PlayerManager.instance.players)
                {
                    if (other != null && other.playerID == id) used = true;
                }
                if (used) id += 1000;
            }
            return id;
        }

        private static IEnumerator Spawn(Player owner)
        {
            // Waits one frame, then checks again that the owner is alive before spawning.
            yield return null;
            if (owner == null || !JaldaVia.Runtime.Util.Alive(owner)) yield break;
            if (PlayerAssigner.instance == null || PlayerAssigner.instance.playerPrefab == null)
            {
                Plugin.Warn("Mirror Image: no player prefab; cannot make images.");
                yield break;
            }

            // The first Mirror Image copy is the base, so each further copy adds one image, e.g. 2
            // copies give CountFor(1) = 4.
            int n = CountFor(JaldaVia.Runtime.Loadout.Count(owner, Stacks.MirrorImage) - 1);
            int ownerColor = owner.teamID;
            // Falls back to the team ID if reading the colour ID throws.
            try { ownerColor = owner.colorID(); } catch { }

            var made = new List<CharacterData>();
            for (int i = 0; i < n; i++)
            {
                GameObject go = null;
                try
                {
                    // Each copy appears at x 0, y 200 plus 5 per index until RPC_ImageActivate
                    // moves it to Spot.
                    go = PhotonNetwork.Instantiate(PlayerAssigner.instance.playerPrefab.name,
                        new Vector3(0f, 200f + i * 5f, 0f), Quaternion.identity);
                }
                catch (Exception e) { Plugin.Warn("Mirror Image: spawn failed: " + e.Message); }

                CharacterData data = go != null ? go.GetComponent<CharacterData>() : null;
                // Failed instantiations are skipped, so made can hold fewer than n images, and
                // indices in made differ from i.
                if (data == null || data.view == null) continue;
                made.Add(data);

                // Setup runs on every client and gives the image a free ID plus the owner's team
                // and colour.
                NetworkingManager.RPC(typeof(Images), nameof(RPC_ImageSetup),
                    data.view.ViewID, owner.playerID, FreeId(owner.playerID, i),
                    owner.teamID, ownerColor);
            }

            float wait = 0f;
            // Waits half a second of unscaled time and counts 0.02 for frames with no unscaled
            // delta, so time scale cannot stretch the wait.
            while (wait < 0.5f) { wait += Time.unscaledDeltaTime > 0f ? Time.unscaledDeltaTime : 0.02f; yield return null; }
            // Checks the owner and the battle again after the wait; if either is gone, every made
            // image is removed instead of activated.
            bool live = owner != null && JaldaVia.Runtime.Util.Alive(owner)
                && (GameManager.instance == null || GameManager.instance.battleOngoing);

            for (int i = 0; i < made.Count; i++)
            {
                if (made[i] == null || made[i].view == null) continue;
                if (!live)
                {
                    NetworkingManager.RPC(typeof(Images), nameof(RPC_ImageRemove), made[i].view.ViewID);
                    continue;
                }
                Vector2 spot = Spot(owner, i);
                NetworkingManager.RPC(typeof(Images), nameof(RPC_ImageActivate),
                    made[i].view.ViewID, spot.x, spot.y);
            }

            if (live) Plugin.Log("Mirror Image: " + made.Count + " images of player " + owner.playerID + " are in play.");
        }

        /// <summary>
        /// Runs on each client: turns the spawned player into an image with the given ID, team and
        /// colour, registers it in ByPlayer and both player lists, and leaves it inactive with one
        /// health point until activation.
        /// </summary>
        [UnboundRPC]
        public static void RPC_ImageSetup(int viewId, int ownerPid, int id, int team, int colorId)
        {
            try
            {
                var view = PhotonView.Find(viewId);
                CharacterData data = view != null ? view.GetComponent<CharacterData>() : null;
                if (data == null) return;
                Player player = data.player != null ? data.player : view.GetComponent<Player>();
                Player owner = JaldaVia.Runtime.Util.PlayerById(ownerPid);

                try { data.SetAI(null); } catch { }
                // Each assign call falls back to setting the field directly if it throws.
                try { player.AssignPlayerID(id); } catch { player.playerID = id; }
                try { player.AssignTeamID(team); } catch { player.teamID = team; }
                try { player.AssignColorID(colorId); } catch { }

                var info = new Info();
                info.Self = player;
                info.Owner = owner;
                info.OwnerId = ownerPid;
                info.ViewId = viewId;
                // Keyed by the new ID, so IsImage and OwnerOf recognise the player under its
                // reassigned ID.
                ByPlayer[id] = info;

                if (PlayerAssigner.instance != null && PlayerAssigner.instance.players != null
                    && !PlayerAssigner.instance.players.Contains(data))
                {
                    PlayerAssigner.instance.players.Add(data);
                }
                List<Player> players = PlayerManager.instance.players;
                if (!players.Contains(player)) players.Add(player);
                // The player list is sorted again by player ID after the insert.
                players.Sort(delegate(Player a, Player b2) { return a.playerID.CompareTo(b2.playerID); });

                data.maxHealth = 1f;
                data.health = 1f;
                try
                {
                    if (owner != null && owner.data != null && owner.data.stats != null
                        && data.stats != null)
                    {
                        data.stats.sizeMultiplier = owner.data.stats.sizeMultiplier;
                        Wild.Resize(data.stats);
                    }
                }
                catch { }

                // The image stays hidden, not playing and unsimulated until RPC_ImageActivate.
                data.isPlaying = false;
                Modes.Enemies.SetSimulated(data, false);
                player.gameObject.SetActive(false);

                // Only the client that owns the view (or any client in offline mode) adds the
                // PlayerAI child, so a single client drives each image.
                if (view.IsMine || PhotonNetwork.OfflineMode)
                {
                    var brain = new GameObject("CGC_Brain");
                    brain.transform.SetParent(player.transform, false);
                    brain.AddComponent(typeof(PlayerAI));
                }

                JaldaVia.Runtime.Loadout.Invalidate();
            }
            catch (Exception e) { Plugin.Warn("Mirror Image: setup: " + e.Message); }
        }

        /// <summary>
        /// Shows the image at (x, y), ignores walls for two frames, re-enables input and
        /// simulation, revives it, and sets its health back to one point after the revive.
        /// </summary>
        [UnboundRPC]
        public static void RPC_ImageActivate(int viewId, float x, float y)
        {
            try
            {
                var view = PhotonView.Find(viewId);
                CharacterData data = view != null ? view.GetComponent<CharacterData>() : null;
                if (data == null || data.player == null) return;
                Player player = data.player;

                player.gameObject.SetActive(true);
                data.isPlaying = true;
                player.transform.position = new Vector3(x, y, 0f);
                try
                {
                    PlayerCollision pc = player.GetComponent<PlayerCollision>();
                    if (pc != null) pc.IgnoreWallForFrames(2);
                }
                catch { }
                try
                {
                    GeneralInput input = player.GetComponent<GeneralInput>();
                    if (input != null) input.enabled = true;
                }
                catch { }

                Modes.Enemies.SetSimulated(data, true);
                try { data.healthHandler.Revive(true); } catch { }
                data.maxHealth = 1f;
                data.health = 1f;

                JaldaVia.Runtime.Loadout.Invalidate();
            }
            catch (Exception e) { Plugin.Warn("Mirror Image: activate: " + e.Message); }
        }

        /// <summary>
        /// Runs on every client: takes the player out of ByPlayer and both lists. The owning
        /// client, or offline mode, destroys the object through Photon and falls back to a plain
        /// Destroy; other clients only deactivate it.
        /// </summary>
        [UnboundRPC]
        public static void RPC_ImageRemove(int viewId)
        {
            try
            {
                var view = PhotonView.Find(viewId);
                if (view == null) return;

                CharacterData data = view.GetComponent<CharacterData>();
                Player player = data != null ? data.player : view.GetComponent<Player>();
                if (player != null)
                {
                    ByPlayer.Remove(player.playerID);
                    if (PlayerManager.instance != null && PlayerManager.instance.players != null)
                        PlayerManager.instance.players.Remove(player);
                }
                if (data != null && PlayerAssigner.instance != null
                    && PlayerAssigner.instance.players != null)
                {
                    PlayerAssigner.instance.players.Remove(data);
                }
                JaldaVia.Runtime.Loadout.Invalidate();

                if (view.IsMine || PhotonNetwork.OfflineMode)
                {
                    try { PhotonNetwork.Destroy(view.gameObject); }
                    catch { UnityEngine.Object.Destroy(view.gameObject); }
                }
                else view.gameObject.SetActive(false);
            }
            catch (Exception e) { Plugin.Warn("Mirror Image: remove: " + e.Message); }
        }
    }
}
