/*
 * Drives the Waves and Boss Rush modes end to end through the GameTest harness. Each test picks a
 * mode, joins and readies humans, and then waits with Until for bots, HUD text or prompts to reach
 * a state. It then checks records, cards and health. Mode and enemy state is read through Traverse
 * on private fields such as Wave, Boss and Scaled, and records are parsed back from the plugin's
 * config file. The constructor zeroes three record fields because xUnit builds a new instance for
 * each test. Idle is placed inside Until conditions so that bots spawned later are switched off as
 * well.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using JaldaVia.Modes;
using UnboundLib.GameModes;
using UnityEngine;
using Xunit;

namespace JaldaVia.Tests
{
    public class ModesTests : GameTest
    {
        /// <summary>
        /// This is the file Record parses. The path is relative to the directory the tests run in.
        /// </summary>
        const string ConfigFile = "BepInEx/config/com.telletix.rounds.jaldavia.cfg";

        // The records start from nothing in every test (the config file outlives the world).
        public ModesTests()
        {
            // Traverse reaches these static fields by name and sets each through its Value
            // property, so a misspelt name fails only at run time.
            foreach (string key in new[] { "BestWave", "BestBoss", "BossClears" })
                Traverse.Create(typeof(JaldaVia.Plugin)).Field(key).Property("Value").SetValue(0);
        }

        /// <summary>
        /// Takes the first line starting with the key followed by " =", splits it on '=' and parses
        /// the second piece, so "Best Wave = 3" gives 3. It throws if the key is absent or the
        /// value is not an integer.
        /// </summary>
        static int Record(string key) =>
            int.Parse(File.ReadAllLines(ConfigFile).First(l => l.StartsWith(key + " =")).Split('=')[1].Trim());

        // A solo mode picked from the menu (as the host's `mode` does); one human joins and readies up.
        static void Start(string mode)
        {
            GameModeManager.SetGameMode(mode);
            World.Join();
            // With one human, readying every seat starts the game, since starting waits for every
            // human to be ready.
            World.ReadyAll();
        }

        /// <summary>
        /// Reads a private instance field by name, for mode and Enemy state that has no public
        /// accessor.
        /// </summary>
        static T Field<T>(object o, string name) => Traverse.Create(o).Field(name).GetValue<T>();
        /// <summary>
        /// This is the wave counter of the active mode's component, which is 1 on the first wave.
        /// </summary>
        static int Wave => Field<int>(GameModeManager.CurrentHandler.GameModeComponent, "Wave");
        /// <summary>
        /// Every active object carrying Enemy counts, whether dead or alive.
        /// </summary>
        static Player[] Bots() => UnityEngine.Object.FindObjectsOfType<Enemy>().Select(e => e.GetComponent<Player>()).ToArray();
        /// <summary>
        /// A killed bot can linger as an object, so counts go through this filter on isPlaying and
        /// dead.
        /// </summary>
        static Player[] LiveBots() => Bots().Where(b => b.data.isPlaying && !b.data.dead).ToArray();
        // The boss, once it is in the fight with its cards and stats.
        static Player Boss() => LiveBots().FirstOrDefault(b => Field<bool>(b.GetComponent<Enemy>(), "Boss") && Field<bool>(b.GetComponent<Enemy>(), "Scaled"));
        // Bots whose brains are switched off from the start (true, for use in a wait).
        static bool Idle()
        {
            // The true argument includes inactive enemies and their child brains, so a bot about
            // to appear is already idle. Returning true lets the call sit inside an && condition
            // that is reapplied on every poll.
            foreach (Enemy e in UnityEngine.Object.FindObjectsOfType<Enemy>(true))
                foreach (PlayerAI ai in e.GetComponentsInChildren<PlayerAI>(true)) ai.enabled = false;
            return true;
        }
        /// <summary>
        /// Matches exact names among active transforms only.
        /// </summary>
        static bool Seen(string name) => UnityEngine.Object.FindObjectsOfType<Transform>().Any(t => t.name == name);
        /// <summary>
        /// This is the text of the UI loop, used to detect the end-of-run prompts.
        /// </summary>
        static string Prompt => UIHandler.instance.loopText;

        // A hit through the game's health path, as a bullet of `from` would deal it.
        static void Hit(Player p, float amount, Player from) =>
            p.data.healthHandler.CallTakeDamage(Vector2.up * amount, p.transform.position, null, from);

        static void Kill(Player p, Player from)
        {
            // Up to ten full-health hits are dealt, each followed by one frame so the game can
            // process the death. A player that survives all ten fails the assert rather than
            // hanging the test.
            for (int i = 0; i < 10 && !p.data.dead; i++) { Hit(p, p.data.maxHealth, from); Run(Host.Loader.Frame); }
            Assert.True(p.data.dead);
        }

        // The words the mode's HUD draws now: each pixel text's lit glyphs read back, left to right, through the typeface.
        static List<string> Hud()
        {
            // Glyph is private, so it is found by type and method name and called for each
            // character from '!' to 'Z'.
            MethodInfo glyph = AccessTools.Method(AccessTools.TypeByName("JaldaVia.Modes.PixelFont"), "Glyph");
            var chars = new Dictionary<Sprite, char>();
            // The map runs backwards, from sprite to character. Characters without a sprite are
            // skipped.
            for (char c = '!'; c <= 'Z'; c++) if (glyph.Invoke(null, new object[] { c }) is Sprite s) chars[s] = c;
            var words = new List<string>();
            // Only text objects directly under the mode HUD root are read, so pixel text elsewhere
            // is ignored.
            foreach (Transform text in UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.name == "CGC_Text" && t.parent != null && t.parent.name == "CGC_ModeHud"))
            {
                // Each glyph has its shadow first: the odd children are the glyphs.
                var lit = Enumerable.Range(0, text.childCount).Where(i => i % 2 == 1).Select(i => text.GetChild(i).GetComponent<SpriteRenderer>())
                    .Where(r => r.enabled && r.sprite != null).OrderBy(r => r.transform.position.x).ToList();
                var sb = new StringBuilder();
                for (int i = 0; i < lit.Count; i++)
                {
                    // Gaps become spaces: the distance between neighbouring glyphs is divided by a
                    // six-unit advance scaled by x scale, and one is subtracted. At scale 1,
                    // glyphs 12 apart give round(2)-1 = 1 space, and glyphs 6 apart give none.
                    if (i > 0) sb.Append(' ', (int)Math.Round((lit[i].transform.position.x - lit[i - 1].transform.position.x) / (6f * lit[i].transform.localScale.x)) - 1);
                    sb.Append(chars[lit[i].sprite]);
                }
                // A text whose glyphs are all hidden adds no empty word.
                if (sb.Length > 0) words.Add(sb.ToString());
            }
            return words;
        }

        // The boss bar's fill (the third bar the HUD lays out): its width follows the boss's health.
        static float BarFill()
        {
            // Takes the first active HUD root and fails if there is none.
            Transform hud = UnityEngine.Object.FindObjectsOfType<Transform>().First(t => t.name == "CGC_ModeHud");
            var bars = Enumerable.Range(0, hud.childCount).Select(hud.GetChild).Where(t => t.name == "CGC_HudBar").ToList();
            // Bars are taken in child order, and index 2 needs at least three of them. A hidden
            // fill reads as 0 rather than as its last scale.
            return bars[2].GetComponent<SpriteRenderer>().enabled ? bars[2].localScale.x : 0f;
        }

        [Fact]
        public void WavesBotComesThroughAPortalAndClearingTheWaveRecordsPicksAndStartsTheNext()
        {
            Start("Waves");
            bool portal = false;
            // The portal may vanish before the bot is alive, so the flag is OR-ed on every poll
            // and remembers having seen it.
            Assert.True(Until(() => (portal |= Seen("CGC_Portal")) && LiveBots().Length > 0, 20f));
            Player bot = LiveBots().Single();
            Assert.NotNull(bot.GetComponentInChildren<PlayerAI>());
            Assert.NotEqual(P0.teamID, bot.teamID);

            // Sets the card the human takes at the next pick, before the kill that ends wave 1.
            CardChoice.Picks[0] = "Mines";
            Kill(bot, P0);
            Assert.True(Until(() => Wave == 2 && LiveBots().Length > 0, 30f));
            // Clearing wave 1 records 1 as the best wave.
            Assert.Equal(1, Record("Best Wave"));
            Assert.True(Holds(P0, "Mines"));
        }

        [Fact]
        public void WavesLostAsksPlayAgainYesStartsOverAndNoGoesToTheMenu()
        {
            Start("Waves");
            Assert.True(Until(() => LiveBots().Length > 0, 20f));
            // The bot is credited with the kill.
            Kill(P0, LiveBots()[0]);
            Assert.True(Until(() => Prompt == "PLAY AGAIN?", 10f));
            // Yes (the default answer): a fresh game from wave 1, cards taken and picked anew.
            Assert.True(Until(() => LiveBots().Length > 0 && !P0.data.dead, 20f));
            // A single card means the old cards were removed and one new pick was made.
            Assert.Equal(1, Wave);
            Assert.Single(P0.data.currentCards);
            // A loss on wave 1 leaves the best wave at the zero the constructor set.
            Assert.Equal(0, Record("Best Wave"));

            // Answers the next popup with no. The answer must be queued before the kill that
            // brings up the prompt.
            PopUpHandler.Answers.Enqueue(false);
            Kill(P0, LiveBots()[0]);
            Assert.True(Until(() => Prompt == "PLAY AGAIN?", 10f));
            // A no ends the game and opens the menu with every bot removed.
            Assert.True(Until(() => !GameManager.instance.isPlaying, 5f));
            Assert.True(MainMenuHandler.instance.isOpen);
            Assert.Empty(Bots());
        }

        [Fact]
        public void WavesStalemateTurnsToOvertimeThatDrainsTheBotsUntilSomeoneIsHurt()
        {
            Start("Waves");
            // A bot that stands idle: nobody is hurt.
            Assert.True(Until(() => Idle() && LiveBots().Length > 0, 20f));
            Player bot = LiveBots()[0];
            float max = bot.data.maxHealth;
            // Forty seconds pass without harm on either side and the bot is untouched. Overtime
            // must then start draining it within ten more seconds.
            Run(40f);
            Assert.Equal(max, bot.data.health);
            Assert.True(Until(() => bot.data.health < max, 10f));
            Run(Host.Loader.Frame);
            Assert.Contains("OVERTIME", Hud());
            // Two seconds at 2.5 % every half second is four drains, roughly 90 % left. The range
            // allows for ticks falling at the edges.
            Run(2f);
            // 2.5 % of its health every half second.
            Assert.InRange(bot.data.health, max * 0.85f, max * 0.92f);

            // Damage to any player, here dealt by the bot, ends overtime. The bot then keeps its
            // health and the banner goes.
            Hit(P0, 10f, bot);
            Run(Host.Loader.Frame);
            float after = bot.data.health;
            Run(2f);
            Assert.Equal(after, bot.data.health);
            Assert.DoesNotContain("OVERTIME", Hud());
        }

        [Fact]
        public void WavesSendTheRestAsRoomFreesUpButNeverMoreThanTheCapAtOnce()
        {
            Start("Waves");
            // Wave n brings n bots, and all are killed to move on.
            for (int wave = 1; wave <= 2; wave++)
            {
                // Idle in the condition keeps freshly arrived bots from fighting back.
                Assert.True(Until(() => Idle() && Wave == wave && LiveBots().Length == wave, 30f));
                foreach (Player b in LiveBots()) Kill(b, P0);
            }
            // Wave 3 has three bots, two at a time.
            Assert.True(Until(() => Idle() && Wave == 3 && LiveBots().Length == 2, 30f));
            // Five more seconds with no third bot show that the cap of two holds.
            Run(5f);
            Assert.Equal(2, LiveBots().Length);
            Kill(LiveBots()[0], P0);
            // Freeing one place brings the third bot in.
            Assert.True(Until(() => Idle() && LiveBots().Length == 2, 5f));
            foreach (Player b in LiveBots()) Kill(b, P0);
            Assert.True(Until(() => Wave == 4, 30f));
            // Clearing wave 3 raises the best wave to 3.
            Assert.Equal(3, Record("Best Wave"));
        }

        [Fact]
        public void BossRushBossComesWithItsCardsEnragesAtAThirdAndItsFallBringsTheNext()
        {
            Start("Boss Rush");
            Assert.True(Until(() => Boss() != null, 20f));
            Player boss = Boss();
            Assert.True(Holds(boss, "Box Launcher") && Holds(boss, "Breakaway Armour") && Holds(boss, "Heavy Crown"));
            // This is the first boss's maximum health once it is scaled.
            Assert.Equal(350f, boss.data.maxHealth);

            Gun gun = boss.data.weaponHandler.gun;
            float attack = gun.attackSpeed;
            // Three hits of 20 % leave about 40 %, still above the enrage line at a third.
            for (int i = 0; i < 3; i++) { Hit(boss, boss.data.maxHealth * 0.2f, P0); Run(0.1f); }
            // At 40 % it is not enraged yet; at 30 % it is.
            Assert.InRange(boss.data.health / boss.data.maxHealth, 0.36f, 0.45f);
            Assert.Equal(attack, gun.attackSpeed);
            float speed = boss.data.stats.movementSpeed;
            // One more 10 % hit crosses a third. The attack time is then divided by 1.35 and
            // movement speed multiplied by 1.2, compared to three decimals.
            Hit(boss, boss.data.maxHealth * 0.1f, P0);
            Run(0.1f);
            Assert.Equal(attack / 1.35f, gun.attackSpeed, 3);
            Assert.Equal(speed * 1.2f, boss.data.stats.movementSpeed, 3);

            CardChoice.Picks[0] = "Mines";
            Kill(boss, P0);
            // Waits for a different Player, so the fallen boss's object does not count.
            Assert.True(Until(() => Boss() != null && Boss() != boss, 30f));
            Assert.True(Holds(Boss(), "Splitter Pods"));
            // Beating the first boss records 1 as the furthest boss.
            Assert.Equal(1, Record("Furthest Boss"));
            Assert.True(Holds(P0, "Mines"));
        }

        [Fact]
        public void BossRushLostOffersRetryAndYesBringsTheSameBossBackInFull()
        {
            Start("Boss Rush");
            Assert.True(Until(() => Boss() != null, 20f));
            Player boss = Boss();
            // Single throws unless the human holds exactly one card.
            string first = P0.data.currentCards.Single().cardName;
            // Hurting the boss first lets the full-health check after the retry show that it was
            // restored.
            Hit(boss, 50f, P0);
            Kill(P0, boss);
            Assert.True(Until(() => Prompt == "RETRY BOSS?", 10f));
            Assert.True(Until(() => Boss() != null && !P0.data.dead, 20f));
            Assert.True(Holds(Boss(), "Box Launcher"));
            Assert.Equal(Boss().data.maxHealth, Boss().data.health);
            // The human keeps the cards, picks none more, and nothing was beaten.
            Assert.Equal(first, P0.data.currentCards.Single().cardName);
            Assert.Equal(0, Record("Furthest Boss"));
        }

        [Fact]
        public void BossRushFullRunOfEightBossesAddsOneClear()
        {
            // Each boss and any minion are idled, then killed by the human.
            Start("Boss Rush");
            // Idle bots: the run is about the records, not the fights.
            for (int i = 0; i < 8; i++)
            {
                Assert.True(Until(() => Idle() && Boss() != null, 30f));
                // The fifth boss calls in a minion after six seconds; the boss's fall takes it down too.
                if (i == 4) Assert.True(Until(() => Idle() && LiveBots().Length == 2, 8f));
                Kill(Boss(), P0);
                // The next round waits until no live bots remain, the minion included.
                Assert.True(Until(() => LiveBots().Length == 0, 5f));
            }
            // Queues no for the prompt that follows the eighth boss, so the run ends there.
            PopUpHandler.Answers.Enqueue(false);
            Assert.True(Until(() => Prompt == "PLAY AGAIN?", 20f));
            Assert.Equal(8, Record("Furthest Boss"));
            // A full run of eight adds one clear to the zero the constructor set.
            Assert.Equal(1, Record("Boss Rush Clears"));
        }

        [Fact]
        public void CoopStartsOnlyWhenEveryHumanIsReadyAndReadyToggles()
        {
            // Two humans join without readying, and their seats are toggled one at a time.
            GameModeManager.SetGameMode("Waves");
            World.Join(); World.Join();
            CharacterSelectionInstance seat0 = CharacterSelectionInstance.Of(P0), seat1 = CharacterSelectionInstance.Of(P1);
            seat0.ReadyUp();
            Run(2f);
            Assert.True(seat0.isReady);
            Assert.False(GameManager.instance.isPlaying);
            // ReadyUp toggles, so a second call un-readies the seat.
            seat0.ReadyUp();
            Assert.False(seat0.isReady);
            seat1.ReadyUp();
            Run(2f);
            Assert.False(GameManager.instance.isPlaying);

            // The game starts within this call, as soon as both seats are ready.
            seat0.ReadyUp();
            Assert.True(GameManager.instance.isPlaying);
            Assert.True(Until(() => LiveBots().Length > 0, 20f));
            // Each human starts with one picked card.
            Assert.Single(P0.data.currentCards);
            Assert.Single(P1.data.currentCards);
        }

        [Fact]
        public void HudShowsTheWaveTitleBannerAndEnemiesLeft()
        {
            Start("Waves");
            // Wave 1 holds one enemy, so the counter uses the singular.
            Assert.True(Until(() => Hud().Contains("1 ENEMY LEFT"), 20f));
            Assert.Contains("WAVE 1", Hud());
            Assert.Contains("1 ENEMY", Hud());
            Kill(LiveBots()[0], P0);
            Assert.True(Until(() => Hud().Contains("2 ENEMIES LEFT") && LiveBots().Length == 2, 30f));
            Assert.Contains("WAVE 2", Hud());
            Kill(LiveBots()[0], P0);
            // A tenth of a second gives the counter time to update after the kill.
            Run(0.1f);
            Assert.Contains("1 ENEMY LEFT", Hud());
        }

        [Fact]
        public void HudShowsTheBossNameBannerAndAHealthBarThatFollowsIt()
        {
            Start("Boss Rush");
            Assert.True(Until(() => Boss() != null, 20f));
            Run(0.1f);
            Assert.Contains("THE FOREMAN", Hud());
            Assert.Contains("1/8", Hud());
            Assert.Contains("BOSS 1 OF 8", Hud());
            // The boss carries a visible aura sprite.
            Assert.Contains(Boss().GetComponentsInChildren<SpriteRenderer>(), r => r.name == "CGC_EnemyAura" && r.enabled && r.color.a > 0f);
            // The fill's x scale at full health is the reference, and later fills are compared as
            // a fraction of it.
            float full = BarFill();
            Assert.True(full > 0f);
            Hit(Boss(), Boss().data.maxHealth * 0.2f, P0);
            Run(0.1f);
            // The bar fraction matches the health fraction to two decimals, for example 0.8 after
            // a 20 % hit.
            Assert.Equal(Boss().data.health / Boss().data.maxHealth, BarFill() / full, 2);
        }
    }
}
