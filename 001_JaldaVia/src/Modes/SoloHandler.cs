/*
 * Shared base for single-player game modes. Its settings need one point and one round to decide a
 * game, and it turns teams off. Joins, deaths, activation and game start are forwarded to the
 * mode's GameMode when one exists. Team scores are stubs: reads always return zero and writes are
 * ignored. A departing player goes to the co-op extras instead of the mode. The UI settings are
 * built lazily through reflection from the description.
 */
using System;
using System.Reflection;
using UnboundLib.GameModes;
using UnityEngine;

namespace JaldaVia.Modes
{
    /// <summary>
    ///     Base for the single-player modes: no teams, one point and one round decide the game,
    ///     and the game events are passed on to the mode instance.
    /// </summary>
    public abstract class SoloHandler<T> : GameModeHandler<T>, ISoloMode where T : TelletixMode
    {
        private readonly string _name;
        private readonly string _description;
        private object _ui;

        public override string Name => _name;

        public override bool AllowTeams => false;

        public override UISettings UISettings
        {
            get
            {
                // The UI object is cached, and only a null cache triggers another build.
                if (_ui == null)
                    _ui = MakeUi(_description);
                // If the built object is not a UISettings, the base class's value is used instead.
                return _ui is UISettings asSettings ? asSettings : base.UISettings;
            }
        }

        public override GameSettings Settings { get; protected set; }

        protected SoloHandler(string id, string description) : base(id)
        {
            _name = id;
            _description = description;
            Settings = new GameSettings
            {
                {"pointsToWinRound", 1},
                {"roundsToWinGame", 1},
                {"playersRequiredToStartGame", 1},
                {"maxPlayers", 4},
                {"maxTeams", 4},
                {"maxClients", 4}
            };
        }

        /// <summary>
        ///     Builds UISettings through the first constructor whose first parameter is the
        ///     description, filling the remaining parameters with their defaults.
        /// </summary>
        private static object MakeUi(string description)
        {
            try
            {
                // Only the first public constructor whose first parameter is a string is used. Any
                // later ones are never tried.
                foreach (var ctor in typeof(UISettings).GetConstructors())
                {
                    var p = ctor.GetParameters();
                    if (p.Length == 0 || p[0].ParameterType != typeof(string)) continue;
                    var args = new object[p.Length];
                    args[0] = description;
                    for (var i = 1; i < p.Length; i++)
                        args[i] = p[i].HasDefaultValue ? p[i].DefaultValue :
                            p[i].ParameterType.IsValueType ? Activator.CreateInstance(p[i].ParameterType) : null;
                    return ctor.Invoke(args);
                }
            }
            catch
            {
            }

            return default(UISettings);
        }

        public override void PlayerJoined(Player player)
        {
            if (GameMode != null) GameMode.PlayerJoined(player);
        }

        public override void PlayerDied(Player killedPlayer, int playersAlive)
        {
            if (GameMode != null) GameMode.PlayerDied(killedPlayer, playersAlive);
        }

        public override TeamScore GetTeamScore(int teamID)
        {
            // Solo modes keep no team score, so this always reports zero points and zero rounds.
            return new TeamScore(0, 0);
        }

        public override void SetTeamScore(int teamID, TeamScore score)
        {
        }

        public override void SetActive(bool active)
        {
            if (GameMode != null) GameMode.gameObject.SetActive(active);
        }

        public override void StartGame()
        {
            if (GameMode != null) GameMode.StartGame();
        }

        public override void ResetGame()
        {
        }

        public override void PlayerLeft(Player leftPlayer)
        {
            // This is the one game event not forwarded to GameMode. It goes to the co-op extras.
            global::JaldaVia.Extras.Coop.PlayerLeft(leftPlayer);
        }
    }
}
