// Stand-in for UnboundLib's game-mode framework (handlers, hooks, settings), so the plug-ins run without it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UnboundLib.GameModes
{
    public static class GameModeHooks
    {
        public const string HookInitStart = "InitStart";
        public const string HookInitEnd = "InitEnd";
        public const string HookGameStart = "GameStart";
        public const string HookGameEnd = "GameEnd";
        public const string HookRoundStart = "RoundStart";
        public const string HookRoundEnd = "RoundEnd";
        public const string HookPointStart = "PointStart";
        public const string HookPointEnd = "PointEnd";
        public const string HookBattleStart = "BattleStart";
        public const string HookPickStart = "PickStart";
        public const string HookPickEnd = "PickEnd";
        public const string HookPlayerPickStart = "PlayerPickStart";
        public const string HookPlayerPickEnd = "PlayerPickEnd";
    }

    public class GameSettings : Dictionary<string, object> { }

    public class TeamScore
    {
        public int points, rounds;
        public TeamScore(int points, int rounds) { this.points = points; this.rounds = rounds; }
    }

    public class UISettings
    {
        public string description;
        public UISettings(string description) { this.description = description; }
    }

    public interface IGameModeHandler
    {
        string Name { get; }
        bool AllowTeams { get; }
        UISettings UISettings { get; }
        GameSettings Settings { get; }
        MonoBehaviour GameModeComponent { get; }
        void SetActive(bool active);
        void PlayerJoined(Player player);
        void PlayerDied(Player killedPlayer, int playersAlive);
        void PlayerLeft(Player leftPlayer);
        TeamScore GetTeamScore(int teamID);
        void SetTeamScore(int teamID, TeamScore score);
        void StartGame();
        void ResetGame();
    }

    public interface IGameModeHandler<T> : IGameModeHandler where T : MonoBehaviour
    {
        T GameMode { get; }
    }

    /// <summary>A mode's handler: owns the mode's component T on a GameObject named after the mode (inactive until the mode is set).</summary>
    public abstract class GameModeHandler<T> : IGameModeHandler<T> where T : MonoBehaviour
    {
        readonly string _id;
        T _mode;
        protected GameModeHandler(string gameSceneName) { _id = gameSceneName; }

        public T GameMode
        {
            get
            {
                if (_mode == null)
                {
                    var go = new GameObject(_id);
                    go.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    _mode = go.AddComponent<T>();
                }
                return _mode;
            }
        }
        public MonoBehaviour GameModeComponent => GameMode;
        public virtual string Name => _id;
        public virtual bool AllowTeams => false;
        public virtual UISettings UISettings => new UISettings("");
        public abstract GameSettings Settings { get; protected set; }

        public virtual void SetActive(bool active) => GameMode.gameObject.SetActive(active);
        public abstract void PlayerJoined(Player player);
        public abstract void PlayerDied(Player killedPlayer, int playersAlive);
        public virtual void PlayerLeft(Player leftPlayer) { }
        public abstract TeamScore GetTeamScore(int teamID);
        public abstract void SetTeamScore(int teamID, TeamScore score);
        public abstract void StartGame();
        public abstract void ResetGame();
    }

    /// <summary>The game's versus mode (GM_ArmsRace): two teams, points make rounds, rounds make the game.</summary>
    public class ArmsRaceGameModeHandler : GameModeHandler<GM_ArmsRace>
    {
        public override string Name => "Versus";
        public override bool AllowTeams => true;
        public override UISettings UISettings => new UISettings("Free for all. Win points to win rounds; win rounds to win the game.");
        public override GameSettings Settings { get; protected set; }

        public ArmsRaceGameModeHandler() : base(GameModeManager.ArmsRaceID)
        {
            Settings = new GameSettings { { "pointsToWinRound", 2 }, { "roundsToWinGame", 5 }, { "playersRequiredToStartGame", 2 }, { "maxPlayers", 4 }, { "maxTeams", 4 } };
        }

        public override void SetActive(bool active)
        {
            if (active) Apply();
            base.SetActive(active);
        }

        void Apply()
        {
            GameMode.pointsToWinRound = Convert.ToInt32(Settings["pointsToWinRound"]);
            GameMode.roundsToWinGame = Convert.ToInt32(Settings["roundsToWinGame"]);
        }

        public override void PlayerJoined(Player player) => GameMode.PlayerJoined(player);
        public override void PlayerDied(Player killedPlayer, int playersAlive) => GameMode.PlayerDied(killedPlayer, playersAlive);
        public override TeamScore GetTeamScore(int teamID) => teamID == 0 ? new TeamScore(GameMode.p1Points, GameMode.p1Rounds) : new TeamScore(GameMode.p2Points, GameMode.p2Rounds);

        public override void SetTeamScore(int teamID, TeamScore score)
        {
            if (teamID == 0) { GameMode.p1Points = score.points; GameMode.p1Rounds = score.rounds; }
            else { GameMode.p2Points = score.points; GameMode.p2Rounds = score.rounds; }
        }

        public override void StartGame() => GameMode.StartGame();
        public override void ResetGame() => GameMode.ResetMatch();
    }

    public static class GameModeManager
    {
        public const string ArmsRaceID = "Versus";
        static readonly Dictionary<string, List<Func<IGameModeHandler, IEnumerator>>> Hooks = new Dictionary<string, List<Func<IGameModeHandler, IEnumerator>>>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, IGameModeHandler> _handlers = new Dictionary<string, IGameModeHandler>();

        public static IReadOnlyDictionary<string, IGameModeHandler> handlers { get { Defaults(); return _handlers; } }
        public static string CurrentHandlerID { get; private set; }

        /// <summary>The handler of the current mode; with no mode set yet, the versus mode is set.</summary>
        public static IGameModeHandler CurrentHandler
        {
            get
            {
                if (CurrentHandlerID == null) SetGameMode(ArmsRaceID);
                return CurrentHandlerID != null && _handlers.TryGetValue(CurrentHandlerID, out var h) ? h : null;
            }
        }

        static void Defaults() { if (!_handlers.ContainsKey(ArmsRaceID)) _handlers[ArmsRaceID] = new ArmsRaceGameModeHandler(); }

        public static void AddHandler<TGameMode>(string id, IGameModeHandler handler) where TGameMode : MonoBehaviour
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            if (!(handler is IGameModeHandler<TGameMode>)) throw new ArgumentException("Handler " + id + " does not drive " + typeof(TGameMode).Name);
            Defaults();
            if (_handlers.ContainsKey(id)) throw new ArgumentException("A game mode with id " + id + " already exists");
            _handlers[id] = handler;
        }


        /// <summary>Makes the mode of that id current: the previous mode's component is deactivated, this one's activated.</summary>
        public static void SetGameMode(string id)
        {
            Defaults();
            string key = _handlers.Keys.FirstOrDefault(k => k == id) ?? _handlers.Keys.FirstOrDefault(k => string.Equals(k, id, StringComparison.OrdinalIgnoreCase));
            if (key == null) throw new ArgumentException("No game mode with id " + id + " (known: " + string.Join(", ", _handlers.Keys) + ")");
            if (CurrentHandlerID != null && CurrentHandlerID != key && _handlers.TryGetValue(CurrentHandlerID, out var old)) old.SetActive(false);
            CurrentHandlerID = key;
            _handlers[key].SetActive(true);
        }

        public static void AddHook(string key, Func<IGameModeHandler, IEnumerator> action)
        {
            if (action == null) return;
            if (!Hooks.TryGetValue(key, out var list)) Hooks[key] = list = new List<Func<IGameModeHandler, IEnumerator>>();
            list.Add(action);
        }

        /// <summary>Runs the hooks of that key one after another, as one coroutine; a hook that throws is logged and skipped.</summary>
        public static IEnumerator TriggerHook(string key)
        {
            if (!Hooks.TryGetValue(key, out var list)) yield break;
            IGameModeHandler handler = CurrentHandler;
            foreach (var hook in list.ToArray())
            {
                IEnumerator run = null;
                try { run = hook(handler); }
                catch (Exception e) { Console.WriteLine("[Error  :UnboundLib] Hook " + key + ": " + e); }
                while (run != null)
                {
                    bool more;
                    try { more = run.MoveNext(); }
                    catch (Exception e) { Console.WriteLine("[Error  :UnboundLib] Hook " + key + ": " + e); more = false; }
                    if (!more) break;
                    yield return run.Current;
                }
            }
        }

        /// <summary>Stand-in: forget every hook and handler and the current mode (the world was cleared).</summary>
        public static void ResetAll() { Hooks.Clear(); _handlers.Clear(); CurrentHandlerID = null; }
    }
}
