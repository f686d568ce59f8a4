/*
 * Lets up to four humans play the solo modes together over Photon. Each phase entry point (start,
 * pick, fight, battle, retry prompt) runs the mode's own coroutine when offline. Online, it runs a
 * variant that meets the other machines at SyncCore barriers and acts only on the host's
 * decisions. SyncCore is shared static state: Wire binds it to Photon and UnboundLib once,
 * BeginGame resets it, and its messages come back through the public RPC_ methods. Failures
 * reported by SyncCore or by a player leaving go through Fail, which ends the run and returns to
 * the menu.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnboundLib;
using UnboundLib.Extensions;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using JaldaVia.Modes;

namespace JaldaVia.Extras
{
    // Co-op: up to four players at once.
    //
    // With Rounds with Friends installed, the opposition is shared by every human.
    // Without it, `MaxHumans()` is 1 and the modes run exactly as in single player.
    // Online, the host decides starts, picks, round outcomes and retry prompts, and
    // every machine waits at a shared barrier before moving on.
    public static class Coop
    {
        /// <summary>
        /// This is the key looked up in BepInEx's Chainloader.PluginInfos to decide whether more
        /// than one human is allowed.
        /// </summary>
        internal const string RwfGuid = "io.olavim.rounds.rwf";
        internal const int MaxPlayers = 4;

        private static readonly SyncCore Core = new SyncCore();
        private static bool _wired;

        /// <summary>
        /// If PhotonNetwork itself throws, the game counts as offline, so every phase falls back to
        /// the plain single-player coroutines.
        /// </summary>
        internal static bool Online
        {
            get
            {
                try { return !PhotonNetwork.OfflineMode; }
                catch { return false; }
            }
        }

        private static bool Host { get { return Runtime.Util.IsAuthority(); }}

        /// <summary>
        /// Binds SyncCore's clock, host test, identity, room roster, transport and failure callback
        /// once per process. Send routes through NetworkingManager.RPC on this class, so the names
        /// SyncCore sends must match the public RPC_ methods below.
        /// </summary>
        private static void Wire()
        {
            if (_wired) return;
            _wired = true;
            Core.Now = () => Time.realtimeSinceStartup;
            Core.IsHost = () => Runtime.Util.IsAuthority();
            Core.LocalActor = LocalActor;
            Core.Actors = RoomActors;
            Core.Send = (name, args) => NetworkingManager.RPC(typeof(Coop), name, args);
            Core.Failed = Fail;
        }

        /// <summary>
        /// When the Photon call fails, this returns 0 as the local actor.
        /// </summary>
        private static int LocalActor()
        {
            try { return LocalActorUnsafe(); }
            catch (System.Exception e) { Guard.Warn("Co-op identity", e); return 0; }
        }

        /// <summary>
        /// NoInlining keeps the Photon reference in its own method. The type is then resolved only
        /// when this method is JIT-compiled at the call, which happens inside the caller's try, so
        /// a load failure is caught there. The same pattern is used for the other Unsafe methods.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static int LocalActorUnsafe() { return PhotonNetwork.LocalPlayer.ActorNumber; }

        /// <summary>
        /// When the Photon call fails, SyncCore gets null as the roster.
        /// </summary>
        private static int[] RoomActors()
        {
            try { return RoomActorsUnsafe(); }
            catch (System.Exception e) { Guard.Warn("Co-op room", e); return null; }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static int[] RoomActorsUnsafe()
        {
            // Actor numbers are taken in PlayerList order.
            var list = PhotonNetwork.PlayerList;
            var identities = new int[list.Length];
            for (int i = 0; i < list.Length; i++) identities[i] = list[i].ActorNumber;
            return identities;
        }

        // ============================== plan ==============================

        internal static int MaxHumans()
        {
            // This gives 4 with Rounds with Friends loaded and 1 without it. Any failure while
            // checking also gives 1.
            try { return RwfInstalledUnsafe() ? MaxPlayers : 1; }
            catch { return 1; }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool RwfInstalledUnsafe() { return Chainloader.PluginInfos.ContainsKey(RwfGuid); }

        // ============================ lobby =============================

        private static FieldInfo _selectors;
        /// <summary>
        /// These are cached after the first ResolveLobby; a field that is found by neither name
        /// stays null.
        /// </summary>
        private static FieldInfo _currentPlayer;
        private static FieldInfo _isReady;
        private static bool _lobbyResolved;

        /// <summary>
        /// Resolution runs only once, so a lookup that failed is not retried and Joined returns an
        /// empty list from then on.
        /// </summary>
        private static void ResolveLobby()
        {
            if (_lobbyResolved) return;
            _lobbyResolved = true;
            _selectors = LobbyField("selectors");
            _currentPlayer = LobbyField("currentPlayer");
            _isReady = LobbyField("isReady");
        }

        // The lobby's fields are read by name, with an `m_` prefixed fallback.
        private static FieldInfo LobbyField(string name)
        {
            // For example, "selectors" is tried first and "m_selectors" second, in either case
            // matching public or non-public instance fields.
            return typeof(CharacterSelectionInstance).GetField(name, System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                ?? typeof(CharacterSelectionInstance).GetField("m_" + name,
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic);
        }

        /// The selectors that currently have a player behind them. If the lobby cannot
        /// be read, the list is empty.
        private static List<CharacterSelectionInstance> Joined(CharacterSelectionInstance self)
        {
            // If any of the three fields is missing, the list is empty. Ready then treats the
            // lobby as a single player and takes the solo start.
            ResolveLobby();
            var result = new List<CharacterSelectionInstance>();
            if (_selectors == null || _currentPlayer == null || _isReady == null) return result;
            var all = _selectors.GetValue(self) as CharacterSelectionInstance[];
            if (all == null) return result;
            for (int i = 0; i < all.Length; i++)
            {
                var s = all[i];
                if (s == null) continue;
                // A selector that exists but has no Player assigned is skipped.
                if (_currentPlayer.GetValue(s) as Player == null) continue;
                result.Add(s);
            }
            return result;
        }

        /// `CharacterSelectionInstance.Ready` in a solo mode.
        ///
        /// Returns true to let the game's own handling run. With one joined player the
        /// solo start is used; with more, this selector's ready flag is toggled and the
        /// game starts once every joined selector is ready.
        internal static bool Ready(CharacterSelectionInstance self)
        {
            try
            {
                // In a mode that is not solo, returning true leaves the game's ready handling
                // untouched.
                if (!(GameModeManager.CurrentHandler is ISoloMode)) return true;

                List<CharacterSelectionInstance> joined = null;
                try { joined = Joined(self); }
                catch (Exception e) { Plugin.Warn("Co-op lobby: " + e.Message); }
                // A lobby that cannot be read counts as a single player, as does a lobby with only
                // one joined selector.
                if (joined == null || joined.Count <= 1)
                    return SoloReadyPatch.SoloStart(self);

                // Each press flips this selector's flag. For example, with two joined, the first
                // press sets A to true, B is still false, and false is returned. When B then
                // presses, every flag is true and the game starts. Pressing again before that
                // un-readies.
                bool ready = !(bool)_isReady.GetValue(self);
                _isReady.SetValue(self, ready);
                for (int i = 0; i < joined.Count; i++)
                    if (!(bool)_isReady.GetValue(joined[i])) return false;

                try { MainMenuHandler.instance.Close(); } catch { }
                // Returning false after starting stops the game's own ready handling from also
                // running for this press.
                GameModeManager.CurrentHandler.StartGame();
                return false;
            }
            catch (Exception e)
            {
                Plugin.Warn("Co-op ready: " + e.Message);
                // On an unexpected error, the game's own handling is allowed to run.
                return true;
            }
        }

        // ============================= run ==============================

        /// With more than one human, the card bars are rebuilt for the players present.
        private static void PrepareCardBars()
        {
            try
            {
                // The bars are rebuilt only when more than one human is present.
                if (Enemies.Humans().Count > 1 && CardBarHandler.instance != null)
                    RebuildCardBarsUnsafe();
            }
            catch (Exception e) { Plugin.Warn("Co-op card bars: " + e.Message); }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void RebuildCardBarsUnsafe() { CardBarHandler.instance.Rebuild(); }


        // ============================ session ===========================

        internal static IEnumerator BeginGame(JaldaVia.Modes.TelletixMode mode)
        {
            // Clearing _failing lets Fail act again in this new game. Wire and Reset give SyncCore
            // fresh state before the session is opened.
            _failing = false;
            Wire();
            Core.Reset();
            PrepareCardBars();

            // Offline, the mode's own start coroutine is returned directly, and no session or
            // barrier is used.
            if (!Online) return mode.DoStartGame();

            // The session is opened before the first barrier.
            try { Core.Open(); } catch (System.Exception e) { Plugin.Warn("Co-op session: " + e.Message); }
            return StartOnline(mode);
        }

        /// <summary>
        /// Unlike BeginGame, this neither resets SyncCore nor opens a session, so online it waits
        /// at a barrier of the session that is already open.
        /// </summary>
        internal static IEnumerator DoStartGame(JaldaVia.Modes.TelletixMode mode)
        {
            PrepareCardBars();
            if (!Online) return mode.DoStartGame();
            return StartOnline(mode);
        }

        private static IEnumerator StartOnline(JaldaVia.Modes.TelletixMode mode)
        {
            // No one starts until everyone has reached the barrier.
            yield return Core.Barrier();
            // An abort reported while waiting ends the coroutine before the mode starts.
            if (Core.Aborted) yield break;
            yield return mode.DoStartGame();
        }

        internal static IEnumerator PickPhase(JaldaVia.Modes.TelletixMode mode)
        {
            if (!Online) return mode.PickPhase();
            return PickPhaseOnline();
        }

        // Each human picks in turn, and every machine meets at a barrier before each
        // pick and once more after the last.
        private static IEnumerator PickPhaseOnline()
        {
            yield return GameModeManager.TriggerHook(GameModeHooks.HookPickStart);

            var humans = JaldaVia.Modes.Enemies.Humans();
            // Each machine passes Humans().Count + 1 barriers here. For example, three humans give
            // a barrier before each of the three picks and one after the last, four in all.
            for (int i = 0; i < humans.Count; i++)
            {
                var mover = humans[i];
                yield return Core.Barrier();
                if (Core.Aborted) yield break;

                // A null entry still takes part in its barrier, so the count stays the same, but
                // no pick or hooks run for it.
                if (mover != null)
                {
                    yield return GameModeManager.TriggerHook(GameModeHooks.HookPlayerPickStart);
                    // The pick runs only if the visuals could be shown.
                    bool showing = false;
                    try { CardChoiceVisuals.instance.Show(mover.playerID, true); showing = true; }
                    catch (Exception e) { Plugin.Warn("Pick visuals: " + e.Message); }

                    System.Collections.IEnumerator picker = null;
                    // One card is picked for this human, with PlayerPicker as the picker.
                    try { picker = CardChoice.instance.DoPick(1, mover.playerID, JaldaVia.Modes.TelletixMode.PlayerPicker); }
                    catch (Exception e) { Plugin.Warn("Pick: " + e.Message); }

                    // If either the visuals or DoPick failed, the pick is skipped, but the end
                    // hook and the short wait below still run.
                    if (picker != null && showing) yield return picker;

                    yield return GameModeManager.TriggerHook(GameModeHooks.HookPlayerPickEnd);
                    yield return JaldaVia.Modes.TelletixMode.Wait(0.1f);
                }
            }

            yield return Core.Barrier();
            if (Core.Aborted) yield break;
            // Errors while hiding are ignored so the pick-end hook still fires.
            try { CardChoiceVisuals.instance.Hide(); } catch { }
            yield return GameModeManager.TriggerHook(GameModeHooks.HookPickEnd);
        }

        internal static IEnumerator StartFight(JaldaVia.Modes.TelletixMode mode)
        {
            // The stage is advanced before the fight, and battles take it as their round number.
            // Outcomes and progress are matched against it.
            if (Online) Core.NextStage();
            return mode.StartFight();
        }

        internal static IEnumerator Engage(JaldaVia.Modes.TelletixMode mode)
        {
            if (!Online) return mode.Engage();
            return EngageOnline(mode);
        }

        private static IEnumerator EngageOnline(JaldaVia.Modes.TelletixMode mode)
        {
            // The fight opens for everyone together.
            yield return Core.Barrier();
            if (Core.Aborted) yield break;
            yield return mode.Engage();
        }

        // ===================== one round, all of the battle =====================

        /// The waves battle, with the host's decision everyone's.
        ///
        /// The host decides a loss (every human dead) or a clear (nothing pending and
        /// no enemy alive) and announces it; every machine acts on the announced
        /// outcome. Outcomes: 1 lost, 2 cleared, 3 boss missing.
        internal static IEnumerator WavesBattle(JaldaVia.Modes.GM_Waves mode, JaldaVia.Core.WaveSpec spec)
        {
            if (!Online) return mode.Battle(spec);
            return WavesBattleOnline(mode, spec);
        }

        private static IEnumerator WavesBattleOnline(JaldaVia.Modes.GM_Waves mode, JaldaVia.Core.WaveSpec spec)
        {
            // The round is captured once, and every outcome and progress message in this battle is
            // tagged with it.
            int round = Core.Stage;
            float began = UnityEngine.Time.time;
            // This ensures the host announces at most one outcome per battle.
            bool decided = false;
            mode.ResetStalemate();

            while (mode.Battling && !Core.Aborted)
            {
                mode.RefreshHud();

                // The host does not act on its own decision directly. Like every client, it waits
                // until TakeOutcome hands back the announced result for this round.
                if (Core.TakeOutcome(round, out int outcome))
                {
                    // Any outcome other than Lost is handled as a clear.
                    if (outcome == SyncCore.Lost) yield return mode.Lost();
                    else yield return mode.Cleared();
                    yield break;
                }

                if (Host && !decided)
                {
                    if (mode.HumansDead())
                    {
                        decided = true;
                        Core.SendOutcome(round, SyncCore.Lost);
                    }
                    else if (mode.Pending == 0 && Enemies.AliveCount == 0
                             && (Enemies.ActiveCount > 0 || UnityEngine.Time.time - began > 3f))
                    {
                        decided = true;
                        Core.SendOutcome(round, SyncCore.Won);
                    }
                    else
                    {
                        // The stalemate clock advances only while an enemy is alive, toward
                        // spec.Overtime, and restarts whenever none is.
                        if (Enemies.AliveCount > 0) mode.StalemateStep(spec.Overtime);
                        else mode.ResetStalemate();
                        SendProgress(round, mode._next, mode._inFlight, mode.InOvertime);
                    }
                }
                // The loop checks once per frame.
                yield return null;
            }
        }

        // ============================ agreement ============================

        /// The boss rush's round, with the host's decisions everyone's.
        internal static IEnumerator BossBattle(JaldaVia.Modes.GM_BossRush mode)
        {
            if (!Online) return mode.Battle();
            return BossBattleOnline(mode);
        }

        private static IEnumerator BossBattleOnline(JaldaVia.Modes.GM_BossRush mode)
        {
            int round = Core.Stage;
            float began = UnityEngine.Time.time;
            bool decided = false;
            mode.ResetStalemate();

            while (mode.Battling && !Core.Aborted)
            {
                // Until a boss is found, each frame takes the first boss entry's Player from
                // Enemies.All.
                if (mode.BossPlayer == null)
                    mode.BossPlayer = Enemies.All.Where(e => e.Boss).Select(e => e.Player).FirstOrDefault();
                mode.RefreshHud();

                if (Core.TakeOutcome(round, out int outcome))
                {
                    if (outcome == SyncCore.Lost) yield return mode.Lost();
                    else yield return mode.Defeated(outcome == SyncCore.Won);
                    yield break;
                }

                if (Host && !decided)
                {
                    if (mode.HumansDead()) { decided = true; Core.SendOutcome(round, SyncCore.Lost); }
                    else if (mode.BossPlayer == null && UnityEngine.Time.time - began > 3f)
                    { decided = true; Core.SendOutcome(round, SyncCore.Skipped); }
                    else if (mode.BossPlayer != null && mode.BossPlayer.data.dead)
                    { decided = true; Core.SendOutcome(round, SyncCore.Won); }
                    else
                    {
                        mode.StalemateStep(JaldaVia.Core.BossRules.OvertimeAfter);
                        // The counters are sent as 0 here. RPC_Progress applies counters only to
                        // GM_Waves, so for the boss rush only the overtime flag matters.
                        SendProgress(round, 0, 0, mode.InOvertime);
                    }
                }
                yield return null;
            }
        }

        private static float _nextProgress;

        /// At most one progress message every quarter second, sent to the other machines.
        private static void SendProgress(int round, int next, int inFlight, bool overtime)
        {
            // The throttle uses unscaled time, so the time scale does not change its rate. For
            // example, a send at 10.00 s blocks the next one until 10.25 s.
            if (UnityEngine.Time.unscaledTime < _nextProgress) return;
            _nextProgress = UnityEngine.Time.unscaledTime + 0.25f;
            try { SendProgressUnsafe(new object[] { Core.Session, round, next, inFlight, overtime }); }
            catch (System.Exception e) { Guard.Warn("Co-op progress", e); }
        }

        /// A client takes the host's overtime state and, in the waves mode, its
        /// spawn counters.
        [UnboundRPC]
        public static void RPC_Progress(string token, int round, int next, int inFlight, bool overtime)
        {
            try
            {
                // A message from another session or an earlier round is ignored, and so is any
                // message reaching the host. Errors are swallowed so a bad message never
                // interrupts the frame.
                if (token != Core.Session || round != Core.Stage || Host) return;
                var cur = JaldaVia.Modes.TelletixMode.Current;
                if (cur == null || !cur.Battling) return;
                cur.InOvertime = overtime;
                if (cur is JaldaVia.Modes.GM_Waves ws) { ws._next = next; ws._inFlight = inFlight; }
            }
            catch { }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void SendProgressUnsafe(object[] args)
        { UnboundLib.NetworkingManager.RPC_Others(typeof(Coop), "RPC_Progress", args); }

        // =========================== prompts ===========================

        /// Online, only the host is asked; the others wait for its answer.
        internal static void AskRetry(JaldaVia.Modes.TelletixMode mode, string question, System.Action yes, System.Action no)
        {
            // Offline, the mode asks locally and no barrier or host decision is used.
            if (!Online) { mode.AskRetry(question, yes, no); return; }
            mode.StartCoroutine(AskOnline(mode, question, yes, no));
        }

        private static IEnumerator AskOnline(JaldaVia.Modes.TelletixMode mode, string question, System.Action yes, System.Action no)
        {
            // The ask id ties the answer to this prompt, so a choice left over from an earlier
            // prompt is not taken for this one.
            int id = Core.NextAsk();
            yield return Core.Barrier();
            if (Core.Aborted) yield break;

            if (Host) HostPrompt(question, id);
            else
            {
                // The other humans are told the host is deciding.
                try { UIHandler.instance.DisplayScreenTextLoop(PlayerSkinBank.GetPlayerSkinColors(1).winText, "WAITING FOR HOST"); }
                catch { }
            }

            bool choice;
            // The loop polls each frame until the host's choice for this id arrives; an abort
            // stops the wait.
            while (!Core.TakeChoice(id, out choice))
            {
                if (Core.Aborted) yield break;
                yield return null;
            }

            try { UIHandler.instance.StopScreenTextLoop(); } catch { }
            // The second barrier makes every machine run yes or no together once all of them have
            // the choice.
            yield return Core.Barrier();
            if (Core.Aborted) yield break;

            if (choice) yes();
            else no();
        }

        private static void HostPrompt(string question, int id)
        {
            // The host answers with the first human whose photon view is its own. If there is
            // none, the throw below falls through to a no.
            Player lead = null;
            foreach (var h in Enemies.Humans())
                if (h != null && h.data != null && h.data.view != null && h.data.view.IsMine) { lead = h; break; }

            JaldaVia.Modes.TelletixMode.Sting("sound_UI_Arms_Race_B_Ball_Go_Down_Then_Expand", Runtime.Sfx.ModeExpand, 0.45f);
            try
            {
                if (lead == null) throw new System.InvalidOperationException("the host has no player to answer with");
                UIHandler.instance.DisplayScreenTextLoop(PlayerSkinBank.GetPlayerSkinColors(1).winText, question);
                // The popup's result is compared as text, and only "Yes" counts as a yes.
                UIHandler.instance.popUpHandler.StartPicking(lead, r => Core.SendChoice(id, r.ToString() == "Yes"));
            }
            catch (System.Exception e)
            {
                // Choosing no is the safe default: a run is ended, never restarted by accident.
                Plugin.Warn("Retry prompt: " + e.Message);
                Core.SendChoice(id, false);
            }
        }

        /// <summary>
        /// A human is no longer in the room. While an online game is being played,
        /// the co-op run is ended.
        /// </summary>
        internal static void PlayerLeft(Player player)
        {
            try
            {
                // This acts only while an online game with a current mode is actually being
                // played; any other leave is ignored.
                if (!Online || JaldaVia.Modes.TelletixMode.Current == null) return;
                if (GameManager.instance == null || !GameManager.instance.isPlaying) return;

                // Wire is called first so that Core is bound even if this machine has not run
                // BeginGame.
                Wire();
                Core.Fail("A player left, so the co-op run was ended.");
            }
            catch (Exception e) { Plugin.Warn("Co-op leave: " + e.Message); }
        }


        // ============================== RPCs ==============================

        [UnboundRPC]
        public static void RPC_Session(string token) { Core.OnSession(token); }

        [UnboundRPC]
        public static void RPC_Arrive(string token, int seq, int actor) { Core.OnArrive(token, seq, actor); }

        [UnboundRPC]
        public static void RPC_Release(string token, int seq) { Core.OnRelease(token, seq); }

        /// <summary>
        /// Wire runs before OnAbort so that Core.Failed is bound on a machine that receives an
        /// abort before it has begun a game.
        /// </summary>
        [UnboundRPC]
        public static void RPC_Abort(string token, string why) { Wire(); Core.OnAbort(token, why); }

        [UnboundRPC]
        public static void RPC_Outcome(string token, int round, int result) { Core.OnOutcome(token, round, result); }

        [UnboundRPC]
        public static void RPC_Choice(string token, int id, bool value) { Core.OnChoice(token, id, value); }

        // ============================== failure ==============================

        // Once a run is broken it stays broken: a second report is ignored until the
        // next game begins.
        private static bool _failing;

        private static void Fail(string why)
        {
            // Only the first failure in a game gets the warning, the popup and the return to the
            // menu.
            if (_failing) return;
            _failing = true;
            Plugin.Warn("Co-op: " + why);

            try { PopupUnsafe(why); }
            catch { }

            var cur = JaldaVia.Modes.TelletixMode.Current;
            if (cur == null) return;

            // Everything running is stopped before the menu is asked for.
            try { cur.StopAllCoroutines(); } catch { }
            // Once the coroutines are stopped, the transition flag, the screen text loop and the
            // enemies are each cleared. Each step fails on its own without blocking ToMenu.
            cur.Transitioning = false;
            try { UIHandler.instance.StopScreenTextLoop(); } catch { }
            try { JaldaVia.Modes.Enemies.ClearAll(); } catch { }

            cur.ToMenu();
        }

        /// <summary>
        /// NoInlining keeps the UnboundLib reference inside this method, so a failure here is
        /// caught by the try in Fail.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void PopupUnsafe(string text) { Unbound.BuildInfoPopup(text); }
    }
}
