// Stand-in for UnityEngine's player loop, coroutines, Time and Debug, so the plug-ins run without the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    // The frame loop that the host and the tests drive (stand-in-only).
    public static class Engine
    {
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Collider2D> colliders = new List<Collider2D>();
        internal static readonly List<Rigidbody2D> bodies = new List<Rigidbody2D>();
        internal static readonly List<Camera> cameras = new List<Camera>();
        internal static readonly List<Coroutine> routines = new List<Coroutine>();
        static readonly List<(Object obj, float due)> delayed = new List<(Object, float)>();
        static readonly List<Object> pending = new List<Object>();
        static readonly Dictionary<(Type, string, int), MethodInfo> methods = new Dictionary<(Type, string, int), MethodInfo>();

        public static void Step(float dt)
        {
            if (dt < 0f) dt = 0f;
            Time.Advance(dt);
            Purge();
            try
            {
                // FixedUpdate and one physics simulation run exactly once per step here, with
                // fixedDeltaTime equal to that step's scaled delta. Unity instead keeps
                // fixedDeltaTime at its set value and runs FixedUpdate zero or more times per
                // frame to catch up with game time. A step at timeScale 0 skips both.
                if (Time.timeScale > 0f)
                {
                    Time.inFixed = true;
                    Each("FixedUpdate");
                    Physics2D.Simulate(Time.fixedDeltaTime);
                    Time.inFixed = false;
                }
                Each("Update");
                Resume();
                Each("LateUpdate");
                FlushDestroys(); RunAfterFrame();
            }
            finally { Time.inFixed = false; }
        }

        public static void Reset()
        {
            foreach (var g in gameObjects.ToArray()) if (!g.destroyed && g.transform.par == null) DestroyNow(g);
            foreach (var g in gameObjects.ToArray()) if (!g.destroyed) DestroyNow(g);
            gameObjects.Clear(); behaviours.Clear(); colliders.Clear(); bodies.Clear(); cameras.Clear();
            routines.Clear(); delayed.Clear(); pending.Clear(); after.Clear();
            Time.Reset(); Input.Reset(); Physics2D.Reset(); SceneManagement.SceneManager.Reset();
        }

        static readonly List<Action> after = new List<Action>();
        internal static void AfterFrame(Action a) => after.Add(a);
        static void RunAfterFrame()
        {
            var list = after.ToArray(); after.Clear();
            foreach (var a in list) try { a(); } catch (Exception e) { Debug.LogException(e); }
        }

        internal static void Track(Component c)
        {
            if (c is MonoBehaviour mb) behaviours.Add(mb);
            else if (c is Collider2D col) colliders.Add(col);
            else if (c is Rigidbody2D rb) bodies.Add(rb);
            else if (c is Camera cam) cameras.Add(cam);
        }

        static void Purge()
        {
            gameObjects.RemoveAll(g => g.destroyed); behaviours.RemoveAll(b => b.destroyed); colliders.RemoveAll(c => c.destroyed);
            bodies.RemoveAll(b => b.destroyed); cameras.RemoveAll(c => c.destroyed); routines.RemoveAll(r => r.done);
        }

        static void Each(string message)
        {
            foreach (var mb in behaviours.ToArray())
            {
                if (!mb.isActiveAndEnabled) continue;
                if (!mb.started) { mb.started = true; Call(mb, "Start", true); if (!mb.isActiveAndEnabled) continue; }
                Call(mb, message, false);
            }
        }

        internal static MethodInfo FindMethod(Type t, string name, int args)
        {
            if (methods.TryGetValue((t, name, args), out var m)) return m;
            for (Type c = t; c != null && c != typeof(MonoBehaviour) && c != typeof(object) && m == null; c = c.BaseType)
                m = c.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                     .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args && !x.ContainsGenericParameters);
            return methods[(t, name, args)] = m;
        }

        static void Call(MonoBehaviour mb, string message, bool routine, object arg = null)
        {
            var m = FindMethod(mb.GetType(), message, arg == null ? 0 : 1);
            if (m == null) return;
            try
            {
                object r = m.Invoke(mb, arg == null ? null : new[] { arg });
                if (routine && r is IEnumerator e) StartRoutine(mb, e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void Wake(Component c)
        {
            if (c.awoken || c.destroyed) return;
            c.awoken = true;
            if (c is MonoBehaviour mb) Call(mb, "Awake", false);
        }
        internal static void Enable(Component c)
        {
            if (c.destroyed || !c.awoken || (c is Behaviour b && !b.m_Enabled)) return;
            c.EngineEnable();
            if (c is MonoBehaviour mb) Call(mb, "OnEnable", false);
        }
        internal static void Disable(Component c)
        {
            if (!c.awoken || (c is Behaviour b && !b.m_Enabled)) return;
            c.EngineDisable();
            if (c is MonoBehaviour mb) Call(mb, "OnDisable", false);
        }

        // Runs change (activation or re-parenting) and then the OnEnable/OnDisable of every object whose activeInHierarchy flipped.
        internal static void ChangeActive(GameObject g, Action change)
        {
            var sub = g.Descend(true).ToList();
            var was = sub.Select(x => x.activeInHierarchy).ToList();
            change();
            for (int i = 0; i < sub.Count; i++)
            {
                var x = sub[i]; bool now = x.activeInHierarchy;
                if (now == was[i] || x.destroyed) continue;
                foreach (var c in x.comps.ToArray())
                {
                    if (now) { Wake(c); Enable(c); }
                    else { Disable(c); StopFor(c); }
                }
            }
        }
        static void StopFor(Component c)
        {
            foreach (var r in routines) if (r.mb == c) r.done = true;
        }

        internal static IEnumerable<Object> Find(Type t, bool includeInactive)
        {
            foreach (var g in gameObjects.ToArray())
            {
                if (g.destroyed || (!includeInactive && !g.activeInHierarchy)) continue;
                if (t.IsInstanceOfType(g)) yield return g;
                foreach (var c in g.comps.ToArray()) if (!c.destroyed && t.IsInstanceOfType(c)) yield return c;
            }
        }

        internal static void ScheduleDestroy(Object o, float t)
        {
            if (o is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            if (t > 0f) delayed.Add((o, Time.time + t));
            else if (!pending.Contains(o)) pending.Add(o);
        }
        static void FlushDestroys()
        {
            for (int i = delayed.Count - 1; i >= 0; i--)
                if (Time.time >= delayed[i].due) { if (!pending.Contains(delayed[i].obj)) pending.Add(delayed[i].obj); delayed.RemoveAt(i); }
            for (int guard = 0; pending.Count > 0 && guard < 1000; guard++)
            {
                var batch = pending.ToArray(); pending.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object o)
        {
            if (o == null || o.destroyed || o.destroying) return;
            o.destroying = true;
            if (o is GameObject g)
            {
                var sub = g.Descend(true).ToList();
                foreach (var x in sub) if (x.activeInHierarchy) foreach (var c in x.comps.ToArray()) if (!c.destroyed) Disable(c);
                foreach (var x in sub) foreach (var c in x.comps.ToArray()) if (!c.destroyed) Gone(c);
                foreach (var x in sub) x.destroyed = true;
                g.transform.par?.kids.Remove(g.transform);
            }
            else if (o is Component c)
            {
                if (c.go != null && c.go.activeInHierarchy) Disable(c);
                Gone(c);
                c.go?.comps.Remove(c);
            }
            o.destroyed = true;
            delayed.RemoveAll(d => ReferenceEquals(d.obj, o));
        }
        static void Gone(Component c)
        {
            c.destroying = true;
            if (c.awoken)
            {
                c.EngineDestroy();
                if (c is MonoBehaviour mb) Call(mb, "OnDestroy", false);
            }
            StopFor(c);
            c.destroyed = true;
        }

        // Coroutines: a stack of enumerators per coroutine, so a yielded IEnumerator runs nested.
        internal static Coroutine StartRoutine(MonoBehaviour mb, IEnumerator e)
        {
            if (e == null) { Debug.LogError("StartCoroutine: routine is null"); return null; }
            if (!Object.Alive(mb) || !mb.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + mb?.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { mb = mb };
            co.stack.Push(e);
            routines.Add(co);
            Run(co);
            return co;
        }
        internal static void StopRoutines(MonoBehaviour mb)
        {
            foreach (var r in routines)
                if (r.mb == mb) r.done = true;
        }
        static void Run(Coroutine co)
        {
            while (!co.done)
            {
                if (co.stack.Count == 0) { co.done = true; return; }
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); more = false; }
                if (co.done) return;
                if (!more) { co.stack.Pop(); continue; }
                object cur = top.Current;
                if (cur is IEnumerator inner) { co.stack.Push(inner); continue; }
                co.wait = cur; co.frame = Time.frameCount;
                if (cur is WaitForSeconds w) co.until = Time.time + w.m_Seconds;
                return;
            }
        }
        static void Resume()
        {
            foreach (var co in routines.ToArray())
            {
                if (co.done) continue;
                if (!Object.Alive(co.mb) || !co.mb.gameObject.activeInHierarchy) { co.done = true; continue; }
                bool ready;
                switch (co.wait)
                {
                    case Coroutine other: ready = other.done; break;
                    case WaitForSeconds _: ready = co.frame < Time.frameCount && Time.time >= co.until; break;
                    default: ready = co.frame < Time.frameCount; break;
                }
                if (ready) Run(co);
            }
        }

    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour mb;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait; internal int frame; internal float until; internal bool done;
    }
    public sealed class WaitForSeconds : YieldInstruction { internal float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        public float waitTime; float until = -1f;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0f) until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < until) return true;
                until = -1f; return false;
            }
        }
        public override void Reset() { until = -1f; }
    }

    public static class Time
    {
        static float t, dt, udt, ut, fdt = 0.02f, scale = 1f, real;
        static int frames;
        internal static bool inFixed;
        public static float time => t;
        public static float deltaTime => inFixed ? fdt : dt;
        public static float fixedDeltaTime { get => fdt; set => fdt = value; }
        public static float unscaledTime => ut;
        public static float unscaledDeltaTime => udt;
        /// <summary>
        /// Real time here is only the sum of the steps given to Engine.Step, so
        /// WaitForSecondsRealtime waits on stepped time. In Unity, realtimeSinceStartup follows the
        /// wall clock.
        /// </summary>
        public static float realtimeSinceStartup => real;
        public static int frameCount => frames;
        public static float timeScale { get => scale; set => scale = value < 0f ? 0f : value; }
        internal static void Advance(float step)
        {
            frames++; udt = step; ut += step; real += step;
            // Setting fdt from the frame delta discards any fixedDeltaTime a plug-in assigned. In
            // Unity, the assigned value stays until it is changed again.
            dt = step * scale; t += dt; fdt = dt;
        }
        // The clock runs on across a cleared world, as it does through one game session.
        internal static void Reset() { dt = udt = 0f; fdt = 0.02f; scale = 1f; inFixed = false; }
    }

    public static class Debug
    {
        static void Write(string level, object m) => Console.WriteLine("[" + level + ": Unity Log] " + m);
        public static void Log(object message) => Write("Info   ", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error  ", message);
        public static void LogException(Exception e) => Write("Error  ", e);
    }

    public static class Screen
    {
        /// <summary>
        /// Screen size is fixed at 1920×1080 in this stub; Unity reports the actual window or
        /// display resolution.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Resources
    {
        /// <summary>
        /// Only GameObjects in the engine's list and their components are found here. Unity also
        /// returns loaded assets that sit in no scene, such as prefabs and clips.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.Find(typeof(T), true).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Engine.Find(type, true).ToArray();
    }
}
