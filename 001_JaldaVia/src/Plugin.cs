/*
 * Boots the Rounds mod under BepInEx. Awake binds the config values, adds the custom rarity and
 * applies Harmony patches one class at a time. Start builds every card and puts each finished
 * CardInfo in that card class's static Card field. It then adds a PerkWatcher component, registers
 * the Waves and Boss Rush modes and hooks game, point and round events. Those hooks reset the
 * mod's static per-player state through Guard, so nothing carries over between points, rounds or
 * games. Most steps sit in their own try blocks, so one failure is logged and the rest of loading
 * goes on.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.GameModes;
using UnityEngine;
using JaldaVia.Cards;
using JaldaVia.Extras;
using JaldaVia.Runtime;

namespace JaldaVia
{
    /// <summary>
    /// Only Unbound is a hard dependency. The other three are soft, so BepInEx loads this plugin
    /// even when they are absent. VeryRare handles a missing RarityLib by looking it up at runtime.
    /// </summary>
    [BepInDependency("com.willis.rounds.unbound")]
    [BepInDependency("pykess.rounds.plugins.moddingutils", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("pykess.rounds.plugins.cardchoicespawnuniquecardpatch", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("root.rarity.lib", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(ModId, ModName, Version)]
    [BepInProcess("Rounds.exe")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// ModId is also the Harmony instance id, so every patch this mod applies is tagged with
        /// it.
        /// </summary>
        public const string ModId = "com.telletix.rounds.jaldavia";
        public const string ModName = "Ratpack";
        public const string Version = "1.11.1";
        public const string ModInitials = "Ratpack";

        /// <summary>
        /// Set at the start of Awake. Log and Warn quietly drop messages while this is still null.
        /// </summary>
        public static Plugin Instance { get; private set; }

        /// <summary>
        /// The three record counters are stored under the "Records" config section. If binding
        /// throws, they stay null, so any reader has to allow for that.
        /// </summary>
        internal static ConfigEntry<int> BestWave;
        internal static ConfigEntry<int> BestBoss;
        internal static ConfigEntry<int> BossClears;

        private void Awake()
        {
            // Assigned before BindConfig and VeryRare.Register run, so warnings they raise through
            // Plugin.Warn reach the log.
            Instance = this;
            Logger.LogInfo("Ratpack " + Version + " loading");

            BindConfig();
            // Runs in Awake, which Unity calls before Start. The rarity is therefore added before
            // any card is built.
            VeryRare.Register();

            var harmony = new Harmony(ModId);
            // GetTypes throws ReflectionTypeLoadException when some types cannot load. The
            // exception's Types array keeps the types that did load and holds nulls for the rest,
            // which the loop skips.
            Type[] types;
            try { types = typeof(Plugin).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types; }

            foreach (var t in types)
            {
                if (t == null) continue;
                // Patching each class separately, rather than the whole assembly at once, means a
                // class whose patch fails is only logged and skipped. Every other class still gets
                // patched.
                try { harmony.CreateClassProcessor(t).Patch(); }
                catch (Exception e)
                {
                    Logger.LogWarning("Harmony skipped " + t.FullName + ": " + e.Message);
                }
            }
        }

        private void Start()
        {
            JaldaVia.Extras.Boot.OnStart(this);
            // Each call stores the built CardInfo through its callback. A card that fails to build
            // is logged inside BuildCard and does not stop the cards after it.
            BuildCard<LaserCard>(c => LaserCard.Card = c);
            BuildCard<MinesCard>(c => MinesCard.Card = c);
            BuildCard<HarpoonCard>(c => HarpoonCard.Card = c);
            BuildCard<SawbladeCard>(c => SawbladeCard.Card = c);
            BuildCard<LightningArcCard>(c => LightningArcCard.Card = c);
            BuildCard<GravityWellCard>(c => GravityWellCard.Card = c);
            BuildCard<SplitterPodsCard>(c => SplitterPodsCard.Card = c);
            BuildCard<RemoteChargesCard>(c => RemoteChargesCard.Card = c);
            BuildCard<RailgunCard>(c => RailgunCard.Card = c);
            BuildCard<ChargeCannonCard>(c => ChargeCannonCard.Card = c);
            BuildCard<BoxLauncherCard>(c => BoxLauncherCard.Card = c);
            BuildCard<ShockwaveCard>(c => ShockwaveCard.Card = c);
            BuildCard<BipolarCard>(c => BipolarCard.Card = c);
            BuildCard<BlackHoleRoundCard>(c => BlackHoleRoundCard.Card = c);
            BuildCard<BreakawayArmourCard>(c => BreakawayArmourCard.Card = c);
            BuildCard<DeadMansSwitchCard>(c => DeadMansSwitchCard.Card = c);
            BuildCard<PorcupineCard>(c => PorcupineCard.Card = c);
            BuildCard<BorrowedCoverCard>(c => BorrowedCoverCard.Card = c);
            BuildCard<EmergencyExitCard>(c => EmergencyExitCard.Card = c);
            BuildCard<CounterweightCard>(c => CounterweightCard.Card = c);
            BuildCard<PickpocketCard>(c => PickpocketCard.Card = c);
            BuildCard<EmergencyUnzipCard>(c => EmergencyUnzipCard.Card = c);
            BuildCard<MovingDayCard>(c => MovingDayCard.Card = c);
            BuildCard<ReloadRelayCard>(c => ReloadRelayCard.Card = c);
            BuildCard<HostileArchitectureCard>(c => HostileArchitectureCard.Card = c);
            BuildCard<HotPotatoCard>(c => HotPotatoCard.Card = c);
            BuildCard<ReversePickpocketCard>(c => ReversePickpocketCard.Card = c);
            BuildCard<FrictionlessCard>(c => FrictionlessCard.Card = c);
            BuildCard<PacemakerCard>(c => PacemakerCard.Card = c);
            BuildCard<UnfinishedBusinessCard>(c => UnfinishedBusinessCard.Card = c);
            BuildCard<HeavyCrownCard>(c => HeavyCrownCard.Card = c);
            BuildCard<KickflipCard>(c => KickflipCard.Card = c);
            BuildCard<BulletRiderCard>(c => BulletRiderCard.Card = c);
            BuildCard<ContactSportCard>(c => ContactSportCard.Card = c);
            BuildCard<KineticHammerCard>(c => KineticHammerCard.Card = c);
            BuildCard<PaintballCard>(c => PaintballCard.Card = c);
            BuildCard<BlackPowderCard>(c => BlackPowderCard.Card = c);
            BuildCard<WreckingBallCard>(c => WreckingBallCard.Card = c);
            BuildCard<FeatherfallCard>(c => FeatherfallCard.Card = c);
            BuildCard<SkatingRinkCard>(c => SkatingRinkCard.Card = c);
            BuildCard<PassengerCard>(c => PassengerCard.Card = c);
            BuildCard<HeadroomCard>(c => HeadroomCard.Card = c);
            BuildCard<LastWordCard>(c => LastWordCard.Card = c);
            BuildCard<VacuumChamberCard>(c => VacuumChamberCard.Card = c);
            BuildCard<StiltsCard>(c => StiltsCard.Card = c);
            BuildCard<CatapultCard>(c => CatapultCard.Card = c);
            BuildCard<HandshakeCard>(c => HandshakeCard.Card = c);
            BuildCard<PlungeCard>(c => PlungeCard.Card = c);
            BuildCard<KatanaCard>(c => KatanaCard.Card = c);

            // The watcher is attached to the plugin's own GameObject, so it lives as long as the
            // plugin does.
            gameObject.AddComponent<PerkWatcher>();

            RegisterModes();
            JaldaVia.Runtime.HammerFilter.Register();

            // All hook registrations share one try block. If one AddHook throws, every later
            // registration is skipped, including Bipolar.RegisterHooks.
            try
            {
                GameModeManager.AddHook(GameModeHooks.HookGameStart, ClearWorld);
                GameModeManager.AddHook(GameModeHooks.HookGameStart, OnGameStart);
                GameModeManager.AddHook(GameModeHooks.HookPointStart, OnPointStart);
                // "RoundStart" and "RoundEnd" are hooked by raw name, so the same resets also run
                // on those events, not just on point boundaries.
                GameModeManager.AddHook("RoundStart", OnPointStart);
                GameModeManager.AddHook(GameModeHooks.HookPointEnd, ClearWorld);
                GameModeManager.AddHook("RoundEnd", ClearWorld);
                Bipolar.RegisterHooks();
            }
            catch (Exception e) { Logger.LogError("Game mode hooks failed: " + e); }

            // A failure here only skips the credits entry and does not stop loading.
            try { Unbound.RegisterCredits("Ratpack", new[] { "Telletix" }, new string[] { }, new string[] { }); }
            catch (Exception e) { Logger.LogWarning("Credits skipped: " + e.Message); }

            // Visuals are prepared last, after the cards, modes and hooks are set up.
            JaldaVia.Presentation.Visuals.Prepare();
            JaldaVia.Presentation.Visuals.InstallGameplay();
        }

        private void RegisterModes()
        {
            // Each mode has its own try block, so if Waves fails to register, Boss Rush is still
            // added.
            try
            {
                GameModeManager.AddHandler<JaldaVia.Modes.GM_Waves>("Waves", new JaldaVia.Modes.WavesHandler());
            }
            catch (Exception e) { Logger.LogError("Waves mode failed: " + e); }

            try
            {
                GameModeManager.AddHandler<JaldaVia.Modes.GM_BossRush>("Boss Rush", new JaldaVia.Modes.BossRushHandler());
            }
            catch (Exception e) { Logger.LogError("Boss Rush mode failed: " + e); }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void BindConfig()
        {
            // Config is bound in three independent groups: records, controls and sound. An
            // exception in one group leaves the other groups' settings in place.
            try
            {
                BestWave = Config.Bind("Records", "Best Wave", 0, "Highest wave cleared in Waves.");
                BestBoss = Config.Bind("Records", "Furthest Boss", 0, "Most bosses beaten in one Boss Rush run.");
                BossClears = Config.Bind("Records", "Boss Rush Clears", 0, "Full Boss Rush clears.");
            }
            catch (Exception e) { Logger.LogWarning("Records skipped: " + e.Message); }

            try
            {
                // The configured string, for example the default "S, DownArrow", goes to ParseKeys
                // together with the field's current array. Whatever ParseKeys returns replaces
                // that field.
                Controls.CrouchKeys = Controls.ParseKeys(Config.Bind("Controls", "Crouch", "S, DownArrow",
                    "Keys for Plunge (dive), Catapult (hold), Skating Rink (brake), Featherfall (fold wings) and letting go of a ceiling.").Value, Controls.CrouchKeys);
                Controls.UpKeys = Controls.ParseKeys(Config.Bind("Controls", "Up", "W, UpArrow",
                    "Keys for Stilts (hold on the ground) and climbing walls with Headroom. While a card uses this key the game's jump on it is swallowed; Space still jumps.").Value, Controls.UpKeys);
                Controls.JumpKeys = Controls.ParseKeys(Config.Bind("Controls", "Jump", "Space",
                    "Jump key for Featherfall (hold in the air to glide), Bullet Rider (hold while firing) and jumping off a wall or ceiling.").Value, Controls.JumpKeys);
                Controls.LeftKeys = Controls.ParseKeys(Config.Bind("Controls", "Left", "A, LeftArrow",
                    "Steering left while gliding, skating or on a ceiling.").Value, Controls.LeftKeys);
                Controls.RightKeys = Controls.ParseKeys(Config.Bind("Controls", "Right", "D, RightArrow",
                    "Steering right while gliding, skating or on a ceiling.").Value, Controls.RightKeys);
                // Read once at load. Changing the config file later has no effect until the next
                // start.
                Controls.Debug = Config.Bind("Debug", "Log card activity", false,
                    "Writes a line to the BepInEx log whenever a movement card starts or stops doing something. Turn on if a card seems dead and send the log.").Value;
            }
            catch (Exception e) { Logger.LogWarning("Controls config skipped: " + e.Message); }

            try
            {
                // The value is clamped to 0 to 1. A configured 1.5 becomes 1 and -0.2 becomes 0.
                Sfx.Volume = Mathf.Clamp01(Config.Bind("Sound", "Volume", 0.5f,
                    "Loudness of this mod's own sound effects, 0 (silent) to 1. Game sounds (explosions, hits) follow the game's volume.").Value);
                Logger.LogInfo("Sound volume " + Sfx.Volume.ToString("0.00"));
            }
            catch (Exception e) { Logger.LogWarning("Config skipped: " + e.Message); }
        }

        /// <summary>
        /// Wraps CustomCard.BuildCard. The callback hands the finished CardInfo to store, then logs
        /// the card's name, or the type name if the card is null. Only exceptions thrown while
        /// CustomCard.BuildCard itself runs are caught here.
        /// </summary>
        private void BuildCard<T>(Action<CardInfo> store) where T : CustomCard
        {
            try
            {
                CustomCard.BuildCard<T>(c =>
                {
                    store(c);
                    Logger.LogInfo("Registered card: " + (c != null ? c.cardName : typeof(T).Name));
                });
            }
            catch (Exception e)
            {
                Logger.LogError("Could not build " + typeof(T).Name + ": " + e);
            }
        }

        /// <summary>
        /// Runs at game start, point end and round end. It clears hazards and resets perks, tricks,
        /// moves, arsenal, movement, Bipolar, gun controller, harpoon line and launched-box state.
        /// It finishes at once, so the game mode does not wait on it.
        /// </summary>
        private static IEnumerator ClearWorld(IGameModeHandler gm)
        {
            Guard.Hazards_ClearAll();
            Guard.Perks_ResetAll();
            Guard.Tricks_ResetAll();
            Guard.Moves_ResetAll();
            Guard.Arsenal_ResetAll();
            Guard.Movement_ResetAll();
            Guard.Bipolar_ClearAll();
            Guard.GunController_ResetAll();
            Guard.HarpoonLine_ResetAll();
            Guard.LaunchedBox_ClearAll();
            yield break;
        }

        /// <summary>
        /// Calls Bipolar.ClearAll directly rather than through Guard. At game start ClearWorld also
        /// clears Bipolar through Guard.
        /// </summary>
        private static IEnumerator OnGameStart(IGameModeHandler gm)
        {
            Bipolar.ClearAll();
            yield break;
        }

        /// <summary>
        /// Does the same resets as ClearWorld and then enforces magazines last. That ordering means
        /// magazines are set after the gun controller reset.
        /// </summary>
        private static IEnumerator OnPointStart(IGameModeHandler gm)
        {
            JaldaVia.Extras.Guard.Hazards_ClearAll();
            Guard.Perks_ResetAll();
            Guard.Tricks_ResetAll();
            Guard.Moves_ResetAll();
            Guard.Arsenal_ResetAll();
            Guard.Movement_ResetAll();
            Guard.Bipolar_ClearAll();
            Guard.GunController_ResetAll();
            Guard.HarpoonLine_ResetAll();
            Guard.LaunchedBox_ClearAll();
            JaldaVia.Extras.Guard.Loadout_EnforceMagazines();
            yield break;
        }

        internal static void Log(string message)
        {
            if (Instance != null) Instance.Logger.LogInfo(message);
        }

        internal static void Warn(string message)
        {
            if (Instance != null) Instance.Logger.LogWarning(message);
        }
    }
}
