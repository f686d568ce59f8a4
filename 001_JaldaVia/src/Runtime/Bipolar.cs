/*
 * Gives each player who holds the Bipolar weapon a networked twin player for the battle. Tick
 * picks out living, playing local players with that weapon who have no twin and no pending
 * request, marks them in Requested and starts Spawn. Spawn creates the player prefab over Photon,
 * then uses RPCs in order: setup (identity, kept inactive), activation about half a second later
 * at a free spot, and health after the owner's cards are copied. Twins maps owner ID to twin on
 * every client, and ClearAll removes them all at the phase hooks. An idle sway component and a
 * block postfix share the file.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Extensions;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;
using JaldaVia.Core;
using JaldaVia.Modes;

namespace JaldaVia.Runtime
{
    public static class Bipolar
    {
        /// <summary>
        /// Compared case-insensitively in GiveCards, so a card with this name in any casing is kept
        /// off the twin.
        /// </summary>
        internal const string BipolarName = "Bipolar";
        /// <summary>
        /// One twin per owner, keyed by the owner's playerID; filled by RPCA_TwinSetup on every
        /// client and emptied by RPCA_TwinRemove and ClearAll.
        /// </summary>
        private static readonly Dictionary<int, Twin> Twins = new Dictionary<int, Twin>();
        /// <summary>
        /// Owner IDs whose spawn has started, so Tick does not start a second Spawn before the
        /// setup RPC fills Twins; cleared by ClearAll or when a spawn gives up.
        /// </summary>
        private static readonly HashSet<int> Requested = new HashSet<int>();
        private static bool _hooked;

        internal static void Split(Player owner, CardInfo card)
        {
            if (owner != null) Plugin.Log("Bipolar: player " + owner.playerID + " gets a twin at the start of each battle.");
        }

        internal static void RegisterHooks()
        {
            // Hooks are added only once. Without this guard, repeated calls would add ClearOnHook again
            // for each phase.
            if (_hooked) return;
            _hooked = true;
            try
            {
                GameModeManager.AddHook("PointEnd", ClearOnHook);
                GameModeManager.AddHook("PickStart", ClearOnHook);
                GameModeManager.AddHook("RoundEnd", ClearOnHook);
                GameModeManager.AddHook("GameEnd", ClearOnHook);
            }
            catch (Exception e) { Plugin.Warn("Bipolar hooks: " + e.Message); }
        }

        /// <summary>
        /// The enumerator form matches the GameModeManager hook signature; the clearing runs on the
        /// first step and the hook then ends without waiting.
        /// </summary>
        private static System.Collections.IEnumerator ClearOnHook(IGameModeHandler gm)
        {
            ClearAll();
            yield break;
        }

        internal static bool IsTwin(Player p)
        {
            // Images count as twins, so Tick never gives them a twin of their own.
            if (Extras.Images.IsImage(p)) return true;
            return p != null && p.GetComponent<Twin>() != null;
        }

        internal static Player OwnerOf(Player p)
        {
            if (p == null) return null;
            Twin t = p.GetComponent<Twin>();
            return t != null ? t.Owner : null;
        }

        internal static Twin TwinOf(Player owner)
        {
            Twin t;
            // A destroyed Unity object left in the map compares equal to null, so a stale entry
            // reads as no twin.
            if (owner != null && Twins.TryGetValue(owner.playerID, out t) && t != null) return t;
            return null;
        }

        internal static void ClearAll()
        {
            // despawn live twins over the network
            var ids = new List<int>();
            foreach (Twin tw in new List<Twin>(Twins.Values))
            {
                if (tw != null)
                {
                    var pl = tw.GetComponent<Player>();
                    // Only views this client owns, or every view in offline mode, are queued, so
                    // each twin's remove RPC is sent by the client that owns it.
                    if (pl != null && pl.data != null && pl.data.view != null
                        && (PhotonNetwork.OfflineMode || pl.data.view.IsMine))
                        ids.Add(pl.data.view.ViewID);
                    Unlist(pl);
                }
            }
            // Both collections are emptied before the RPCs go out; the later Twins.Remove in
            // RPCA_TwinRemove then finds no key, which is harmless.
            Twins.Clear();
            Requested.Clear();
            foreach (int id in ids) NetworkingManager.RPC(typeof(Bipolar), nameof(RPCA_TwinRemove), id);
        }

        private static void Unlist(Player p)
        {
            if (p == null) return;
            try
            {
                // Taking the twin out of both rosters stops the game treating it as a player; any
                // exception is swallowed and the loadout cache is still invalidated because the
                // roster changed.
                if (PlayerManager.instance != null && PlayerManager.instance.players != null) PlayerManager.instance.players.Remove(p);
                if (p.data != null && PlayerAssigner.instance != null && PlayerAssigner.instance.players != null) PlayerAssigner.instance.players.Remove(p.data);
            }
            catch { }
            Loadout.Invalidate();
        }

        internal static void Tick()
        {
            try
            {
                if (PlayerManager.instance == null || PlayerManager.instance.players == null) return;
                // With no GameManager the scan still runs; only a known, non-ongoing battle stops
                // it.
                if (GameManager.instance != null && !GameManager.instance.battleOngoing) return;
                List<Player> need = null;
                foreach (Player p in PlayerManager.instance.players)
                {
                    if (p == null || p.data == null) continue;
                    if (!Util.IsMine(p) || IsTwin(p) || !p.data.isPlaying || !Motion.Simulated(p) || !Util.Alive(p)) continue;
                    if (!Loadout.Has(p, Weapon.Bipolar) || TwinOf(p) != null || Requested.Contains(p.playerID)) continue;
                    // Allocated lazily, so a tick with nothing to spawn allocates nothing.
                    if (need == null) need = new List<Player>();
                    need.Add(p);
                }
                if (need == null) return;
                foreach (Player p in need)
                {
                    // Marked before the coroutine starts; Spawn waits a frame first, so without
                    // this the next Tick would queue a second twin.
                    Requested.Add(p.playerID);
                    Runner.Run(Spawn(p));
                }
            }
            catch (Exception e) { Plugin.Warn("Bipolar: " + e.Message); }
        }

        internal static void OnBlock(Player owner) { }

        internal static void Mirror(Player owner, GameObject bullet) { }

        private static System.Collections.IEnumerator Spawn(Player owner)
        {
            yield return null;
            if (owner == null || !Util.Alive(owner))
            {
                // A null owner removes -1, which no real player ID matches.
                Requested.Remove(owner != null ? owner.playerID : -1);
                yield break;
            }
            if (PlayerAssigner.instance == null || PlayerAssigner.instance.playerPrefab == null)
            {
                Plugin.Warn("Bipolar: no player prefab; cannot make a twin.");
                yield break;
            }
            GameObject go = null;
            // Created at a fixed point well above the origin; its real position is set only by
            // RPCA_TwinActivate.
            try { go = PhotonNetwork.Instantiate(PlayerAssigner.instance.playerPrefab.name, new Vector3(0f, 200f, 0f), Quaternion.identity, 0); }
            catch (Exception e) { Plugin.Warn("Bipolar: twin spawn failed: " + e.Message); }
            if (go == null) { Requested.Remove(owner.playerID); yield break; }
            CharacterData data = go.GetComponent<CharacterData>();
            if (data == null || data.view == null) { Plugin.Warn("Bipolar: spawned twin has no CharacterData"); yield break; }
            int id = TwinId(owner);
            // If colorID() throws, the colour falls back to the team ID.
            int team = owner.teamID, color = owner.teamID;
            try { color = owner.colorID(); } catch { }
            // identity and look first, then the twin is activated
            NetworkingManager.RPC(typeof(Bipolar), nameof(RPCA_TwinSetup), data.view.ViewID, owner.playerID, id, team, color);
            // Lets half a second of unscaled time pass between setup and activation; when
            // unscaledDeltaTime is zero each frame counts as 0.02 s, so the loop ends after 25
            // frames.
            float wait = 0f;
            while (wait < 0.5f)
            {
                wait += Time.unscaledDeltaTime > 0f ? Time.unscaledDeltaTime : 0.02f;
                yield return null;
            }
            // The owner may have died or the battle ended during the wait, so the twin is removed
            // instead of activated.
            if (owner == null || !Util.Alive(owner) || (GameManager.instance != null && !GameManager.instance.battleOngoing))
            {
                NetworkingManager.RPC(typeof(Bipolar), nameof(RPCA_TwinRemove), data.view.ViewID);
                yield break;
            }
            Vector2 spot = SpawnSpot(owner);
            NetworkingManager.RPC(typeof(Bipolar), nameof(RPCA_TwinActivate), data.view.ViewID, spot.x, spot.y);
            yield return null;
            yield return null;
            GiveCards(owner, data.player);
            yield return null;
            // its full health is sent after the cards are given
            NetworkingManager.RPC(typeof(Bipolar), nameof(RPCA_TwinHealth), data.view.ViewID, Mathf.Max(1f, owner.data.maxHealth));
            Loadout.Invalidate();
            Plugin.Log("Bipolar: twin of player " + owner.playerID + " is in play as player " + id + ".");
        }

        private static int TwinId(Player owner)
        {
            // Starts at 100 plus the owner's ID, with negative IDs treated as 0, and steps up
            // until neither roster uses it; for owner 2 with 102 already taken, the twin gets 103.
            int candidate = 100 + Mathf.Max(0, owner.playerID);
            bool clash = true;
            while (clash)
            {
                clash = false;
                if (PlayerManager.instance != null && PlayerManager.instance.players != null)
                    foreach (Player p in PlayerManager.instance.players)
                        if (p != null && p.playerID == candidate) clash = true;
                if (PlayerAssigner.instance != null && PlayerAssigner.instance.players != null)
                    foreach (CharacterData d in PlayerAssigner.instance.players)
                        if (d != null && d.player != null && d.player.playerID == candidate) clash = true;
                if (clash) candidate++;
            }
            return candidate;
        }

        private static Vector2 SpawnSpot(Player owner)
        {
            Vector2 at = owner.transform.position;
            float dir = 1f;
            // If the aim lookup throws, dir stays 1; Mathf.Sign of 0 is also 1.
            try { dir = Mathf.Sign(Util.AimDirection(Util.GunOf(owner)).x); } catch { }
            // Tries spots behind the aim first: aiming right (dir 1) gives -1.8, 1.8, -3.2, 3.2,
            // each raised 0.3, and the first whose 0.6-radius circle touches no ground wins;
            // otherwise 1.5 above the owner.
            float[] offsets = new float[] { -1.8f * dir, 1.8f * dir, -3.2f * dir, 3.2f * dir };
            foreach (float dx in offsets)
            {
                Vector2 p = at + new Vector2(dx, 0.3f);
                if (Physics2D.OverlapCircle(p, 0.6f, Util.GroundMask) == null) return p;
            }
            return at + Vector2.up * 1.5f;
        }

        private static void GiveCards(Player owner, Player twin)
        {
            // the twin carries the same cards; Bipolar itself is not one of them
            if (owner == null || twin == null || owner.data == null || owner.data.currentCards == null) return;
            try
            {
                var cards = new List<CardInfo>();
                foreach (var c in owner.data.currentCards)
                    if (c != null && !string.Equals(c.cardName, BipolarName, StringComparison.OrdinalIgnoreCase)) cards.Add(c);
                foreach (var card in cards)
                {
                    // Each card has its own try, so one failing card does not stop the rest from
                    // being added.
                    try { ModdingUtils.Utils.Cards.instance.AddCardToPlayer(twin, card, false, string.Empty, 0f, 0f, false); }
                    catch (Exception e) { Plugin.Warn("Bipolar: twin card " + card.cardName + ": " + e.Message); }
                }
            }
            catch (Exception e) { Plugin.Warn("Bipolar: twin cards skipped: " + e.Message); }
        }

        // ---------------- network ----------------

        [UnboundRPC]
        public static void RPCA_TwinSetup(int viewId, int ownerPid, int id, int team, int colorId)
        {
            // Runs on every client and turns the spawned object into a registered, inactive twin
            // that RPCA_TwinActivate later brings into play.
            try
            {
                PhotonView pv = PhotonView.Find(viewId);
                if (pv == null) return;
                CharacterData data = pv.GetComponent<CharacterData>();
                if (data == null) return;
                Player p = data.player != null ? data.player : pv.GetComponent<Player>();
                Player owner = Util.PlayerById(ownerPid);
                // Reuses a Twin component already on the object instead of adding a second.
                Twin tw = p.gameObject.GetComponent<Twin>() ?? p.gameObject.AddComponent<Twin>();
                tw.Init(p, owner);
                Twins[ownerPid] = tw;
                // If the Assign methods throw, ID and team are written to the fields directly; a
                // failed colour assignment is simply skipped.
                try { p.AssignPlayerID(id); } catch { p.playerID = id; }
                try { p.AssignTeamID(team); } catch { p.teamID = team; }
                try { p.AssignColorID(colorId); } catch { }
                if (PlayerAssigner.instance != null && PlayerAssigner.instance.players != null && !PlayerAssigner.instance.players.Contains(data))
                    PlayerAssigner.instance.players.Add(data);
                var list = PlayerManager.instance.players;
                if (!list.Contains(p)) list.Add(p);
                // Sorting by playerID puts twins, whose IDs start at 100, after the normal
                // players.
                list.Sort(delegate(Player a, Player b) { return a.playerID.CompareTo(b.playerID); });
                // stays out of play until it is activated
                data.isPlaying = false;
                Enemies.SetSimulated(data, false);
                p.gameObject.SetActive(false);
                Loadout.Invalidate();
            }
            catch (Exception e) { Plugin.Warn("Bipolar: twin setup: " + e.Message); }
        }

        /// <summary>
        /// Brings the twin into play at (x, y) on each client: shown, marked playing, simulated,
        /// revived at full health, with a burst, sparks and sound at the spot.
        /// </summary>
        [UnboundRPC]
        public static void RPCA_TwinActivate(int viewId, float x, float y)
        {
            try
            {
                PhotonView pv = PhotonView.Find(viewId);
                if (pv == null) return;
                CharacterData data = pv.GetComponent<CharacterData>();
                Player p = data.player;
                Vector3 at = new Vector3(x, y, 0f);
                p.gameObject.SetActive(true);
                data.isPlaying = true;
                p.transform.position = at;
                // Walls are ignored for two frames after the jump to the new position.
                try { PlayerCollision pc = p.GetComponent<PlayerCollision>(); if (pc != null) { pc.IgnoreWallForFrames(2); } } catch { }
                Twin tw = p.GetComponent<Twin>();
                if (tw != null) { tw.ResetForBattle(); tw.ShareInput(); }
                try { GeneralInput inp = p.GetComponent<GeneralInput>(); if (inp != null) { inp.enabled = true; } } catch { }
                Enemies.SetSimulated(data, true);
                try { data.healthHandler.Revive(true); } catch { }
                // Health is set to max again after Revive, whether or not Revive threw.
                data.health = data.maxHealth;
                Color colour = Util.ColourOf(p);
                Fx.Burst(at, 1.8f, colour);
                Perks.Sparks(at, Vector2.up, colour, 180f, 3f, 8f, 12, 0.4f, 0.07f, 0f);
                Sfx.Play(Sfx.UnzipRip, 0.45f);
                Sfx.SpawnSound(at);
                Loadout.Invalidate();
            }
            catch (Exception e) { Plugin.Warn("Bipolar: twin activate: " + e.Message); }
        }

        /// <summary>
        /// Sets both max and current health, so the twin starts full at the value sent from the
        /// owner after its cards were given.
        /// </summary>
        [UnboundRPC]
        public static void RPCA_TwinHealth(int viewId, float maxHealth)
        {
            try
            {
                PhotonView pv = PhotonView.Find(viewId);
                if (pv == null) return;
                CharacterData data = pv.GetComponent<CharacterData>();
                if (data != null) { data.maxHealth = maxHealth; data.health = maxHealth; }
            }
            catch { }
        }

        /// <summary>
        /// The owning client, or any client offline, destroys the object, falling back to a local
        /// Destroy if PhotonNetwork.Destroy throws; other clients only hide it.
        /// </summary>
        [UnboundRPC]
        public static void RPCA_TwinRemove(int viewId)
        {
            try
            {
                PhotonView pv = PhotonView.Find(viewId);
                if (pv == null) return;
                Player p = pv.GetComponent<Player>();
                Unlist(p);
                Twin tw = pv.GetComponent<Twin>();
                // Removed by the owner ID stored on the Twin, the same key RPCA_TwinSetup used.
                if (tw != null) Twins.Remove(tw.OwnerId);
                if (pv.IsMine || PhotonNetwork.OfflineMode)
                {
                    try { PhotonNetwork.Destroy(pv.gameObject); } catch { UnityEngine.Object.Destroy(pv.gameObject); }
                }
                else pv.gameObject.SetActive(false);
            }
            catch (Exception e) { Plugin.Warn("Bipolar: twin remove: " + e.Message); }
        }

        /// <summary>
        /// Neutralises the bullet behind this view by zeroing its damage multiplier, scale and
        /// velocity; the object itself is left in place.
        /// </summary>
        [UnboundRPC]
        public static void RPCA_Absorb(int viewId)
        {
            PhotonView pv = PhotonView.Find(viewId);
            if (pv == null) return;
            ProjectileHit ph = pv.GetComponent<ProjectileHit>();
            if (ph != null) ph.dealDamageMultiplierr = 0f;
            pv.transform.localScale = Vector3.zero;
            MoveTransform mt = pv.GetComponent<MoveTransform>();
            if (mt != null) mt.velocity = Vector3.zero;
        }
    }

    /// <summary>
    /// Gently rocks and pulses its object: a random 0 to 10 s phase keeps copies out of step,
    /// rotation swings ±1.8 degrees and scale stays between 0.975 and 1.025.
    /// </summary>
    internal sealed class ArtIdle : MonoBehaviour
    {
        private float _phase;
        private void Awake() { _phase = UnityEngine.Random.Range(0f, 10f); }
        private void Update()
        {
            float t = Time.time + _phase;
            transform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(t * 1.3f) * 1.8f);
            float s = 1f + 0.025f * Mathf.Sin(t * 2.1f);
            transform.localScale = new Vector3(s, s, 1f);
        }
    }

    /// <summary>
    /// Runs after Block.RPCA_DoBlock on each client that gets the block RPC; remote charges
    /// detonate on every client, the harpoon launches only on the owning one, and an exception
    /// stops the remaining reactions for that block.
    /// </summary>
    [HarmonyPatch(typeof(Block), "RPCA_DoBlock")]
    internal static class BlockPatch
    {
        private static void Postfix(Block __instance)
        {
            try
            {
                Player p = __instance.GetComponentInParent<Player>();
                if (p == null) return;
                if (Loadout.Has(p, Weapon.RemoteCharges)) Hazards.DetonateRemote(p);
                if (Loadout.Has(p, Weapon.Harpoon) && Util.IsMine(p)) HarpoonLine.OwnerLaunch(p);
                Perks.OnBlock(p);
                Arsenal.OnBlock(p);
                Extras.Slip.OnBlock(p);
            }
            catch (Exception e) { Plugin.Warn("Block: " + e.Message); }
        }
    }
}
