using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using HarmonyLib;

namespace JaldaVia.Runtime
{
    /// <summary>
    /// Reads and writes a player's horizontal velocity. PlayerVelocity stores it in 'velocity' (a Vector2
    /// in recent versions, a Vector3 in older ones), resolved here so nothing depends on the field type.
    /// </summary>
    internal static class Motion
    {
        static FieldInfo _vel;
        static bool _resolved;

        /// <summary>
        /// The lookup runs once even when it fails, so the warning appears once and null is cached.
        /// </summary>
        static FieldInfo Field()
        {
            if (!_resolved)
            {
                _resolved = true;
                _vel = AccessTools.Field(typeof(PlayerVelocity), "velocity");
                if (_vel == null) Plugin.Warn("Motion: PlayerVelocity.velocity not found; movement cards will not work.");
            }
            return _vel;
        }

        static FieldInfo _since;
        static bool _sinceResolved;
        static FieldInfo _simulated;
        static bool _simResolved;
        static MethodInfo _addForce;
        static bool _addResolved;

        static MethodInfo AddForce()
        {
            if (!_addResolved)
            {
                _addResolved = true;
                // The (Vector2, ForceMode2D) overload is preferred, then the Vector2 one.
                _addForce = AccessTools.Method(typeof(PlayerVelocity), "AddForce", new System.Type[] { typeof(Vector2), typeof(ForceMode2D) });
                if (_addForce == null) _addForce = AccessTools.Method(typeof(PlayerVelocity), "AddForce", new System.Type[] { typeof(Vector2) });
                if (_addForce == null) Plugin.Warn("Motion: PlayerVelocity.AddForce not found; writing velocity directly.");
            }
            return _addForce;
        }

        /// <summary>
        /// Per-player impulse-to-velocity ratio; ResetAll clears it.
        /// </summary>
        static readonly Dictionary<int, float> Scale = new Dictionary<int, float>();

        internal static void Stop(Player p) { SetVelocity(p, Vector2.zero); }

        internal static Vector2 Velocity(Player p)
        {
            try
            {
                // Zero whenever the player, its velocity component or the field is missing.
                if (p == null || p.data == null || p.data.playerVel == null || Field() == null) return Vector2.zero;
                object v = _vel.GetValue(p.data.playerVel);
                if (v is Vector2) return (Vector2)v;
                // A Vector3 field loses its z.
                if (v is Vector3) return (Vector3)v;
            }
            catch { }
            return Vector2.zero;
        }

        static void Write(PlayerVelocity pv, Vector2 v)
        {
            // Fields of any other type are left untouched.
            if (_vel.FieldType == typeof(Vector2)) _vel.SetValue(pv, v);
            else if (_vel.FieldType == typeof(Vector3)) _vel.SetValue(pv, (Vector3)v);
        }

        /// <summary>
        /// Needs AddForce to be non-null. The overload is chosen by parameter count.
        /// </summary>
        static void Impulse(PlayerVelocity pv, Vector2 force)
        {
            var m = AddForce();
            if (m.GetParameters().Length == 2) m.Invoke(pv, new object[] { force, ForceMode2D.Impulse });
            else m.Invoke(pv, new object[] { force });
        }

        // How much of a modest impulse actually appears in the velocity field after the owner
        // reads it for movement and writes it back. Measured once, a component at a time, because
        // the scaling is the same in both directions. Zero means the field does not follow
        // AddForce at all, and AddForce cannot be used for that player.
        static float ScaleFor(Player p, PlayerVelocity pv)
        {
            float s;
            if (Scale.TryGetValue(p.playerID, out s)) return s;
            s = 0f;
            try
            {
                // Push right, read, push left to undo, then write the old value back to clear any
                // residue. If a unit impulse raises x from 3 to 3.5, s = 0.5, and a change of 4 is
                // later sent as an impulse of 8.
                var before = Velocity(p);
                Impulse(pv, Vector2.right);
                var after = Velocity(p);
                Impulse(pv, Vector2.left);
                s = after.x - before.x;
                Write(pv, before);
            }
            catch { s = 0f; }
            // A negative or tiny ratio counts as not following AddForce.
            if (float.IsNaN(s) || float.IsInfinity(s) || s <= 1e-6f)
            {
                s = 0f;
                // When velocity is not simulated at all, the result is not cached,
                // so it is measured again once simulation resumes.
                if (!Simulated(p)) return 0f;
                Plugin.Log("Motion: AddForce does not move the velocity field for player " + p.playerID + "; writing it directly.");
            }
            // Cached even when zero, so a simulated player that ignores AddForce is measured only
            // once.
            Scale[p.playerID] = s;
            return s;
        }

        internal static void ResetAll() { Scale.Clear(); }

        internal static void SetVelocity(Player p, Vector2 v)
        {
            try
            {
                if (p == null || p.data == null || p.data.playerVel == null || Field() == null) return;
                var pv = p.data.playerVel;
                if (float.IsNaN(v.x) || float.IsNaN(v.y)) return;

                var current = Velocity(p);
                var change = v - current;
                // A negligible change is skipped, which also avoids triggering a measurement.
                if (change.sqrMagnitude < 1e-8f) return;

                // Spent through the velocity system the owner reads every frame, so it is
                // combined with his own motion instead of replacing it the next frame. Measured
                // first, because that system may not put an impulse into the field at all.
                float scale = AddForce() != null ? ScaleFor(p, pv) : 0f;
                if (scale > 0f)
                {
                    Impulse(pv, change / scale);
                    // If the impulse misses the target by more than 0.1 units/s, the field is
                    // written directly.
                    if ((Velocity(p) - v).sqrMagnitude > 0.01f) Write(pv, v);
                    return;
                }

                Write(pv, v);
            }
            catch
            {
                // Any failure falls back to writing the field directly.
                try { Write(p.data.playerVel, v); } catch { }
            }
        }

        internal static void AddVelocity(Player p, Vector2 dv) { SetVelocity(p, Velocity(p) + dv); }

        internal static bool Simulated(Player p)
        {
            try
            {
                if (p == null || p.data == null || p.data.playerVel == null) return false;
                if (!_simResolved) { _simResolved = true; _simulated = AccessTools.Field(typeof(PlayerVelocity), "simulated"); }
                // A missing field is treated as simulated.
                if (_simulated == null) return true;
                return (bool)_simulated.GetValue(p.data.playerVel);
            }
            catch { return true; }
        }

        // While grounded the owner overwrites horizontal velocity, which is what pins players
        // to walls. Resetting the grounded timer hands the velocity field over for a few frames,
        // so a horizontal change is not undone right away.
        internal static void Grounded(Player p)
        {
            try
            {
                if (p == null || p.data == null) return;
                if (!_sinceResolved) { _sinceResolved = true; _since = AccessTools.Field(typeof(CharacterData), "sinceGrounded"); }
                // Written only when the field is a float.
                if (_since != null && _since.FieldType == typeof(float)) _since.SetValue(p.data, 0f);
            }
            catch { }
        }

        /// <summary>Puts a player exactly at a point, for effects that place a body rather than push it.</summary>
        internal static void Place(Player p, Vector2 at)
        {
            // Keeps the player's z.
            try { if (p != null) p.transform.position = new Vector3(at.x, at.y, p.transform.position.z); }
            catch { }
        }
    }
}
