/*
 * Runs the flow of a solo escalation mode on top of the game's own managers, with subclasses
 * supplying the title, the opening round and the retry round. StartGame refuses a second start
 * while the game is playing, marks it as playing and hands off to Extras.Coop. DoStartGame assigns
 * teams, loads a map, runs a pick phase through Extras.Coop, calls the map in and finally yields
 * to the subclass's Begin. Between fights, StartFight, Engage, StalemateStep and EndPoint move the
 * Battling flag and fire the GameModeManager hooks in order. Enabling the mode caps
 * PlayerAssigner.maxPlayers and disabling it restores the cap and clears enemies, coroutines and
 * the HUD.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnboundLib.GameModes;
using UnityEngine;

namespace JaldaVia.Modes;

/// <summary>
/// Base for the 1v2 endless escalation modes: game start, pick phase, map changes,
/// stalemate overtime, end-of-game stings and the retry prompt.
/// </summary>
public abstract class TelletixMode : MonoBehaviour
{
    /// <summary>
    /// The mode that last ran Awake, OnEnable or StartGame; each of them overwrites it, so the
    /// latest call wins.
    /// </summary>
    internal static TelletixMode Current;

    /// <summary>
    /// Set by StalemateStep once the team has gone too long without a hit, and cleared by a new hit
    /// or by ResetStalemate; while it is true, enemies are drained.
    /// </summary>
    internal bool InOvertime;

    /// <summary>
    /// Time.time of the last team-wide health drop of more than half a point; the overtime clock
    /// counts from here.
    /// </summary>
    private float _lastHurt;
    /// <summary>
    /// Time.time at which the next overtime drain may run; ResetStalemate sets it to zero, so the
    /// first overtime step drains at once.
    /// </summary>
    private float _drainTick;

    /// <summary>
    /// Engage sets Battling; EndPoint, ToMenu, ResetMatch and OnDisable clear it. The reset paths
    /// also clear Transitioning.
    /// </summary>
    protected internal bool Transitioning;
    protected internal bool Battling;
    protected float LastKill;
    protected int Kills;

    /// <summary>
    /// PointVisualizer field names that GameSound reads by reflection, so they must match those
    /// fields exactly.
    /// </summary>
    internal const string RoundWin = "soundWinRound";
    internal const string BallShrink = "sound_UI_Arms_Race_A_Ball_Shrink_Go_To_Left_Corner";
    internal const string BallExpand = "sound_UI_Arms_Race_B_Ball_Go_Down_Then_Expand";
    internal const string BallPop = "sound_UI_Arms_Race_C_Ball_Pop_Shake";

    /// <summary>
    /// Caches field lookups by name, including failed ones stored as null, so a missing field is
    /// searched for only once.
    /// </summary>
    private static readonly Dictionary<string, FieldInfo> GameSoundFields =
        new Dictionary<string, FieldInfo>();

    protected abstract string Title { get; }

    protected internal virtual void RefreshHud()
    {
    }

    protected abstract IEnumerator Begin();
    protected abstract IEnumerator Retry();

    internal static PickerType PlayerPicker
    {
        get
        {
            try
            {
                return (PickerType)Enum.Parse(typeof(PickerType), "Player");
            }
            catch
            {
                return PickerType.Player;
            }
        }
    }

    protected virtual void Awake()
    {
        Current = this;
    }

    /// <summary>
    /// Tells the first enable, which comes before Start and its Init, apart from later re-enables.
    /// </summary>
    private bool _initDone;

    protected virtual void Start()
    {
        _initDone = true;
        StartCoroutine(Init());
    }

    protected virtual void OnEnable()
    {
        Current = this;
        // Start() runs only once, so a re-enable re-applies the player cap here.
        if (_initDone)
        {
            LimitPlayers();
        }
    }

    // === map-seat cap ===
    // Holds PlayerAssigner.maxPlayers at the mode's human count so no extra player can
    // join mid-match; the original value is restored when the mode is disabled.
    private int _savedMax = -1;

    /// <summary>
    /// The first call whose cap differs from the human count stores the original value, and later
    /// calls keep it. Example: maxPlayers 4 with MaxHumans 1 stores 4 and sets 1; a second call
    /// sees _savedMax 4 and only sets 1 again. If the cap already equals MaxHumans, nothing is
    /// stored and OnDisable leaves the cap alone.
    /// </summary>
    protected void LimitPlayers()
    {
        if (PlayerAssigner.instance == null)
        {
            return;
        }
        if (_savedMax < 0 && PlayerAssigner.instance.maxPlayers != Extras.Coop.MaxHumans())
        {
            _savedMax = PlayerAssigner.instance.maxPlayers;
        }
        PlayerAssigner.instance.maxPlayers = Extras.Coop.MaxHumans();
    }

    protected virtual void OnDisable()
    {
        // A mode torn down mid-round must not leave the doors animation running.
        Presentation.Visuals.EndDoors();
        // Restores only a stored positive cap, then goes back to -1 so the next enable stores a
        // fresh original.
        if (_savedMax > 0 && PlayerAssigner.instance != null)
        {
            PlayerAssigner.instance.maxPlayers = _savedMax;
        }
        _savedMax = -1;
        // Each teardown step swallows its own exception so the later steps and ModeHud.Hide still
        // run.
        try
        {
            StopAllCoroutines();
        }
        catch
        {
        }
        Battling = false;
        Transitioning = false;
        try
        {
            Enemies.ClearAll();
        }
        catch
        {
        }

        ModeHud.Hide();
    }
    // === setup ===

    protected virtual IEnumerator Init()
    {
        yield return GameModeManager.TriggerHook(GameModeHooks.HookInitStart);
        try
        {
            // Players stay frozen until Engage turns simulation back on.
            PlayerManager.instance.SetPlayersSimulated(false);
        }
        catch
        {
        }
        LimitPlayers();
        yield return GameModeManager.TriggerHook(GameModeHooks.HookInitEnd);
    }

    public virtual void PlayerJoined(Player player)
    {
    }

    /// <summary>Counts every enemy death and refreshes the HUD.</summary>
    public virtual void PlayerDied(Player killed, int teamsAlive)
    {
        // Only objects carrying an Enemy component count, so human deaths never raise Kills or
        // move LastKill.
        if (killed != null && killed.GetComponent<Enemy>() != null)
        {
            Kills++;
            LastKill = Time.time;
            RefreshHud();
        }
    }

    public void StartGame()
    {
        // A repeated StartGame while isPlaying is true returns without starting another start
        // coroutine; without a GameManager there is no guard.
        if (GameManager.instance != null && GameManager.instance.isPlaying)
        {
            return;
        }

        if (GameManager.instance != null)
        {
            GameManager.instance.isPlaying = true;
        }

        Current = this;
        StartCoroutine(Extras.Coop.BeginGame(this));
    }

    protected internal IEnumerator DoStartGame()
    {
        // Goes through Call, so a missing SetPlayersCanJoin method is skipped without a warning.
        Call(PlayerAssigner.instance, "SetPlayersCanJoin", false);
        LimitPlayers();

        foreach (Player human in Enemies.Humans())
        {
            try
            {
                human.AssignTeamID(0);
            }
            catch
            {
            }
        }

        try
        {
            ArtHandler.instance.NextArt();
        }
        catch
        {
        }
        // Every hook is yielded, so its handlers finish before the sequence moves on.
        yield return GameModeManager.TriggerHook(GameModeHooks.HookGameStart);

        if (GameManager.instance != null)
        {
            GameManager.instance.battleOngoing = false;
        }

        try
        {
            UIHandler.instance.ShowJoinGameText(Title,
                PlayerSkinBank.GetPlayerSkinColors(1).winText);
        }
        catch
        {
        }

        yield return Wait(0.25f);
        try
        {
            UIHandler.instance.HideJoinGameText();
        }
        catch
        {
        }

        try
        {
            PlayerManager.instance.SetPlayersSimulated(false);
        }
        catch
        {
        }

        // Players stay hidden through the map load and the pick phase and are shown again only
        // after battleOngoing is set true.
        SetVisible(false);

        try
        {
            MapManager.instance.LoadNextLevel();
        }
        catch (Exception e)
        {
            Plugin.Warn("Map load: " + e.Message);
        }

        try
        {
            TimeHandler.instance.DoSpeedUp();
        }
        catch
        {
        }

        yield return Wait(1f);
        // The pick phase goes through Extras.Coop, which receives this mode; PickPhase below is
        // the per-human picking loop.
        yield return Extras.Coop.PickPhase(this);

        CallInMap();

        try
        {
            TimeHandler.instance.DoSpeedUp();
            TimeHandler.instance.StartGame();
        }
        catch
        {
        }

        if (GameManager.instance != null)
        {
            GameManager.instance.battleOngoing = true;
        }

        SetVisible(true);
        // The subclass's Begin runs last, with players visible and the battle flagged as ongoing.
        yield return Begin();
    }

    protected internal IEnumerator PickPhase()
    {
        yield return GameModeManager.TriggerHook(GameModeHooks.HookPickStart);

        // Each human picks one card in turn, with the per-player pick hooks around each pick and a
        // 0.1 s gap after it.
        foreach (Player human in Enemies.Humans())
        {
            yield return GameModeManager.TriggerHook(GameModeHooks.HookPlayerPickStart);

            bool visible = false;
            try
            {
                CardChoiceVisuals.instance.Show(human.playerID, true);
                visible = true;
            }
            catch (Exception e)
            {
                Plugin.Warn("Pick visuals: " + e.Message);
            }

            IEnumerator pick = null;
            try
            {
                pick = CardChoice.instance.DoPick(1, human.playerID, PlayerPicker);
            }
            catch (Exception e)
            {
                Plugin.Warn("Pick: " + e.Message);
            }

            // The pick is awaited only when the visuals showed and DoPick returned an enumerator.
            // Otherwise the loop goes straight to the end hook, so a failed pick does not stall
            // the remaining players.
            if (pick != null && visible)
            {
                yield return pick;
            }

            yield return GameModeManager.TriggerHook(GameModeHooks.HookPlayerPickEnd);
            yield return Wait(0.1f);
        }

        try
        {
            CardChoiceVisuals.instance.Hide();
        }
        catch
        {
        }

        yield return GameModeManager.TriggerHook(GameModeHooks.HookPickEnd);
    }

    /// <summary>CallInNewMapAndMovePlayers(currentLevelID).</summary>
    protected void CallInMap()
    {
        try
        {
            // Reuses currentLevelID, the level that LoadNextLevel has just set up, to bring it in
            // and move the players onto it.
            MapManager.instance.CallInNewMapAndMovePlayers(MapManager.instance.currentLevelID);
        }
        catch (Exception e)
        {
            Plugin.Warn("Map call-in: " + e.Message);
        }
    }

    // === round shell ===

    /// <summary>
    /// Loads the next map, optionally runs a pick phase, then calls the map in, revives
    /// the players and restarts the battle.
    /// </summary>
    protected System.Collections.IEnumerator NextMapWithPick(bool pick)
    {
        try
        {
            MapManager.instance.LoadNextLevel();
        }
        catch
        {
        }

        // Gives the map 1.3 s of real time to load before players are frozen.
        yield return Wait(1.3f);

        try
        {
            PlayerManager.instance.SetPlayersSimulated(false);
        }
        catch
        {
        }

        try
        {
            TimeHandler.instance.DoSpeedUp();
        }
        catch
        {
        }

        if (pick)
        {
            SetVisible(false);
            yield return Extras.Coop.PickPhase(this);
            SetVisible(true);
        }

        // Slows down before the call-in and revive, then speeds up again 0.3 s later.
        // battleOngoing is set at the end, but Battling is left for Engage.
        try
        {
            TimeHandler.instance.DoSlowDown();
        }
        catch
        {
        }

        CallInMap();

        try
        {
            PlayerManager.instance.RevivePlayers();
        }
        catch
        {
        }

        yield return Wait(0.3f);

        try
        {
            TimeHandler.instance.DoSpeedUp();
        }
        catch
        {
        }

        if (GameManager.instance != null)
        {
            GameManager.instance.battleOngoing = true;
        }
    }

    /// <summary>Waits, at most six seconds, until every human is playing.</summary>
    protected IEnumerator WaitForPlayers()
    {
        // Caps the wait at six real seconds; humans with null data never hold it up.
        float until = Time.realtimeSinceStartup + 6f;
        while (Time.realtimeSinceStartup < until && Enemies.Humans().Any(p => p.data != null && !p.data.isPlaying))
        {
            yield return null;
        }
    }

    protected internal IEnumerator StartFight()
    {
        yield return WaitForPlayers();
        yield return GameModeManager.TriggerHook(GameModeHooks.HookRoundStart);
        yield return GameModeManager.TriggerHook(GameModeHooks.HookPointStart);
    }

    protected internal IEnumerator Engage()
    {
        try
        {
            // Reads the pop sting field directly rather than through GameSound; any failure is
            // swallowed and the fight still starts.
            Runtime.Sfx.PlayGame(PointVisualizer.instance.sound_UI_Arms_Race_C_Ball_Pop_Shake,
                Vector2.zero);
        }
        catch
        {
        }

        try
        {
            PlayerManager.instance.SetPlayersSimulated(true);
        }
        catch
        {
        }

        // Restarts the kill timer from the moment the fight is engaged.
        LastKill = Time.time;
        Battling = true;
        yield return GameModeManager.TriggerHook(GameModeHooks.HookBattleStart);
    }

    protected internal void ResetStalemate()
    {
        _lastHurt = Time.time;
        // A negative mark makes the next StalemateStep take its reading as the new baseline.
        _lastTotal = -1f;
        _drainTick = 0f;
        InOvertime = false;
    }

    /// <summary>
    /// The last total health of every living player the stalemate watch accepted;
    /// below zero until the first reading.
    /// </summary>
    private float _lastTotal = -1f;

    /// <summary>
    /// Sums the health of every living player, humans and enemies alike, clamping each value at
    /// zero; returns 0 without a PlayerManager or player list.
    /// </summary>
    private static float TotalHealth()
    {
        float sum = 0f;
        if (PlayerManager.instance == null || PlayerManager.instance.players == null)
        {
            return sum;
        }
        foreach (Player p in PlayerManager.instance.players)
        {
            if (p != null && p.data != null && !p.data.dead)
            {
                sum += Mathf.Max(0f, p.data.health);
            }
        }
        return sum;
    }

    /// <summary>
    /// Stalemate watch keyed to the total health of every living player. A rise only moves
    /// the mark; a drop of more than half a point restarts the clock and ends overtime.
    /// After the given time without such a drop, overtime begins and the enemies are
    /// drained every half second.
    /// </summary>
    /// <param name="after">Seconds without a hit before overtime begins</param>
    protected internal void StalemateStep(double after)
    {
        // Drops under half a point leave the mark in place so small chips add up. Example: from a
        // mark of 300, a reading of 299.7 changes nothing, and a later 299.4 counts as a hit. With
        // after = 20 and the last hit at t = 10, overtime starts on the first step after t = 30.
        float total = TotalHealth();
        if (_lastTotal < 0f || total > _lastTotal)
        {
            _lastTotal = total; // healing: the team total only ratchets up
        }
        else if (total < _lastTotal - 0.5f)
        {
            _lastTotal = total; // a real hit somewhere on the team
            _lastHurt = Time.time;
            if (InOvertime)
            {
                InOvertime = false;
                RefreshHud();
            }
        }

        if (!InOvertime && Time.time - _lastHurt > after)
        {
            InOvertime = true;
            Runtime.Sfx.Play(Runtime.Sfx.Enrage, 0.5f);
            ModeHud.Banner("OVERTIME", new Color(1f, 0.3f, 0.25f, 1f), 2f);
        }

        if (InOvertime && Time.time >= _drainTick)
        {
            // The mark is moved down to the drained total because the next step would otherwise
            // see the drain as a drop of more than half a point. It would then take that drop for
            // a hit and end overtime.
            _drainTick = Time.time + 0.5f;
            Enemies.Drain(0.025f);
            _lastTotal = TotalHealth(); // never mistake our own drain for healing
        }
    }

    protected internal bool HumansDead()
    {
        List<Player> humans = Enemies.Humans();
        // True when there are no humans at all; a human with null data counts as dead.
        return humans.Count == 0 || humans.All(p => p.data == null || p.data.dead);
    }

    /// <summary>Round-end bookkeeping: PointEnd, RoundEnd and, when asked, GameEnd.</summary>
    protected System.Collections.IEnumerator EndPoint(bool gameEnd)
    {
        // Battling is cleared before the hooks run, so per-frame battle logic stops at once.
        Battling = false;
        if (GameManager.instance != null)
        {
            GameManager.instance.battleOngoing = false;
        }

        yield return GameModeManager.TriggerHook(GameModeHooks.HookPointEnd);
        yield return GameModeManager.TriggerHook(GameModeHooks.HookRoundEnd);
        if (gameEnd)
        {
            yield return GameModeManager.TriggerHook(GameModeHooks.HookGameEnd);
        }
    }

    /// <summary>
    /// A PointVisualizer sting by field name (the base's ball family). Null when the
    /// field read fails or the sting is null; callers fall back and never throw.
    /// </summary>
    internal static Sonigon.SoundEvent GameSound(string field)
    {
        // Any failure, including a missing visualizer or field, yields null instead of throwing.
        try
        {
            PointVisualizer pv = PointVisualizer.instance;
            if (pv == null)
            {
                return null;
            }
            if (!GameSoundFields.TryGetValue(field, out FieldInfo f))
            {
                f = AccessTools.Field(typeof(PointVisualizer), field);
                GameSoundFields[field] = f;
            }
            return f == null ? null : f.GetValue(pv) as Sonigon.SoundEvent;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Base event first, fallback clip, silence last.</summary>
    protected internal static void Sting(string field, AudioClip fallback, float volume)
    {
        // PlayGame's false result, including for a null event, selects the fallback clip; with no
        // fallback the sting is silent.
        if (!Runtime.Sfx.PlayGame(GameSound(field), Vector2.zero) && fallback != null)
        {
            Runtime.Sfx.Play(fallback, volume);
        }
    }

    /// <summary>
    /// The game-over sting: the round-win event (or the victory / game-over clip), then
    /// after a short pause the ball pop on a win or the ball shrink on a defeat.
    /// </summary>
    protected System.Collections.IEnumerator GameOverSound(bool won)
    {
        // A win uses the victory clip as fallback and a 0.55 s pause; a defeat uses the game-over
        // clip and a 0.8 s pause.
        Sting(RoundWin, won ? Runtime.Sfx.VictorySting : Runtime.Sfx.GameOverSting, 0.6f);
        yield return Wait(won ? 0.55f : 0.8f);
        if (won)
        {
            Sting(BallPop, Runtime.Sfx.ModeExpand, 0.5f);
        }
        else
        {
            Sting(BallShrink, Runtime.Sfx.ModeWhoosh, 0.45f);
        }
    }

    protected void Announce(string text, Color color)
    {
        try
        {
            UIHandler.instance.DisplayScreenText(color, text, 1f);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The shared Yes/No prompt (DisplayScreenTextLoop + popUpHandler.StartPicking).
    /// "Yes" replays, anything else declines.
    /// </summary>
    protected internal void AskRetry(string question, Action yes, Action no)
    {
        // The first human answers the prompt for everyone.
        Player human = Enemies.Humans().FirstOrDefault();
        Sting(BallExpand, Runtime.Sfx.ModeExpand, 0.45f);
        try
        {
            UIHandler.instance.DisplayScreenTextLoop(
                PlayerSkinBank.GetPlayerSkinColors(1).winText, question);
            UIHandler.instance.popUpHandler.StartPicking(human, new Action<PopUpHandler.YesNo>(answer =>
            {
                try
                {
                    UIHandler.instance.StopScreenTextLoop();
                }
                catch
                {
                }

                // The answer is matched by its enum name, so only the Yes member replays.
                if (answer.ToString() == "Yes")
                {
                    yes();
                }
                else
                {
                    no();
                }
            }));
        }
        catch (Exception e)
        {
            // A failure while setting up the prompt counts as a decline, so the caller's no path
            // still runs.
            Plugin.Warn("Retry prompt: " + e.Message);
            no();
        }
    }

    protected void ResetMatch()
    {
        try
        {
            UIHandler.instance.StopScreenTextLoop();
        }
        catch
        {
        }

        Enemies.ClearAll();
        Call(PlayerManager.instance, "ResetCharacters");

        try
        {
            CardBarHandler.instance.ResetCardBards();
        }
        catch
        {
        }

        // Clears the counters and flags that subclasses read, after enemies, characters and card
        // bars are reset.
        Kills = 0;
        Transitioning = false;
        Battling = false;
    }

    protected internal void ToMenu()
    {
        Presentation.Visuals.EndDoors();
        Battling = false;
        ModeHud.Hide();
        if (GameManager.instance != null)
        {
            GameManager.instance.battleOngoing = false;
        }

        try
        {
            // Offline play reloads the active scene.
            if (Photon.Pun.PhotonNetwork.OfflineMode)
            {
                UnityEngine.SceneManagement.SceneManager.LoadScene(
                    UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            }
            else
            {
                // Online, the network restart replaces the scene reload.
                NetworkConnectionHandler.instance.NetworkRestart();
            }
        }
        catch (Exception e)
        {
            Plugin.Warn("Return to menu: " + e.Message);
        }
    }

    protected IEnumerator Restart(bool keepCards)
    {
        // Yields one frame before resetting anything.
        yield return null;
        // Without kept cards, the whole match is reset and started again through Extras.Coop. With
        // kept cards, only enemies are cleared and the next map loads without a pick before the
        // subclass's Retry runs.
        if (!keepCards)
        {
            ResetMatch();
            yield return Extras.Coop.DoStartGame(this);
        }
        else
        {
            Enemies.ClearAll();
            Transitioning = false;
            yield return NextMapWithPick(false);
            SetVisible(true);
            yield return Retry();
        }
    }

    /// <summary>Shows or hides every player.</summary>
    protected static void SetVisible(bool on)
    {
        Call(PlayerManager.instance, "SetPlayersVisible", on);
    }

    /// <summary>
    /// Does nothing on a null target and silently skips a method that cannot be found. An exception
    /// from the invoked method is logged with the method name and does not propagate.
    /// </summary>
    internal static void Call(object target, string method, params object[] args)
    {
        if (target == null)
        {
            return;
        }

        try
        {
            MethodInfo m = AccessTools.Method(target.GetType(), method);
            m?.Invoke(target, args);
        }
        catch (Exception e)
        {
            Plugin.Warn(method + ": " + e.Message);
        }
    }

    protected internal static IEnumerator Wait(float seconds)
    {
        // Counts real time, so changes to Time.timeScale do not stretch or shorten the wait.
        float until = Time.realtimeSinceStartup + seconds;
        while (Time.realtimeSinceStartup < until)
        {
            yield return null;
        }
    }

    /// <summary>
    /// Score-strip colours: the dead enemies' tints first, then the living ones'.
    /// </summary>
    protected static List<Color> PipColors(IEnumerable<Enemy> list)
    {
        // Skips null entries and enemies without a player. Example: alive A, dead B, alive C gives
        // the tints in the order B, A, C.
        List<Color> row = new List<Color>();
        List<Color> carry = new List<Color>();
        foreach (Enemy e in list)
        {
            if (e == null || e.Player == null)
            {
                continue;
            }
            if (e.Player.data.dead)
            {
                row.Add(e.Tint);
            }
            else
            {
                carry.Add(e.Tint);
            }
        }
        row.AddRange(carry);
        return row;
    }
}
