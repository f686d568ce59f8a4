/*
 * BepInEx loads this plugin only in the named process and after the three hard dependencies. Awake
 * stores the instance that Log and Warn route through, Start registers the card, and Update runs
 * Machine.Tick and the confetti every frame, passing any exception to Machine.Complain. Disabling,
 * destroying and quitting all call Visuals.ResetRide.
 */
using BepInEx;
using JaldaVia.Presentation;
using UnityEngine;
using UnboundLib.Cards;

namespace LetItRide
{
    [BepInDependency("com.willis.rounds.unbound", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("pykess.rounds.plugins.moddingutils", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.telletix.rounds.jaldavia", BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin(Id, "Let It Ride", Version)]
    [BepInProcess("Rounds.exe")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Id = "com.telletix.rounds.letitride";
        public const string Version = "1.1.0";

        /// <summary>
        /// Log and Warn drop their messages while this is null.
        /// </summary>
        internal static Plugin Instance;

        private void Awake()
        {
            Instance = this;
            Logger.LogInfo("Let It Ride " + Version + " loading");
        }

        private void Start()
        {
            try
            {
                // The callback receives the built CardInfo, which is stored on LetItRideCard.Card.
                CustomCard.BuildCard<LetItRideCard>(c =>
                {
                    LetItRideCard.Card = c;
                    Log("Registered card: Let It Ride");
                });
            }
            catch (System.Exception e)
            {
                Warn("Could not build the card: " + e.Message);
            }
        }

        private void Update()
        {
            try
            {
                Machine.Tick();
                // Frame time is capped at 0.05 s so a long frame cannot move confetti far in one
                // step.
                Draw.Tick(Mathf.Min(Time.deltaTime, 0.05f));
            }
            catch (System.Exception e)
            {
                Machine.Complain(e);
            }
        }

        internal static void Log(string message)
        {
            if (Instance != null)
            {
                Instance.Logger.LogInfo(message);
            }
        }

        internal static void Warn(string message)
        {
            if (Instance != null)
            {
                Instance.Logger.LogWarning(message);
            }
        }

        private void OnDisable()
        {
            Visuals.ResetRide();
        }

        private void OnDestroy()
        {
            Visuals.ResetRide();
        }

        private void OnApplicationQuit()
        {
            Visuals.ResetRide();
        }
    }
}
