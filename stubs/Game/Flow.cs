// Stand-in for the game's versus mode (GM_ArmsRace: game start, picks, points, rounds, game end with UnboundLib's hooks),
// so the plug-ins run without the game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnboundLib.GameModes;
using UnityEngine;

public class GM_ArmsRace : MonoBehaviour
{
    public static GM_ArmsRace instance;
    public int p1Points, p2Points, p1Rounds, p2Rounds;
    public int pointsToWinRound = 2;
    public int roundsToWinGame = 5;
    readonly Dictionary<int, int> _points = new Dictionary<int, int>(), _rounds = new Dictionary<int, int>();
    bool _ending;

    void Awake() => instance = this;

    /// <summary>
    /// Teams 0 and 1 use the p1/p2 fields; further teams are kept in dictionaries, which the game's
    /// class lacks.
    /// </summary>
    public int GetPoints(int team) => team == 0 ? p1Points : team == 1 ? p2Points : _points.TryGetValue(team, out int v) ? v : 0;
    public int GetRounds(int team) => team == 0 ? p1Rounds : team == 1 ? p2Rounds : _rounds.TryGetValue(team, out int v) ? v : 0;
    void SetPoints(int team, int v) { if (team == 0) p1Points = v; else if (team == 1) p2Points = v; else _points[team] = v; }
    void SetRounds(int team, int v) { if (team == 0) p1Rounds = v; else if (team == 1) p2Rounds = v; else _rounds[team] = v; }

    static List<Player> Players => PlayerManager.instance != null ? PlayerManager.instance.players.Where(p => p != null).ToList() : new List<Player>();

    public void PlayerJoined(Player player) { }

    public void StartGame()
    {
        if (GameManager.instance != null && GameManager.instance.isPlaying) return;
        if (GameManager.instance != null) GameManager.instance.isPlaying = true;
        StartCoroutine(DoStartGame());
    }

    IEnumerator DoStartGame()
    {
        PlayerAssigner.instance?.SetPlayersCanJoin(false);
        Console.WriteLine("[Game] versus: game start");
        yield return GameModeManager.TriggerHook(GameModeHooks.HookGameStart);
        ArtHandler.instance?.NextArt();
        PlayerManager.instance.SetPlayersSimulated(false);
        MapManager.instance.LoadNextLevel();
        yield return PickPhase(Players.Select(p => p.playerID).ToList());
        yield return StartRound();
    }

    /// <summary>Each listed player picks one card in turn, with the pick hooks around.</summary>
    IEnumerator PickPhase(List<int> pickers)
    {
        yield return GameModeManager.TriggerHook(GameModeHooks.HookPickStart);
        foreach (int id in pickers)
        {
            if (PlayerManager.instance.GetPlayerWithID(id) == null) continue;
            yield return GameModeManager.TriggerHook(GameModeHooks.HookPlayerPickStart);
            CardChoiceVisuals.instance?.Show(id, true);
            yield return CardChoice.instance.DoPick(1, id, PickerType.Player);
            yield return GameModeManager.TriggerHook(GameModeHooks.HookPlayerPickEnd);
        }
        CardChoiceVisuals.instance?.Hide();
        yield return GameModeManager.TriggerHook(GameModeHooks.HookPickEnd);
    }

    IEnumerator StartRound()
    {
        yield return GameModeManager.TriggerHook(GameModeHooks.HookRoundStart);
        yield return StartPoint();
    }

    IEnumerator StartPoint()
    {
        _ending = false;
        MapManager.instance.CallInNewMapAndMovePlayers(MapManager.instance.currentLevelID);
        TimeHandler.instance?.StartGame();
        yield return GameModeManager.TriggerHook(GameModeHooks.HookPointStart);
        UIHandler.instance?.DisplayRoundStartText("FIGHT");
        PlayerManager.instance.SetPlayersSimulated(true);
        if (GameManager.instance != null) GameManager.instance.battleOngoing = true;
        yield return GameModeManager.TriggerHook(GameModeHooks.HookBattleStart);
    }

    /// <summary>When one team (or none) is left, the point ends.</summary>
    public void PlayerDied(Player killed, int playersAlive)
    {
        if (_ending || GameManager.instance == null || !GameManager.instance.battleOngoing) return;
        var alive = Players.Where(p => p.data != null && !p.data.dead).Select(p => p.teamID).Distinct().ToList();
        if (alive.Count > 1) return;
        _ending = true;
        StartCoroutine(PointOver(alive.Count == 1 ? alive[0] : -1));
    }

    IEnumerator PointOver(int winner)
    {
        GameManager.instance.battleOngoing = false;
        TimeHandler.instance?.DoSlowDown();
        yield return new WaitForSecondsRealtime(0.5f);
        TimeHandler.instance?.DoSpeedUp();
        if (winner >= 0) SetPoints(winner, GetPoints(winner) + 1);
        Console.WriteLine("[Game] versus: point to " + (winner >= 0 ? "team " + winner : "nobody"));
        yield return GameModeManager.TriggerHook(GameModeHooks.HookPointEnd);
        PlayerManager.instance.SetPlayersSimulated(false);
        if (winner >= 0 && GetPoints(winner) >= pointsToWinRound)
        {
            var teams = Players.Select(p => p.teamID).Distinct().ToList();
            foreach (int t in teams) SetPoints(t, 0);
            SetRounds(winner, GetRounds(winner) + 1);
            UIHandler.instance?.ShowRoundOver(GetRounds(0), GetRounds(1));
            yield return GameModeManager.TriggerHook(GameModeHooks.HookRoundEnd);
            if (GetRounds(winner) >= roundsToWinGame)
            {
                yield return GameOver(winner);
                yield break;
            }
            MapManager.instance.LoadNextLevel();
            yield return PickPhase(Players.Where(p => p.teamID != winner).Select(p => p.playerID).ToList());
            PlayerManager.instance.RevivePlayers();
            yield return StartRound();
        }
        else
        {
            UIHandler.instance?.ShowRoundCounterSmall(GetRounds(0), GetRounds(1), GetPoints(0), GetPoints(1));
            MapManager.instance.LoadNextLevel();
            PlayerManager.instance.RevivePlayers();
            yield return StartPoint();
        }
    }

    IEnumerator GameOver(int winner)
    {
        UIHandler.instance?.DisplayScreenText(PlayerSkinBank.GetPlayerSkinColors(winner).winText, "TEAM " + winner + " WINS", 1f);
        yield return GameModeManager.TriggerHook(GameModeHooks.HookGameEnd);
        if (GameManager.instance != null) { GameManager.instance.isPlaying = false; GameManager.instance.battleOngoing = false; }
        PlayerAssigner.instance?.SetPlayersCanJoin(true);
    }

    /// <summary>Scores cleared, players back to base, ready for a new game.</summary>
    public void ResetMatch()
    {
        StopAllCoroutines();
        p1Points = p2Points = p1Rounds = p2Rounds = 0;
        _points.Clear(); _rounds.Clear();
        _ending = false;
        if (GameManager.instance != null) { GameManager.instance.isPlaying = false; GameManager.instance.battleOngoing = false; }
        PlayerManager.instance?.ResetCharacters();
        PlayerManager.instance?.SetPlayersSimulated(false);
    }
}
