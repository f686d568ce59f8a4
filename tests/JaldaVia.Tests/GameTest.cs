using System.Linq;
using HarmonyLib;
using Host;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace JaldaVia.Tests
{
    // Every test starts from a cleared world with both plug-ins loaded the way the host loads them.
    public abstract class GameTest
    {
        protected const float Frame = Loader.Frame;

        protected GameTest() { NewWorld(); }

        protected static void NewWorld()
        {
            // The plug-ins' statics outlive a cleared world, whose hooks and card filters are new:
            // their register-once guards are reset so each load registers them again.
            Traverse.Create(AccessTools.TypeByName("JaldaVia.Extras.Images")).Field("_hooked").SetValue(false);
            Traverse.Create(AccessTools.TypeByName("JaldaVia.Runtime.Bipolar")).Field("_hooked").SetValue(false);
            Traverse.Create(AccessTools.TypeByName("JaldaVia.Runtime.HammerFilter")).Field("_registered").SetValue(false);
            Loader.Start();
            UnityEngine.Random.InitState(1);
        }

        protected static Player P0 => Loader.Player(0);
        protected static Player P1 => Loader.Player(1);

        // Two players join and ready up; at the versus game's first pick each takes the named card,
        // then the battle runs. Player 1 is nobody's bot: it does only what the test presses.
        protected static void Battle(string card0, string card1 = "Last Word")
        {
            World.Join(); World.Join();
            CardChoice.Picks[0] = card0;
            CardChoice.Picks[1] = card1;
            World.ReadyAll();
            Until(() => GameManager.instance.battleOngoing, 10f);
        }

        // A new world whose battle runs with player 0 holding the card (for comparisons within one test).
        protected static void Fresh(string card0, string card1 = "Last Word") { NewWorld(); Battle(card0, card1); }

        protected static void Run(float seconds) => Loader.Run(seconds);

        // Steps frame by frame until the condition holds (true) or the time runs out (false).
        protected static bool Until(System.Func<bool> done, float seconds)
        {
            for (int i = (int)(seconds / Frame); i > 0; i--) { if (done()) return true; Run(Frame); }
            return done();
        }

        protected static void Tap(Player p, string action) { Hold(p, action); Run(Frame); Release(p, action); Run(Frame); }
        protected static void Shoot(Player p, float x, float y) { Aim(p, x, y); Tap(p, "fire"); }
        protected static int Ammo(Player p) => p.data.weaponHandler.gun.GetComponentInChildren<GunAmmo>(true).CurrentAmmo;
        protected static void Hold(Player p, string action) => Loader.Press(p, action, true);
        protected static void Release(Player p, string action) => Loader.Press(p, action, false);
        protected static void Place(Player p, float x, float y) => p.transform.position = new Vector3(x, y, 0f);
        protected static void Aim(Player p, float x, float y) => p.data.playerActions.Aim = new Vector2(x, y);
        protected static bool Holds(Player p, string title) => p.data.currentCards.Any(c => c.cardName == title);
    }
}
