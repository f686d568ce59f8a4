// The start: does the game's part and no more. Like BepInEx it creates one GameObject per plug-in in
// the stand-in game, then it plays what a player does, one command a line, from the file named on the
// command line or from standard input (see README.md).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using InControl;
using UnboundLib.GameModes;
using UnityEngine;

namespace Host
{
    public static class Loader
    {
        /// <summary>
        /// Run turns seconds into a whole number of these steps: 0.5 s gives 30 steps, 0.01 s
        /// rounds up to 1, and anything under half a frame runs no step at all.
        /// </summary>
        public const float Frame = 1f / 60f;

        // A cleared world, the game's managers, then JaldaVia and LetItRide as BepInEx loads them.
        public static void Start()
        {
            // Undoes any patches left under JaldaVia's id before the world is rebuilt and the
            // plug-ins load again.
            new Harmony(JaldaVia.Plugin.ModId).UnpatchAll(JaldaVia.Plugin.ModId);
            Engine.Reset();
            // Emptied so that the dictionary lists only the plug-ins this Start loads.
            Chainloader.PluginInfos.Clear();
            World.Create();
            Load<JaldaVia.Plugin>();
            Load<LetItRide.Plugin>();
            // Two steps let the newly added components run their first updates before any command
            // is read.
            Run(Frame * 2);
        }

        static void Load<T>() where T : BaseUnityPlugin
        {
            GameObject go = new GameObject(typeof(T).FullName);
            UnityEngine.Object.DontDestroyOnLoad(go);
            // The dictionary key is the GUID from the plug-in's BepInPlugin attribute, so a
            // plug-in type without that attribute has null Metadata and throws here.
            PluginInfo info = PluginInfo.Of(go.AddComponent<T>());
            Chainloader.PluginInfos[info.Metadata.GUID] = info;
        }

        public static void Run(float seconds)
        {
            // A negative or zero time gives no steps.
            for (int i = (int)Math.Round(seconds / Frame); i > 0; i--) Engine.Step(Frame);
        }

        /// <summary>
        /// First throws if no player has that id, and Main's catch prints that as a failed command.
        /// </summary>
        public static Player Player(int id) => PlayerManager.instance.players.First(p => p.playerID == id);

        public static void Give(Player p, string title)
        {
            // The card is looked up by its exact title among CardChoice's cards; an unknown title
            // throws from First.
            ModdingUtils.Utils.Cards.instance.AddCardToPlayer(p, CardChoice.instance.cards.First(c => c.cardName == title), false, "", 0f, 0f, true);
        }

        // An action (fire block jump left right up down) of the player, or a key on the keyboard.
        public static void Press(Player p, string action, bool down)
        {
            PlayerActions a = p.data.playerActions;
            // Any other word is taken as a Unity KeyCode name, matched ignoring case, so "space"
            // and "Space" press the same key, and an unknown name throws from Enum.Parse.
            PlayerAction act = action switch
            {
                "fire" => a.Fire, "block" => a.Block, "jump" => a.Jump,
                "left" => a.Left, "right" => a.Right, "up" => a.Up, "down" => a.Down,
                _ => null
            };
            if (act != null) act.IsPressed = down;
            else Input.SetKey((KeyCode)Enum.Parse(typeof(KeyCode), action, true), down);
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            Loader.Start();
            // A script path given as the first argument replaces standard input, and reading stops
            // at the end of the input.
            TextReader input = args.Length > 0 ? File.OpenText(args[0]) : Console.In;
            for (string line; (line = input.ReadLine()) != null;)
            {
                // Text after '#' is a comment, and the rest is split on any whitespace (the null
                // separator array), so blank and comment-only lines are skipped.
                string[] w = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0) continue;
                // A failing command is printed with its line, and reading goes on with the next
                // line.
                try { Do(w); }
                catch (Exception e) { Console.WriteLine("! " + line.Trim() + ": " + e.Message); }
            }
        }

        /// <summary>
        /// Invariant culture makes "0.5" parse the same whatever the machine's locale.
        /// </summary>
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static Player P(string s) => Loader.Player(int.Parse(s));
        static string Rest(string[] w, int from) => string.Join(" ", w.Skip(from));

        static void Do(string[] w)
        {
            switch (w[0])
            {
                case "mode": GameModeManager.SetGameMode(Rest(w, 1)); break;
                case "join": for (int i = int.Parse(w[1]); i > 0; i--) World.Join(); World.ReadyAll(); Loader.Run(Loader.Frame); break;
                case "card": Loader.Give(P(w[1]), Rest(w, 2)); break;
                case "place": P(w[1]).transform.position = new Vector3(F(w[2]), F(w[3]), 0f); break;
                case "aim": P(w[1]).data.playerActions.Aim = new Vector2(F(w[2]), F(w[3])); break;
                // "hold 1 key space" presses a keyboard key and "hold 1 fire" presses an action;
                // the player id is parsed in both cases, so it must name an existing player even
                // for a key.
                case "hold": case "release": Loader.Press(P(w[1]), w[2] == "key" ? w[3] : w[2], w[0] == "hold"); break;
                case "run": Loader.Run(F(w[1])); break;
                // Kept until that player's next pick, where CardChoice takes this title in place
                // of the first card offered.
                case "pick": CardChoice.Picks[int.Parse(w[1])] = Rest(w, 2); break;
                // Any word other than "yes" queues a no.
                case "answer": PopUpHandler.Answers.Enqueue(w[1] == "yes"); break;
                case "status": foreach (Player p in PlayerManager.instance.players) Console.WriteLine(Status(p)); break;
                default: throw new ArgumentException("unknown command");
            }
        }

        static string Status(Player p)
        {
            CharacterData d = p.data;
            // The true argument also searches inactive children, and currentAmmo is read through
            // Traverse by its field name.
            GunAmmo ammo = d.weaponHandler.gun.GetComponentInChildren<GunAmmo>(true);
            return string.Format(CultureInfo.InvariantCulture, "player {0} team {1}: health {2:0.#}/{3:0.#}{4} at ({5:0.##}, {6:0.##}) velocity ({7:0.##}, {8:0.##}) ammo {9}/{10} cards [{11}]",
                p.playerID, p.teamID, d.health, d.maxHealth, d.dead ? " dead" : "", p.transform.position.x, p.transform.position.y,
                d.playerVel.velocity.x, d.playerVel.velocity.y, Traverse.Create(ammo).Field("currentAmmo").GetValue<int>(), ammo.maxAmmo,
                string.Join(", ", d.currentCards.Select(c => c.cardName)));
        }
    }
}
