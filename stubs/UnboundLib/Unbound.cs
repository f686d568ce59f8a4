// Stand-in for UnboundLib's core (Unbound, NetworkingManager, RPC attribute), so the plug-ins run without it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;
using UnboundLib.Networking;

namespace UnboundLib.Networking
{
    /// <summary>Marks a public static method that NetworkingManager.RPC may call by name.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class UnboundRPC : Attribute { }
}

namespace UnboundLib
{
    public class Unbound : MonoBehaviour
    {
        static Unbound _instance;
        /// <summary>Mods registered for the credits screen: mod name → authors.</summary>
        public static readonly Dictionary<string, string[]> Credits = new Dictionary<string, string[]>();

        /// <summary>A hidden object that runs the library's coroutines; remade if the world was cleared.</summary>
        public static Unbound Instance
        {
            get
            {
                if (_instance == null)
                {
                    var go = new GameObject("Unbound");
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<Unbound>();
                }
                return _instance;
            }
        }

        public static void RegisterCredits(string modName, string[] credits = null, string[] linkTexts = null, string[] linkURLs = null)
        {
            Credits[modName] = credits ?? new string[0];
            Console.WriteLine("[Info   :UnboundLib] Credits: " + modName + " by " + string.Join(", ", Credits[modName]));
        }

        /// <summary>
        /// Stand-in: clears the libraries' static state (game-mode hooks and handlers, card validation functions,
        /// photon views, loaded plug-in infos, credits) for a fresh world. World.Create calls it.
        /// </summary>
        public static void ResetLibraries()
        {
            GameModes.GameModeManager.ResetAll();
            ModdingUtils.Utils.Cards.instance.ResetAll();
            Photon.Pun.PhotonView.ResetAll();
            BepInEx.Bootstrap.Chainloader.PluginInfos.Clear();
            Credits.Clear();
            _instance = null;
        }

        /// <summary>A short message box; here a console line.</summary>
        public static void BuildInfoPopup(string message) => Console.WriteLine("[Info   :UnboundLib] Popup: " + message);
    }

    public static class NetworkingManager
    {
        static MethodInfo Find(Type type, string methodName, object[] data)
        {
            MethodInfo best = null;
            foreach (MethodInfo m in type.GetMethods())
            {
                if (!m.IsStatic) continue;
                var attr = m.GetCustomAttribute<UnboundRPC>();
                if (attr == null || m.Name != methodName) continue;
                if (m.GetParameters().Length == data.Length) return m;
                best ??= m;
            }
            return best;
        }

        /// <summary>Sends to everybody; offline that is only here, so the [UnboundRPC] method runs now.</summary>
        public static void RPC(Type targetType, string methodName, params object[] data)
        {
            data ??= new object[0];
            MethodInfo m = Find(targetType, methodName, data);
            if (m == null)
            {
                Console.WriteLine("[Warning:UnboundLib] No [UnboundRPC] " + targetType.Name + "." + methodName);
                return;
            }
            try { m.Invoke(null, data); }
            catch (TargetInvocationException e) when (e.InnerException != null) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        /// <summary>Sends to the other clients: offline there are none, so nothing runs.</summary>
        public static void RPC_Others(Type targetType, string methodName, params object[] data) { }
    }
}
