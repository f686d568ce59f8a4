/*
 * Reads and rewrites a GunAmmo's private ammo count by cached reflection, and rebuilds the visible
 * rounds to match the new count. It also publishes the local player that an OutOfBoundsHandler is
 * handling during LateUpdate. AmmoBox looks up its members on first use. EdgeBouncePatch sets
 * Current in its Harmony prefix and clears it in both postfix and finalizer, so Current is
 * non-null only while that LateUpdate body runs.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace JaldaVia.Runtime
{
    // Bridges the game's internal ammo state (read and written by reflection) with vanilla
    // behaviours: refilled rounds re-appear in the ammo box instead of flying out of it.
    internal static class AmmoBox
    {
        private static FieldInfo _current;
        private static MethodInfo _setActive;
        private static bool _resolved;

        private static void Resolve()
        {
            if (_resolved) return;
            // The flag is set before the lookups, so a member that is not found stays null and is
            // never looked up again; every caller checks for that null instead.
            _resolved = true;
            _current = AccessTools.Field(typeof(GunAmmo), "currentAmmo");
            _setActive = AccessTools.Method(typeof(GunAmmo), "SetActiveBullets");
        }

        internal static int Current(GunAmmo ammo)
        {
            try
            {
                Resolve();
                // -1 is the result for a null GunAmmo, a missing field or any thrown exception, so
                // callers should treat a negative value as unknown.
                if (ammo == null || _current == null) return -1;
                return (int)_current.GetValue(ammo);
            }
            catch { return -1; }
        }

        internal static void Set(GunAmmo ammo, int value)
        {
            try
            {
                Resolve();
                if (ammo == null || _current == null) return;
                _current.SetValue(ammo, value);
                if (ammo.populate != null)
                {
                    var parent = ammo.populate.transform;
                    // Only active children of the populate object are destroyed, walking from the
                    // last index down; inactive children are kept. Then times gets the new count
                    // before DoPopulate runs.
                    for (int i = parent.childCount - 1; i >= 0; i--)
                        if (parent.GetChild(i).gameObject.activeSelf)
                            UnityEngine.Object.Destroy(parent.GetChild(i).gameObject);
                    ammo.populate.times = value;
                    ammo.populate.DoPopulate();
                }
                // Invoked only when the method was found; any failure in this redraw is logged
                // through Plugin.Warn instead of being thrown.
                _setActive?.Invoke(ammo, new object[] { false });
            }
            catch (Exception ex) { Plugin.Warn("Ammo redraw: " + ex.Message); }
        }
    }

    // Flags while the player is past a wall so the projectile can bounce back in.
    [HarmonyPatch(typeof(OutOfBoundsHandler), "LateUpdate")]
    internal static class EdgeBouncePatch
    {
        internal static Player Current;
        private static FieldInfo _out;
        private static FieldInfo _almost;
        private static FieldInfo _data;
        private static bool _resolved;

        private static void Prefix(OutOfBoundsHandler __instance)
        {
            // Cleared first so a player from an earlier handler's call cannot carry over when this
            // handler is not out of bounds.
            Current = null;
            try
            {
                if (!_resolved)
                {
                    _resolved = true;
                    _out = AccessTools.Field(typeof(OutOfBoundsHandler), "outOfBounds");
                    _almost = AccessTools.Field(typeof(OutOfBoundsHandler), "almostOutOfBounds");
                    _data = AccessTools.Field(typeof(OutOfBoundsHandler), "data");
                }
                bool oob = _out != null && _out.GetValue(__instance) is bool b && b;
                bool almost = _almost != null && _almost.GetValue(__instance) is bool c && c;
                if (!oob && !almost) return;
                if (_data == null) return;
                // Current is set only when the handler's data exists, has a player, and
                // Util.IsMine accepts that player.
                if (!(_data.GetValue(__instance) is CharacterData data) || data == null || data.player == null) return;
                if (Util.IsMine(data.player)) Current = data.player;
            }
            catch { Current = null; }
        }

        private static void Postfix() { Current = null; }

        /// <summary>
        /// Returning the caught exception lets Harmony rethrow it unchanged, and Current is still
        /// cleared on the failing path.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            Current = null;
            return __exception;
        }
    }
}
