/*
 * Tests that starting the game world loads the plug-in correctly, reading what it prints to the
 * console, the config file it writes and the game state it leaves. StartLogged runs NewWorld while
 * capturing console output, and the three tests check different results of that start. They all
 * share the config file on disk. SettingsAreReadAtTheNextStart edits that file before a fresh
 * start and always puts the original text back.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Host;
using UnboundLib.GameModes;
using Xunit;

namespace JaldaVia.Tests
{
    public class StartTests : GameTest
    {
        static readonly string ConfigFile = Path.Combine("BepInEx", "config", JaldaVia.Plugin.ModId + ".cfg");

        static string StartLogged()
        {
            // The original writer is kept so the finally can restore it; if NewWorld throws,
            // console output still goes back to where it was.
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try { NewWorld(); }
            finally { Console.SetOut(console); }
            return log.ToString();
        }

        /// <summary>
        /// Reads a field by type and field name through Harmony's Traverse, so these tests need no
        /// compile-time reference to those runtime types.
        /// </summary>
        static object Internal(string type, string field) => Traverse.Create(AccessTools.TypeByName(type)).Field(field).GetValue();

        [Fact]
        public void AwakeBindsConfigRegistersVeryRareAndPatchesTheGame()
        {
            string log = StartLogged();
            Assert.Contains("Ratpack 1.11.1 loading", log);
            Assert.DoesNotContain("Harmony skipped", log);
            string cfg = File.ReadAllText(ConfigFile);
            foreach (string key in new[] { "[Records]", "Best Wave", "[Controls]", "Crouch", "[Debug]", "[Sound]", "Volume" })
                Assert.Contains(key, cfg);
            // The rarities are compared as ints, so "Very Rare" must be registered with a value
            // above the built-in Rare.
            Assert.True((int)RarityLib.Utils.RarityUtils.GetRarity("Very Rare") > (int)CardInfo.Rarity.Rare);
            Assert.Contains(JaldaVia.Plugin.ModId, Harmony.GetPatchInfo(AccessTools.Method(typeof(HealthHandler), "DoDamage")).Owners);
        }

        [Fact]
        public void StartBuildsSixtyCardsTheModesAndTheSecondPlugin()
        {
            string log = StartLogged();
            Assert.DoesNotContain("Could not build", log);
            // "Let It Ride" is left out of the count of 60 and checked separately on its own.
            CardInfo[] ours = CardChoice.instance.cards.Where(c => c.cardName != "Let It Ride").ToArray();
            Assert.Equal(60, ours.Length);
            Assert.Contains(CardChoice.instance.cards, c => c.cardName == "Let It Ride");
            CardInfo laser = ours.Single(c => c.cardName == "Laser");
            Assert.Equal(RarityLib.Utils.RarityUtils.GetRarity("Very Rare"), laser.rarity);
            Assert.NotEmpty(laser.cardStats);
            Assert.All(ours, c => Assert.False(string.IsNullOrEmpty(c.cardDestription)));
            GameModeManager.SetGameMode("Waves");
            Assert.Equal("Waves", GameModeManager.CurrentHandlerID);
            GameModeManager.SetGameMode("Boss Rush");
            Assert.Equal("Boss Rush", GameModeManager.CurrentHandlerID);
        }

        [Fact]
        public void SettingsAreReadAtTheNextStart()
        {
            string cfg = File.ReadAllText(ConfigFile);
            try
            {
                // The edits give Crouch a valid new binding, give Up a key name that can't be
                // parsed, and set Volume above 1.
                File.WriteAllText(ConfigFile, cfg.Replace("Crouch = S, DownArrow", "Crouch = H, LeftShift")
                    .Replace("Up = W, UpArrow", "Up = Nonsense").Replace("Volume = 0.5", "Volume = 2"));
                string log = StartLogged();
                Assert.Equal(new[] { UnityEngine.KeyCode.H, UnityEngine.KeyCode.LeftShift }, Internal("JaldaVia.Runtime.Controls", "CrouchKeys"));
                Assert.Contains("unknown key 'Nonsense'", log);
                Assert.Equal(new[] { UnityEngine.KeyCode.W, UnityEngine.KeyCode.UpArrow }, Internal("JaldaVia.Runtime.Controls", "UpKeys"));
                Assert.Equal(1f, Internal("JaldaVia.Runtime.Sfx", "Volume"));
            }
            finally { File.WriteAllText(ConfigFile, cfg); }
        }
    }
}
