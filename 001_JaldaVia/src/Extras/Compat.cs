/*
 * Reads raw keyboard keys and mouse buttons without a compile-time dependency on the type that
 * provides them. The first read searches the loaded assemblies for UnityEngine.Input by name and
 * caches delegates to its GetKey(KeyCode) and GetMouseButton(int); every later read goes through
 * those cached delegates.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace JaldaVia.Extras
{
    // Reading raw keys.
    //
    // `UnityEngine.Input` is looked up among the loaded assemblies and bound once.
    // If it cannot be found, every read returns false and the game's own bindings
    // still work.
    internal static class Compat
    {
        private static Func<KeyCode, bool> _getKey;
        private static Func<int, bool> _getMouseButton;
        private static bool _resolved;

        private static void Resolve()
        {
            if (_resolved) return;
            // The flag is set before the search, so a lookup that fails or throws is never
            // retried, and later reads just see null delegates.
            _resolved = true;

            try
            {
                Type t = null;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // A missing type gives null because throwOnError is false; the catch covers an
                    // assembly that throws while being inspected, so the search moves on to the
                    // next one.
                    try { t = asm.GetType("UnityEngine.Input", false); } catch { t = null; }
                    if (t != null) break;
                }
                if (t == null)
                {
                    Plugin.Warn("Controls: UnityEngine.Input was not found; raw keyboard keys are unavailable, the game's own bindings still work.");
                    return;
                }

                // The exact parameter arrays pick the single-argument overloads. If only one of
                // them is found, only that read stays false and the other one still works.
                var key = t.GetMethod("GetKey", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(KeyCode) }, null);
                var mouse = t.GetMethod("GetMouseButton", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(int) }, null);
                if (key != null) _getKey = (Func<KeyCode, bool>)Delegate.CreateDelegate(typeof(Func<KeyCode, bool>), key);
                if (mouse != null) _getMouseButton = (Func<int, bool>)Delegate.CreateDelegate(typeof(Func<int, bool>), mouse);
                Plugin.Log("Controls: keyboard input resolved from " + t.Assembly.GetName().Name);
            }
            catch (Exception ex)
            {
                Plugin.Warn("Controls: could not bind UnityEngine.Input: " + ex.Message);
            }
        }

        /// <summary>
        /// Because of the &amp;&amp;, an unbound delegate gives false and is never called.
        /// </summary>
        internal static bool GetKey(KeyCode key) { Resolve(); return _getKey != null && _getKey(key); }
        internal static bool GetMouseButton(int button) { Resolve(); return _getMouseButton != null && _getMouseButton(button); }
    }
}
