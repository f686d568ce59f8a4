/*
 * Draws battle effects each frame and plays a soundtrack kept on the beat, reaching engine and
 * game types mostly through cached reflection instead of compile-time references. These effects
 * cover players, portals, disco balls, slot machines, projectiles and enchanted objects.
 * BeginFrame and Tick are driven from outside once per frame, and the public hooks (Feedback,
 * Enchant, SpellProjectile, PortalBurst, the door hooks and others) push events into the lists
 * that Tick later draws. Each visual piece asks Shape for a sprite by a string key, so sprites are
 * reused across ticks, hidden on ticks that skip them and destroyed after long disuse. All timing
 * counts from an epoch set when a battle starts, so beat pulses, arrow spawn times and the music
 * position stay in step. Reset tears down the drawn sprites, sounds and queued events when the
 * battle ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace JaldaVia.Presentation {
public static class Visuals {
    /// <summary>
    /// DeclaredOnly limits each lookup to one type, so Member and C walk the BaseType chain
    /// themselves to find inherited fields, properties and methods, including non-public ones.
    /// </summary>
    const BindingFlags BF = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static |
        BindingFlags.Instance | BindingFlags.DeclaredOnly;
    /// <summary>
    /// Reflection caches live for the whole process. Types are keyed by full name, members by
    /// "TypeFullName/member", and methods by that plus the runtime types of the arguments.
    /// </summary>
    static Dictionary<string, Type> types = new Dictionary<string, Type>();
    static Dictionary<string, MemberInfo> members = new Dictionary<string, MemberInfo>();
    static Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();
    /// <summary>
    /// Rebuilt at the start of every drawn tick in Tick before any drawing runs, so SlotSymbol can
    /// use it as a ready colour.
    /// </summary>
    static object White = null;
    /// <summary>
    /// Small 2D vector for layout math, kept separate from the engine's vector types so arithmetic
    /// needs no reflection; it is converted with V3 only when written to a transform.
    /// </summary>
    struct Pt {
        public float x, y;
        public Pt(float a, float b) { x = a; y = b; }
        public static Pt operator +(Pt a, Pt b) { return new Pt(a.x + b.x, a.y + b.y); }
        public static Pt operator -(Pt a, Pt b) { return new Pt(a.x - b.x, a.y - b.y); }
        public static Pt operator *(Pt a, float s) { return new Pt(a.x * s, a.y * s); }
    }
    /// <summary>
    /// sr is the sprite renderer, tr is its transform (cached to save one reflective read per
    /// update), and frame is the last tick value of the static counter in which the piece was
    /// drawn.
    /// </summary>
    class Part { public object sr, tr; public int frame; }
    /// <summary>
    /// Keyed by the caller's effect key. Keys must be unique per visible piece, because two calls
    /// with one key in the same tick reuse one sprite and the last call wins.
    /// </summary>
    static Dictionary<string, Part> parts = new Dictionary<string, Part>();
    /// <summary>
    /// Counts only ticks that actually draw (at most 30 per second), not engine frames; the hide
    /// and expiry rules in Tick are measured in these ticks.
    /// </summary>
    static int frame;
    /// <summary>
    /// Names of Safe sections that have already logged a warning; each name warns at most once per
    /// process.
    /// </summary>
    static HashSet<string> warned = new HashSet<string>();
    /// <summary>
    /// Looks a type up by full name in every loaded assembly, returning the first match and caching
    /// it. A type that is not loaded throws TypeLoadException, which Slots and ResetRide catch to
    /// skip optional content.
    /// </summary>
    static Type T(string n) {
        Type t; if (types.TryGetValue(n, out t)) return t;
        foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies()) { t = a.GetType(n); if (t != null) return types[n] = t; }
        throw new TypeLoadException(n);
    }
    /// <summary>
    /// Prefixes for the mod's own namespaces, so callers pass short names such as "Spells" or
    /// "Util".
    /// </summary>
    static Type X(string n) { return T("JaldaVia.Extras." + n); }
    static Type R(string n) { return T("JaldaVia.Runtime." + n); }
    /// <summary>
    /// Resolves a field or property by name on the object's type, or on the object itself when a
    /// Type is passed. A field wins over a property of the same name at each level, and the nearest
    /// class in the base chain wins. Missing members throw MissingMemberException with the cache
    /// key.
    /// </summary>
    static MemberInfo Member(object o, string n) {
        Type t = o as Type ?? o.GetType();
        string k = t.FullName + "/" + n;
        MemberInfo m;
        if (members.TryGetValue(k, out m)) return m;
        for (Type c = t; c != null; c = c.BaseType) {
            MemberInfo r = c.GetField(n, BF) as MemberInfo ?? c.GetProperty(n, BF) as MemberInfo;
            if (r != null) return members[k] = r;
        }
        throw new MissingMemberException(k);
    }
    /// <summary>
    /// Reads a member. A null object yields null, so chains such as G(G(o, "a"), "b") stop quietly
    /// at the first null. Passing a Type always reads a static member, with a null target.
    /// </summary>
    static object G(object o, string n) {
        if (o == null) return null;
        MemberInfo m = Member(o, n);
        FieldInfo f = m as FieldInfo;
        return f != null ? f.GetValue(o is Type ? null : o) : ((PropertyInfo)m).GetValue(o is Type ? null : o, null);
    }
    /// <summary>
    /// Writes a member the same way G reads it, but unlike G it does not accept a null object.
    /// </summary>
    static void S(object o, string n, object v) {
        MemberInfo m = Member(o, n);
        FieldInfo f = m as FieldInfo;
        if (f != null) f.SetValue(o is Type ? null : o, v);
        else ((PropertyInfo)m).SetValue(o is Type ? null : o, v, null);
    }
    /// <summary>
    /// Invokes a method by name, choosing the first non-generic overload in declaration order,
    /// walking from the most derived type, whose parameter count matches and whose parameter types
    /// accept each non-null argument. Null arguments match any parameter type, so the cache key
    /// records them as "null" and the overload chosen for them is kept for later calls.
    /// </summary>
    static object C(object o, string n, params object[] a) {
        Type t = o as Type ?? o.GetType();
        // Example key for C(obj, "Stop") on an AudioSource is "UnityEngine.AudioSource/Stop/" with
        // an empty argument list.
        string k = t.FullName + "/" + n + "/" + string.Join(",", a.Select(x => x == null ? "null" : x.GetType().FullName).ToArray());
        MethodInfo m;
        if (!methods.TryGetValue(k, out m)) {
            for (Type c = t; c != null && m == null; c = c.BaseType)
                foreach (MethodInfo x in c.GetMethods(BF)) {
                    if (x.Name != n || x.ContainsGenericParameters) continue;
                    ParameterInfo[] p = x.GetParameters();
                    if (p.Length != a.Length) continue;
                    // A parameter rejects an argument only when the argument is non-null and not
                    // an instance of its type; boxed value types still match their own parameter
                    // types.
                    if (p.Where((v, i) => a[i] != null && !v.ParameterType.IsInstanceOfType(a[i])).Any()) continue;
                    m = x;
                    break;
                }
            // A failed lookup is not cached, so it throws again on every call; inside Safe only
            // the first failure is reported.
            if (m == null) throw new MissingMethodException(k);
            methods[k] = m;
        }
        // Reflection wraps exceptions thrown by the callee in TargetInvocationException, which is
        // why Safe reports InnerException when there is one.
        return m.Invoke(o is Type ? null : o, a);
    }
    /// <summary>
    /// Conversion helpers treat null as 0 or false, so missing state reads as "off" instead of
    /// throwing; B accepts only a boxed bool, so any other type reads as false.
    /// </summary>
    static float F(object v) { return v == null ? 0 : Convert.ToSingle(v); }
    static int I(object v) { return v == null ? 0 : Convert.ToInt32(v); }
    static bool B(object v) { return v is bool && (bool)v; }
    static IEnumerable<object> Each(object o) { return o == null ? Enumerable.Empty<object>() : ((IEnumerable)o).Cast<object>(); }
    /// <summary>
    /// Uses UnityEngine.Object's implicit bool conversion, which is false for destroyed objects as
    /// well as null. The argument must be a UnityEngine.Object, otherwise no overload matches and C
    /// throws.
    /// </summary>
    static bool Live(object o) { return o != null && B(C(T("UnityEngine.Object"), "op_Implicit", o)); }
    static object V2(float x, float y) { return Activator.CreateInstance(T("UnityEngine.Vector2"), x, y); }
    static object V3(float x, float y, float z = 0) { return Activator.CreateInstance(T("UnityEngine.Vector3"), x, y, z); }
    static object Col(float r, float g, float b, float a = 1) { return Activator.CreateInstance(T("UnityEngine.Color"), r, g, b, a); }
    static float Sin(float x) { return (float)Math.Sin(x); }
    static float Cos(float x) { return (float)Math.Cos(x); }
    /// <summary>
    /// Defaults clamp to the 0..1 range; callers pass other bounds for sizes.
    /// </summary>
    static float Clamp(float x, float a = 0, float b = 1) { return Math.Max(a, Math.Min(b, x)); }
    /// <summary>
    /// Engine time in seconds since startup, read afresh on every access.
    /// </summary>
    static float Time { get { return F(G(T("UnityEngine.Time"), "time")); } }
    /// <summary>
    /// Four-colour palette indexed modulo 4. A negative index falls to the default case because C#
    /// remainder keeps the sign, so -1 gives the violet entry.
    /// </summary>
    static object Color(int i, float a = 1) {
        switch (i % 4) { case 0: return Col(1, .27f, .66f, a); case 1: return Col(.24f, .93f, 1, a); case 2: return Col(1, .81f, .24f, a); default: return Col(.62f, .38f, 1, a); }
    }
    /// <summary>
    /// Pos reads an object's transform position and P reads x and y from any value that exposes
    /// them (engine vectors or the mod's own points); z is dropped.
    /// </summary>
    static Pt Pos(object o) { object p = G(G(o, "transform"), "position"); return new Pt(F(G(p, "x")), F(G(p, "y"))); }
    static Pt P(object v) { return new Pt(F(G(v, "x")), F(G(v, "y"))); }
    /// <summary>
    /// Runs one drawing or cleanup step and turns any exception into a single logged warning per
    /// name. A failing step therefore does not stop the steps after it, but it stays silent after
    /// its first report.
    /// </summary>
    static void Safe(string n, Action f) {
        try { f(); } catch (Exception e) { if (warned.Add(n)) C(T("JaldaVia.Plugin"), "Warn", "Presentation " + n + ": " + (e.InnerException ?? e).Message); }
    }
    /// <summary>
    /// Gets or creates the sprite for a key and applies every property each call, so a reused
    /// sprite never keeps stale colour, position, scale or rotation. A sprite whose object was
    /// destroyed elsewhere fails Live and is rebuilt. shape names a static sprite field on Fx such
    /// as "Disc", "Pixel", "Ring", "Glow" or "SoftLine", and z is passed to MakeSprite along with
    /// the colour.
    /// </summary>
    static object Shape(string key, string shape, Pt at, float w, float h, object color, int z = 15, float angle = 0) {
        Part p;
        if (!parts.TryGetValue(key, out p) || !Live(p.sr)) {
            p = new Part(); p.sr = C(R("Fx"), "MakeSprite", "CGC_VFX_" + key, G(R("Fx"), shape), color, z); p.tr = G(p.sr, "transform"); parts[key] = p;
        }
        // Stamping the current tick here is what keeps the sprite visible; Tick disables every
        // part whose stamp is older and destroys parts left idle too long.
        p.frame = frame; S(p.sr, "enabled", true); S(p.sr, "color", color); S(p.tr, "position", V3(at.x, at.y)); S(p.tr, "localScale", V3(w, h, 1)); S(p.tr, "rotation", C(T("UnityEngine.Quaternion"), "Euler", 0f, 0f, angle));
        return p.sr;
    }
    static void Dot(string k, Pt p, float s, object c, int z = 15) { Shape(k, "Disc", p, s, s, c, z); }
    /// <summary>
    /// Stretches a one-pixel sprite between two points: centre at the midpoint, x scale equal to
    /// the length, rotation from atan2 in degrees. For a=(0,0) and b=(3,4) the sprite is centred at
    /// (1.5,2), 5 long and turned 53.13°.
    /// </summary>
    static void Line(string k, Pt a, Pt b, float w, object c, int z = 15) {
        Pt d = b - a; Shape(k, "Pixel", (a + b) * .5f, (float)Math.Sqrt(d.x * d.x + d.y * d.y), w, c, z, (float)(Math.Atan2(d.y, d.x) * 180 / Math.PI));
    }
    static void Ring(string k, Pt p, float s, object c, int z = 14) { Shape(k, "Ring", p, s, s, c, z); }
    /// <summary>
    /// A plus sign of two lines, each 2s long and .24s thick, using the keys k+"x" and k+"y".
    /// </summary>
    static void Star(string k, Pt p, float s, object c, int z = 18) { Line(k + "x", p + new Pt(-s, 0), p + new Pt(s, 0), s * .24f, c, z); Line(k + "y", p + new Pt(0, -s), p + new Pt(0, s), s * .24f, c, z); }
    /// <summary>
    /// Approximates an arc of length radians from angle from with count straight segments keyed k+0
    /// to k+(count-1). For from 0, length π and count 16 each segment spans about .196 rad.
    /// </summary>
    static void Arc(string k, Pt p, float r, float from, float length, object c, float width = .045f, int count = 12) {
        for (int i = 0; i < count; i++) { float a = from + length * i / count, b = from + length * (i + 1) / count; Line(k + i, p + new Pt(Cos(a), Sin(a)) * r, p + new Pt(Cos(b), Sin(b)) * r, width, c); }
    }
    /// <summary>
    /// Two eyes spaced ±.16s about p; face shifts the pupils sideways by .04s, so -1 looks left and
    /// 1 looks right.
    /// </summary>
    static void Eyes(string k, Pt p, float s, float face = 1) {
        for (int i = 0; i < 2; i++) { Pt e = p + new Pt((i == 0 ? -.16f : .16f) * s, .08f * s); Dot(k + "w" + i, e, .23f * s, Col(1, 1, .96f), 24); Dot(k + "p" + i, e + new Pt(.04f * face * s, 0), .1f * s, Col(.07f, .055f, .1f), 25); }
    }
    static void HideOld(string p) { C(X("Pen"), "Off", p); }
    static object State(string type, string field, int id) {
        // Fetches the per-player entry from a static dictionary field on an Extras type, or null
        // when the field is not a dictionary or has no entry for the id.
        IDictionary d = G(X(type), field) as IDictionary; return d == null || !d.Contains(id) ? null : d[id];
    }
    /// <summary>
    /// Converts the raw flag into the JaldaVia.Core.Weapon enum with Enum.ToObject, because
    /// Loadout.Has takes the enum type and C matches arguments by instance type.
    /// </summary>
    static bool Has(object p, long flag) { return B(C(R("Loadout"), "Has", p, System.Enum.ToObject(T("JaldaVia.Core.Weapon"), flag))); }

    /// <summary>
    /// Song clip built once from the embedded resource and shared by every battle.
    /// </summary>
    static object clip;
    public static void Prepare() {
        Safe("audio preload", delegate {
            if (clip != null) return;
            // The resource holds raw 16-bit little-endian samples with no header; BinaryReader
            // reads little-endian, and dividing by 32768 maps them to -1..1.
            using (Stream s = typeof(Visuals).Assembly.GetManifestResourceStream("JaldaVia.Presentation.NeonSteps.pcm")) {
                if (s == null) throw new FileNotFoundException("NeonSteps.pcm");
                BinaryReader r = new BinaryReader(s); float[] d = new float[s.Length / 2]; for (int i = 0; i < d.Length; i++) d[i] = r.ReadInt16() / 32768f;
                // The sample array is interleaved stereo, so the frame count is half the sample
                // count at 22050 Hz; a 441000-byte resource gives 220500 samples, 110250 frames, 5
                // seconds.
                clip = C(T("UnityEngine.AudioClip"), "Create", "Neon Steps - 133.333 BPM", d.Length / 2, 2, 22050, false); C(clip, "SetData", d, 0);
            }
        });
    }

    /// <summary>
    /// Next spawn time on a .9 s grid anchored at the battle epoch, always strictly after now. With
    /// epoch 10 and now 12.0, (2.0/.9) floors to 2, plus 1 gives 3 steps, so 12.7.
    /// </summary>
    public static float NextSpawn(float now) { return epoch + (float)(Math.Floor((now - epoch) / .9) + 1) * .9f; }
    /// <summary>
    /// Snaps now to the nearest .9 s grid point and adds a 1.8 s lead; Dance draws arrows over that
    /// same 1.8 s, so an arrow starts at the top and reaches the judge line on time. With epoch 10
    /// and now 12.0 the result is 10 + 1.8 + 1.8 = 13.6.
    /// </summary>
    public static float Arrival(float now) { return epoch + (float)Math.Round((now - epoch) / .9) * .9f + 1.8f; }
    /// <summary>
    /// Runs when the battle ends. Portals and reload state are cleared first, then every tracked
    /// sprite is destroyed and the event lists emptied; clearing battling makes the next battle set
    /// a fresh epoch.
    /// </summary>
    public static void Reset() {
        EndDoors();
        Safe("reload reset", ClearReloads);
        ResetRide();
        foreach (Part p in parts.Values) if (Live(p.sr)) C(T("UnityEngine.Object"), "Destroy", G(p.sr, "gameObject"));
        parts.Clear(); hits.Clear(); objects.Clear(); flashes.Clear(); bolts.Clear();
        StopMusic(); OttoAudio(false);
        battling = false; nextTick = 0;
    }

    /// <summary>
    /// Our own looping soundtrack source; muted maps each game music source we silenced to its
    /// original mute flag so StopMusic can restore it.
    /// </summary>
    static object music;
    static Dictionary<object, bool> muted = new Dictionary<object, bool>();
    /// <summary>
    /// Next time at which the scene is rescanned for other music sources; resetting it to 0 forces
    /// a scan on the next music update.
    /// </summary>
    static float musicScan;
    /// <summary>
    /// Stops our track and restores each silenced source to the mute value it had before we first
    /// touched it.
    /// </summary>
    static void StopMusic() {
        if (Live(music)) C(music, "Stop");
        foreach (KeyValuePair<object, bool> e in muted) if (Live(e.Key)) S(e.Key, "mute", e.Value);
        muted.Clear();
    }
    /// <summary>
    /// Decides by text whether an audio source is background music. It joins the names of the
    /// source's transform and up to six ancestors, its mixer group and its clip, then looks for
    /// "music", "soundtrack" or "bgm" in lower case. Our own two sources are excluded first so they
    /// are never muted.
    /// </summary>
    static bool MusicSource(object s) {
        if (s == music || s == ottoSource) return false;
        string text = ""; object t = G(s, "transform");
        for (int i = 0; i < 7 && Live(t); i++, t = G(t, "parent")) text += " " + G(t, "name");
        object g = G(s, "outputAudioMixerGroup"); if (Live(g)) text += " " + G(g, "name");
        object c = G(s, "clip"); if (Live(c)) text += " " + G(c, "name");
        text = text.ToLowerInvariant();
        return text.Contains("music") || text.Contains("soundtrack") || text.Contains("bgm");
    }
    /// <summary>
    /// Plays the soundtrack only while active is true, which Tick sets when any player has the
    /// dance flag. When inactive it stops and restores game music, but only if something is
    /// actually playing or muted, so idle ticks do no work.
    /// </summary>
    static void Music(bool active, float now) {
        if (!active) {
            if (muted.Count > 0 || (Live(music) && B(G(music, "isPlaying"))))
                StopMusic();
            return;
        }
        // A missing clip triggers another preload attempt; if that fails too the music step
        // quietly does nothing this tick.
        if (!Live(clip)) Prepare(); if (!Live(clip)) return;
        if (!Live(music)) {
            object go = Activator.CreateInstance(T("UnityEngine.GameObject"), "CGC_NeonSteps");
            music = C(go, "AddComponent", T("UnityEngine.AudioSource"));
            // DontDestroyOnLoad keeps the source alive across scene loads; Live(music) still
            // rebuilds it if it is ever destroyed.
            C(T("UnityEngine.Object"), "DontDestroyOnLoad", go);
            S(music, "clip", clip); S(music, "loop", true); S(music, "playOnAwake", false); S(music, "spatialBlend", 0f); S(music, "volume", .65f);
        }
        if (now >= musicScan) {
            // The scan runs at most every .5 s because FindObjectsOfType walks the whole scene.
            musicScan = now + .5f;
            foreach (object src in Each(C(T("UnityEngine.Object"), "FindObjectsOfType", T("UnityEngine.AudioSource")))) {
                if (!Live(src) || !MusicSource(src)) continue;
                // The original flag is stored only on first sight, so later scans, which see our
                // own mute, cannot overwrite it.
                if (!muted.ContainsKey(src)) muted[src] = B(G(src, "mute"));
                S(src, "mute", true);
                object group = G(src, "outputAudioMixerGroup");
                // Our track is routed to the mixer group of the last music source found, so the
                // game's music volume settings still apply.
                if (Live(group)) S(music, "outputAudioMixerGroup", group);
            }
        }
        // Pitch follows timeScale so slowed or sped-up game time bends the song along with the
        // beat grid.
        float scale = F(G(T("UnityEngine.Time"), "timeScale"));
        S(music, "pitch", scale);
        // Song position is seconds since epoch wrapped at 28.8 s, with a negative remainder moved
        // into range. With epoch 5 and now 40, 35 % 28.8 gives 6.2 s.
        float target = (now - epoch) % 28.8f; if (target < 0) target += 28.8f;
        if (!B(G(music, "isPlaying"))) { S(music, "time", target); C(music, "Play"); }
        else if (Math.Abs(F(G(music, "time")) - target) > .06f) S(music, "time", target);
    }
    /// <summary>
    /// epoch is the battle start time shared by the music, beat pulses and spawn math; nextTick
    /// throttles Tick to 30 Hz.
    /// </summary>
    static bool battling; static float epoch; static float nextTick;
    /// <summary>
    /// doorWindow opens in BeginDoorsHook and closes in EndDoors; doorBattleSeen records that a
    /// battle actually ran while the window was open.
    /// </summary>
    static bool doorWindow, doorBattleSeen;
    public static bool CanUseDoors() {
        // Portals are usable only inside an open window while the game reports both playing and an
        // ongoing battle.
        object g = G(T("GameManager"), "instance"); return doorWindow && g != null && B(G(g, "isPlaying")) && B(G(g, "battleOngoing"));
    }
    /// <summary>
    /// Closes the portal window and wipes portal data and sprites. The data and sprite halves run
    /// under separate Safe names so one failing does not skip the other.
    /// </summary>
    public static void EndDoors() {
        doorWindow = false; doorBattleSeen = false;
        Safe("portal data cleanup", delegate {
            foreach (string n in new[] { "Doors", "Travelled", "Stepped" }) {
                IDictionary t = G(X("Spells"), n) as IDictionary; if (t != null) t.Clear();
            }
        });
        Safe("portal sprite cleanup", delegate {
            // Keys are copied with ToArray because entries are removed from parts inside the loop.
            foreach (string k in parts.Keys.Where(k => k.StartsWith("portal", StringComparison.Ordinal)).ToArray()) {
                Part p = parts[k];
                if (Live(p.sr)) { S(p.sr, "enabled", false); C(T("UnityEngine.Object"), "Destroy", G(p.sr, "gameObject")); }
                parts.Remove(k);
            }
            // Only flashes flagged as portal bursts are dropped; other flashes keep playing.
            flashes.RemoveAll(f => f.portal);
            IDictionary d = G(X("Pen"), "Sprites") as IDictionary;
            if (d != null) {
                // Also destroys any "door"-prefixed sprites kept in Pen's own sprite table.
                foreach (string k in d.Keys.Cast<string>().Where(k => k.StartsWith("door", StringComparison.Ordinal)).ToArray()) {
                    object o = d[k];
                    if (Live(o)) { S(o, "enabled", false); C(T("UnityEngine.Object"), "Destroy", G(o, "gameObject")); }
                    d.Remove(k);
                }
            }
        });
    }
    /// <summary>
    /// Both hooks return an empty enumerator, so a caller expecting a coroutine gets one that
    /// finishes at once.
    /// </summary>
    public static IEnumerator EndDoorsHook(object ignored) { EndDoors(); ResetRide(); return new object[0].GetEnumerator(); }
    public static IEnumerator BeginDoorsHook(object ignored) {
        // EndDoors runs first so a new window never inherits doors or sprites from the last one.
        EndDoors(); doorWindow = true; return new object[0].GetEnumerator();
    }
    /// <summary>
    /// Keeps the portal window open from BeginDoorsHook until the battle that follows has been seen
    /// and then ended. While the window is open and no battle has been seen yet, it waits.
    /// Otherwise, once doors are unusable, any lingering window, door entry or portal sprite is
    /// torn down.
    /// </summary>
    public static void DoorLifecycleTick() {
        Safe("portal lifecycle", delegate {
            if (CanUseDoors()) doorBattleSeen = true;
            else if (doorWindow && !doorBattleSeen) { }
            else {
                IDictionary doors = G(X("Spells"), "Doors") as IDictionary;
                if (doorWindow || (doors != null && doors.Count > 0) || parts.Keys.Any(k => k.StartsWith("portal", StringComparison.Ordinal)))
                    EndDoors();
            }
        });
    }
    public static bool InBattle() { object g = G(T("GameManager"), "instance"); return g != null && B(G(g, "isPlaying")) && B(G(g, "battleOngoing")); }
    /// <summary>
    /// Per-frame bookkeeping that runs even on ticks Tick skips. The music pitch is updated here
    /// every frame, and the epoch starts here if a battle begins before Tick notices it.
    /// </summary>
    public static void BeginFrame() {
        DoorLifecycleTick();
        GameplayTick();
        Safe("battle clock", delegate {
            if (Live(music)) S(music, "pitch", F(G(T("UnityEngine.Time"), "timeScale")));
            if (InBattle() && !battling) { battling = true; epoch = Time; musicScan = 0; }
        });
    }

    /// <summary>
    /// Main draw tick. It resets when the battle ends, throttles to 30 Hz, advances the frame
    /// counter, draws each effect group under its own Safe name, then hides untouched parts and
    /// periodically destroys stale ones.
    /// </summary>
    public static void Tick() {
        Safe("frame", delegate {
        float now = Time; if (!InBattle()) { if (battling) Reset(); return; }
        if (!battling) { battling = true; epoch = now; musicScan = 0; }
        // Only ticks past the throttle advance frame, so parts drawn this tick all share the same
        // stamp.
        if (now < nextTick) return; nextTick = now + 1 / 30f; frame++;
        White = Col(1, 1, 1, 1);
        bool dance = false;
        foreach (object p in Each(G(G(T("PlayerManager"), "instance"), "players"))) {
            if (!Live(p)) continue;
            bool alive = B(C(R("Util"), "Alive", p));
            // Any live player carrying this loadout flag, alive or not, turns the soundtrack on.
            if (Has(p, 1L << 28)) dance = true;
            if (alive) Safe("player", delegate { Player(p, now); });
        }
        Safe("doors", delegate {
            IDictionary doors = (IDictionary)G(X("Spells"), "Doors");
            if (CanUseDoors()) foreach (DictionaryEntry d in doors) {
                // Each door pair is drawn with palette colour 3 for end A and 1 for end B, the
                // same colours PortalBurst uses for the two flashes.
                Door("portal" + d.Key + "a/", G(d.Value, "A"), Color(3), now);
                Door("portal" + d.Key + "b/", G(d.Value, "B"), Color(1), now);
            }
        });
        Safe("disco", delegate { Discos(now); });
        Safe("slot machine", delegate { Slots(now); });
        Safe("objects", delegate { Objects(now); });
        Safe("projectile effects", delegate { Projectiles(now); });
        Safe("music", delegate { Music(dance, now); });
        // Any part not stamped this tick is disabled, not destroyed, so an effect that pauses for
        // a tick reappears without rebuilding its sprite.
        foreach (Part p in parts.Values) if (p.frame != frame && Live(p.sr)) S(p.sr, "enabled", false);
        // Every 60 ticks (2 s at 30 Hz), parts unused for over 120 ticks (about 4 s) are destroyed
        // and removed; keys are copied first because the loop removes entries.
        if (frame % 60 == 0) foreach (string key in parts.Keys.ToArray()) { Part p = parts[key]; if (frame - p.frame > 120) { if (Live(p.sr)) C(T("UnityEngine.Object"), "Destroy", G(p.sr, "gameObject")); parts.Remove(key); } }
        });
    }
    /// <summary>
    /// Draws one portal end: a dark arched doorway with a glowing rim and rising sparks. The key
    /// prefix must be unique per door end, as Tick does with "portal"+id+"a/" and "b/".
    /// </summary>
    public static void Door(string key, object at, object color, float time) {
        Safe("portal", delegate {
            Pt p = P(at);
            // The rim colour is the given colour with alpha forced to .8.
            object glow = Col(F(G(color, "r")), F(G(color, "g")), F(G(color, "b")), .8f);
            Shape(key + "glow", "Glow", p, 2.1f, 3.2f, Col(.45f, .2f, 1, .22f), 4);
            Dot(key + "arch", p + new Pt(0, .48f), 1.35f, Col(.005f, .004f, .013f), 6);
            Shape(key + "body", "Pixel", p + new Pt(0, -.4f), 1.35f, 1.78f, Col(.005f, .004f, .013f), 6);
            Arc(key + "rim", p + new Pt(0, .48f), .69f, 0, 3.1415927f, glow, .035f, 16);
            Line(key + "left", p + new Pt(-.69f, .48f), p + new Pt(-.69f, -1.29f), .035f, glow, 7);
            Line(key + "right", p + new Pt(.69f, .48f), p + new Pt(.69f, -1.29f), .035f, glow, 7);
            for (int i = 0; i < 10; i++) {
                // Each spark's age cycles 0..1 at .75 per second, staggered by .137 per spark. y
                // climbs from -1.02 to 1.03, and x starts at a fixed spread per spark and narrows
                // to 0 at the top.
                float age = (time * .75f + i * .137f) % 1, x = Sin(i * 73) * .55f * (1 - age), y = -1.02f + age * 2.05f;
                // Size and alpha follow sin(πage), so sparks fade in, peak halfway up and vanish
                // at the top.
                Star(key + "spark" + i, p + new Pt(x, y), .02f + .05f * Sin(age * 3.1415927f), Col(.65f + .35f * age, .5f + .5f * age, 1, Sin(age * 3.1415927f)), 8);
            }
        });
    }
    /// <summary>
    /// Draws a sheep over the player facing its horizontal velocity. Leg swing speeds up with
    /// speed: the rate is 6 + min(18, |vx|·2) rad/s, so vx = 5 gives 16 and vx ≥ 9 caps at 24.
    /// </summary>
    static void Sheep(object p, Pt at, float s, float t, string k) {
        // The prefix passed to Pen.Off matches this player's "sheep"+id+"_" sprite keys.
        HideOld("sheep" + I(G(p, "playerID")) + "_");
        Pt v = P(C(R("Motion"), "Velocity", p));
        // Movement left slower than .1 counts as facing right, so a standing sheep faces right.
        float dir = v.x < -0.1f ? -1 : 1;
        float run = Sin(t * (6 + Math.Min(18, Math.Abs(v.x) * 2)));
        // Deliberately quadruped: four animated legs between body and ground.
        Shape(k + "shadow", "Glow", at + new Pt(0, -0.56f * s), 1.6f * s, .38f * s, Col(.08f, .06f, .12f, .4f), 10);
        for (int i = 0; i < 4; i++) {
            // Legs sit at x = -.43, -.16, .11 and .38 times s; even and odd legs swing in opposite
            // phase by up to .07s.
            float x = (i * .27f - .43f) * s, lift = (i % 2 == 0 ? run : -run) * .07f * s;
            Line(k + "leg" + i, at + new Pt(x, -.2f * s), at + new Pt(x + lift, -.63f * s), .15f * s, Col(.19f, .17f, .23f), 17);
            Dot(k + "hoof" + i, at + new Pt(x + lift, -.63f * s), .2f * s, Col(.07f, .06f, .1f), 18);
        }
        // Nine wool puffs on an ellipse of radii .44s by .31s, each a grey shadow disc under a
        // lighter one offset up and left.
        for (int i = 0; i < 9; i++) { float a = i * 6.283185f / 9; Pt q = at + new Pt(Cos(a) * .44f * s, Sin(a) * .31f * s); Dot(k + "woolshadow" + i, q, .54f * s, Col(.69f, .7f, .77f), 19); Dot(k + "wool" + i, q + new Pt(-.025f, .045f) * s, .47f * s, Col(.98f, .97f, .9f), 20); }
        Shape(k + "body", "Disc", at, 1.08f * s, .84f * s, Col(.98f, .97f, .9f), 20);
        // The head sits on the facing side and tilts against it; the ear goes behind the head on
        // the opposite side.
        Pt head = at + new Pt(.56f * dir, .12f) * s; Shape(k + "head", "Disc", head, .48f * s, .63f * s, Col(.19f, .17f, .23f), 21, -dir * 12);
        Shape(k + "ear", "Disc", head + new Pt(-.19f * dir, .21f) * s, .42f * s, .15f * s, Col(.19f, .17f, .23f), 22, dir * 25);
        Eyes(k, head, .75f * s, dir); Line(k + "brow", head + new Pt(-.21f, .23f) * s, head + new Pt(.14f, .16f) * s, .06f * s, Col(.08f, .06f, .12f), 26);
        for (int i = 0; i < 3; i++) Dot(k + "tuft" + i, head + new Pt((i - 1) * .15f, .31f) * s, .23f * s, Col(1, .99f, .94f), 23);
    }
    /// <summary>
    /// Draws every per-player overlay in a fixed order: reload bar, sheep, dance notes,
    /// mirror-image sparkle, wild traits, boost gauge, rhythm HUD and slip wind. Each overlay
    /// checks its own state. Size comes from Wild.SizeOf clamped to .5..3.
    /// </summary>
    static void Player(object p, float t) {
        ReloadIndicator(p, t); int id = I(G(p, "playerID")); string k = "p" + id + "/"; Pt at = Pos(p); float s = Clamp(F(C(X("Wild"), "SizeOf", p)), .5f, 3f);
        object m = State("Spells", "Minds", id);
        if (m != null && F(G(m, "SheepUntil")) > t) { Sheep(p, at, s, t, k + "sheep/"); }
        if (m != null && F(G(m, "DanceUntil")) > t) {
            HideOld("note" + id + "_");
            // Three notes orbit at radius s, spaced 2.1 rad apart, at 2 rad/s and bobbing about
            // 1.2s above the player.
            for (int i = 0; i < 3; i++) { float a = t * 2 + i * 2.1f; Pt q = at + new Pt(Cos(a) * s, (1.2f + .15f * Sin(t * 8 + i)) * s); Note(k + "note" + i, q, .23f, Color(i)); }
        }
        if (B(C(X("Images"), "IsImage", p))) Mirror(k, at, s, t, id);
        object w = State("Wild", "States", id); if (w != null) Wild(p, w, k + "wild/", at, s, t);
        object b = State("Boosts", "States", id); if (b != null) Boost(p, b, k, at, s, t);
        // The rhythm HUD appears only for the local player (IsMine) and only while the loadout
        // flag is held.
        object d = State("Dance", "States", id); if (d != null && Has(p, 1L << 28) && B(C(R("Util"), "IsMine", p))) Dance(p, d, k + "dance/", at, s, t);
        // Slip entries are matched to the player by reference equality on P, since both sides are
        // typed object.
        object sp = Each(G(X("Slip"), "Live")).FirstOrDefault(x => G(x, "P") == p); if (sp != null && F(G(sp, "Until")) > t) Wind(k + "slip/", at, P(G(sp, "Dir")), s, t);
    }
    static void Note(string k, Pt p, float s, object c) {
        Shape(k + "dot", "Disc", p, s * 1.1f, s * .75f, c, 22, -20);
        Line(k + "stem", p + new Pt(s * .4f, 0), p + new Pt(s * .4f, s * 1.8f), s * .18f, c, 22);
        Line(k + "flag", p + new Pt(s * .4f, s * 1.8f), p + new Pt(s * 1.1f, s * 1.35f), s * .25f, c, 22);
    }
    /// <summary>
    /// Four shards orbit at .85s, each with its own twinkle phase; id offsets the orbit so two
    /// images do not overlap exactly. A scan line sweeps up and down by ±.55s.
    /// </summary>
    static void Mirror(string k, Pt p, float s, float t, int id) {
        for (int i = 0; i < 4; i++) {
            float a = t * .9f + i * 1.5708f + id; Pt q = p + new Pt(Cos(a), Sin(a)) * s * .85f;
            Star(k + "shard" + i, q, .1f * s, Col(.6f, .8f, 1, .35f + .25f * Sin(t * 5 + i)), 18);
        }
        Shape(k + "scan", "Pixel", p + new Pt(0, Sin(t * 2.8f) * s * .55f), 1.05f * s, .035f, Col(.6f, 1, 1, .55f), 20);
    }
    /// <summary>
    /// Draws three wind lanes trailing behind dir, spaced .42s apart across it. Each lane has five
    /// wavy segments that thin and fade with distance, alpha .65 down to .25.
    /// </summary>
    static void Wind(string k, Pt p, Pt dir, float s, float t) {
        // A direction shorter than .01 is replaced by +x so a zero vector does not divide by zero.
        float len = (float)Math.Sqrt(dir.x * dir.x + dir.y * dir.y); if (len < .01f) dir = new Pt(1, 0); else dir = dir * (1 / len);
        Pt side = new Pt(-dir.y, dir.x);
        for (int lane = 0; lane < 3; lane++) {
            float off = (lane - 1) * .42f * s;
            for (int i = 0; i < 5; i++) {
                float back = i * .46f; Pt q = p - dir * (back + .2f) + side * (off + Sin(t * 15 + i * .7f + lane) * .065f);
                Pt q2 = p - dir * (back + .64f) + side * (off + Sin(t * 15 + (i + 1) * .7f + lane) * .065f);
                Line(k + lane + "/" + i, q, q2, (.065f - .008f * i) * s, Col(.42f, .9f, 1, .65f - i * .1f), 12);
            }
        }
    }
    /// <summary>
    /// Draws the boost gauge and speed trail, then the bounce burst and rubber arc, each from its
    /// own timestamp in the boost state.
    /// </summary>
    static void Boost(object p, object b, string k, Pt at, float s, float t) {
        int level = I(G(b, "Level")); float charge = F(G(b, "Charge"));
        if (level > 0 || charge > 0) {
            // Fill is (level + charge) / 5 clamped to 0..1; ticks with index below fill·10 are
            // lit. Level 2 and charge .5 give fill .5, so ticks 0 to 4 light up.
            float fill = Clamp((level + charge) / 5f, 0, 1);
            for (int i = 0; i < 10; i++) {
                // Ten ticks sweep clockwise from 2.7 rad down to .54 rad, each running from radius
                // s to 1.12s.
                float a = 2.7f - i * .24f, l = .07f * s; Pt d = new Pt(Cos(a), Sin(a)), q = at + d * (1 * s), q2 = at + d * (1.12f * s);
                Line(k + "rpm" + i, q, q2, l, i < fill * 10 ? Col(1, .6f * (1 - fill), .16f, .9f) : Col(.25f, .18f, .2f, .35f), 14);
            }
            Pt v = P(C(R("Motion"), "Velocity", p)); float vel = (float)Math.Sqrt(v.x * v.x + v.y * v.y);
            // The trail appears only above speed 2 and lengthens from 1 to 3 units as fill rises.
            if (vel > 2) {
                Pt back = v * (1 / vel), side = new Pt(-back.y, back.x);
                for (int i = 0; i < 3; i++) Line(k + "redtrail" + i, at - back * .6f + side * ((i - 1) * .2f), at - back * (1 + fill * 2) + side * ((i - 1) * .25f), .06f, Col(1, .3f + .35f * (1 - fill), .12f, fill * .6f), 10);
            }
        }
        float elapsed = t - F(G(b, "BouncedAt"));
        // The bounce burst lasts .5 s: the ring grows from s and fades from alpha .6. At elapsed
        // .25 the radius is 2s and alpha .3.
        if (elapsed >= 0 && elapsed < .5f) {
            Ring(k + "bounce", at, (1 + elapsed * 4) * s, Col(.45f, 1, .5f, (1 - elapsed * 2) * .6f), 14);
            for (int i = 0; i < 4; i++) { float a = i * 1.5708f + .5f; Star(k + "spring" + i, at + new Pt(Cos(a), Sin(a)) * (.7f + elapsed * 3) * s, .12f * (1 - elapsed * 2), Col(.65f, 1, .6f), 18); }
        }
        if (F(G(b, "RubberUntil")) > t) Arc(k + "elastic", at, 1 * s, t * 4, 2.5f, Col(.5f, 1, .65f, .5f), .045f, 12);
    }

    /// <summary>
    /// Last rhythm judgement per player: until is the end of the .6 s feedback, streak &gt; 0 marks
    /// a hit, and dir is the lane.
    /// </summary>
    class Hit { public float until; public int streak, dir; }
    static Dictionary<int, Hit> hits = new Dictionary<int, Hit>();
    /// <summary>
    /// Overwrites any earlier feedback for the player, so only the latest judgement is shown.
    /// </summary>
    public static void Feedback(int pid, int streak, float heal, int dir) { hits[pid] = new Hit { until = Time + .6f, streak = streak, dir = dir }; }
    static void Arrow(string k, Pt p, int d, float s, object c, bool target) {
        // Direction 0 points left, 1 points up, and any other value points right. Target outlines
        // use thinner strokes (.055s) than falling notes (.12s).
        Pt dir = d == 0 ? new Pt(-1, 0) : d == 1 ? new Pt(0, 1) : new Pt(1, 0), side = new Pt(-dir.y, dir.x), tip = p + dir * (.26f * s);
        Line(k + "stem", p - dir * (.28f * s), tip, (target ? .055f : .12f) * s, c, 22); Line(k + "a", tip, tip - dir * (.26f * s) + side * (.25f * s), (target ? .055f : .12f) * s, c, 22); Line(k + "b", tip, tip - dir * (.26f * s) - side * (.25f * s), (target ? .055f : .12f) * s, c, 22);
    }
    /// <summary>
    /// Draws the rhythm game panel above the player: three lanes with target arrows, falling note
    /// arrows, a five-dot streak meter and the latest hit effect.
    /// </summary>
    static void Dance(object p, object st, string k, Pt at, float s, float t) {
        s = Clamp(s, .65f, 1.6f);
        // floor scales every alpha: the panel is at full strength while crouch is held and at .48
        // otherwise.
        Pt origin = at + new Pt(0, 1.65f * s); float floor = B(C(R("Controls"), "CrouchHeld", p)) ? 1f : .48f;
        // flow counts .45 s beats since epoch. The fraction uses ((x%1)+1)%1 so it stays in 0..1
        // even before epoch, and pulse = (1-fraction)^4 spikes on each beat. At 1.0 s in, flow is
        // 2.22 and pulse is .778^4 ≈ .37.
        float flow = ((t - epoch) / .45f), pulse = (float)Math.Pow(1 - ((flow % 1) + 1) % 1, 4);
        Shape(k + "panel", "Pixel", origin + new Pt(0, .88f * s), 2.65f * s, 2.48f * s, Col(.025f, .035f, .09f, .58f * floor), 11);
        for (int lane = 0; lane < 3; lane++) {
            Pt l = origin + new Pt((lane - 1) * .85f * s, 0);
            Line(k + "lane" + lane, l + new Pt(-.37f, -.24f) * s, l + new Pt(-.37f, 2.02f) * s, .018f, Color(lane, .3f * floor), 12);
            Shape(k + "targetglow" + lane, "Glow", l, .8f * s, .8f * s, Color(lane, (.18f + .18f * pulse) * floor), 13);
            Arrow(k + "target" + lane, l, lane, s, Color(lane, .75f * floor), true);
        }
        Line(k + "judge", origin + new Pt(-1.25f, 0) * s, origin + new Pt(1.25f, 0) * s, .023f, Col(1, 1, 1, .24f * floor), 14);
        int n = 0;
        foreach (object o in Each(G(st, "Arrows"))) {
            // Sprites the arrow carries in its own Parts list are disabled so only this drawing
            // shows.
            foreach (object q in Each(G(o, "Parts"))) if (Live(q)) S(q, "enabled", false);
            // age is the remaining time to arrival over 1.8 s, so an arrow starts 1.92s above the
            // judge line and lands on it at Arrives.
            int dir = I(G(o, "Dir")); float age = (F(G(o, "Arrives")) - t) / 1.8f; Pt l = origin + new Pt((dir - 1) * .85f * s, 1.92f * s * age);
            // Alpha is 1.15 - age clamped to 0..1: at age 1 it is .15, and from age .15 down it is
            // full.
            float alpha = Clamp(1.15f - age, 0, 1) * floor;
            Shape(k + "noteGlow" + n, "Glow", l, .67f * s, .67f * s, Color(dir, alpha * .3f), 18);
            Arrow(k + "note" + n, l, dir, s, Color(dir, alpha), false); n++;
        }
        int streak = I(G(st, "Streak"));
        for (int i = 0; i < 5; i++) Dot(k + "combo" + i, origin + new Pt((i - 2) * .23f * s, -.34f * s), .09f * s, i < streak ? Color(i % 3, floor) : Col(.4f, .45f, .6f, .24f * floor), 22);
        Hit hit; if (hits.TryGetValue(I(G(p, "playerID")), out hit) && t < hit.until) {
            // a falls from 1 to 0 over the .6 s feedback; the ring widens from .7s to 1.5s, white
            // for a hit and red for a miss.
            float a = (hit.until - t) / .6f, x = origin.x + (hit.dir - 1) * .85f * s; Pt l = new Pt(x, origin.y);
            Ring(k + "hit", l, (.7f + (1 - a) * .8f) * s, hit.streak > 0 ? Col(1, 1, 1, a * .8f) : Col(1, .2f, .25f, a), 14);
            if (hit.streak > 0) for (int i = 0; i < 4; i++) { float r = i * 1.5708f + .7f; Star(k + "hitstar" + i, l + new Pt(Cos(r), Sin(r)) * (1 - a) * s, .085f * a, Color(hit.dir, a), 18); }
        }
    }
    /// <summary>
    /// Draws every disco whose Until is still in the future, numbering them in order for keys, and
    /// keeps the Otto track playing exactly while at least one is active.
    /// </summary>
    static void Discos(float t) {
        int balls = 0; bool active = false;
        foreach (object d in Each(G(X("Spells"), "Discos"))) {
            if (F(G(d, "Until")) <= t) continue; active = true;
            HideOld("disco");
            Pt origin = P(G(d, "At"));
            string root = "discoV" + balls++ + "/";
            DiscoSphere(root, origin, t, F(G(d, "Radius")));
        }
        Safe("Otto audio", delegate { OttoAudio(active); });
    }
    static void DiscoSphere(string k, Pt p, float t, float radius) {
        // Same beat pulse as Dance, so the ball flashes on the .45 s grid from epoch.
        float pop = (float)Math.Pow(1 - (((t - epoch) / .45f) % 1 + 1) % 1, 4);
        Line(k + "wire", p, p + new Pt(0, 3), .025f, Col(.65f, .72f, .88f, .55f), 5);
        Shape(k + "halo", "Glow", p, 1.65f, 1.65f, Col(.4f, .7f, 1, .14f + .07f * pop), 14);
        Dot(k + "rim", p, 1.04f, Col(.035f, .06f, .12f), 16);
        Dot(k + "ball", p, .98f, Col(.19f, .25f, .34f), 17);
        // Nine latitude bands at .29 rad steps. Each band's ring radius is .46·cos(latitude), so
        // bands shrink toward the poles.
        for (int band = -4; band <= 4; band++) {
            float latitude = band * .29f, y = Sin(latitude) * .46f, sphereRadius = Cos(latitude) * .46f;
            for (int i = 0; i < 20; i++) {
                // Twenty facets per band rotate at .9 rad/s; only facets facing forward (cos >
                // .03) are drawn, so at most 180 facet sprites exist.
                float angle = i * .314159f + t * .9f, depth = Cos(angle); if (depth <= .03f) continue;
                float x = Sin(angle) * sphereRadius, width = Math.Max(.014f, sphereRadius * .27f * depth), height = .105f * Cos(latitude);
                // The highlight is a raised-to-7 lobe toward the upper left of the ball, giving a
                // sharp specular spot.
                float highlight = (float)Math.Pow(Math.Max(0, depth * .74f - Sin(angle) * .45f + Sin(latitude) * .32f), 7);
                Shape(k + "facet" + band + "/" + i, "Pixel", p + new Pt(x, y), width, height,
                    Col(.28f + .7f * highlight + .12f * depth, .4f + .57f * highlight + .1f * depth, .55f + .43f * highlight, 1), 18);
            }
        }
        Star(k + "glintA", p + new Pt(-.19f, .25f), .11f + .04f * pop, Col(1, 1, 1, .95f), 20);
        Star(k + "glintB", p + new Pt(.3f, -.15f), .065f, Col(.7f, .9f, 1, .8f), 20);
        for (int i = 0; i < 8; i++) {
            // Eight beams rotate at .34 rad/s, flattened to .72 vertically; each ends at radius
            // and gets five soft glow layers along its length.
            float a = t * .34f + i * .785398f; Pt d = new Pt(Cos(a), Sin(a) * .72f), tip = p + d * radius;
            for (int layer = 1; layer <= 5; layer++) {
                float f = layer / 5f; Pt q = p + d * (radius * f * .85f);
                Shape(k + "wash" + i + "/" + layer, "Glow", q, .12f + f * .65f, .12f + f * .65f, Color(i, (.02f + .016f * pop) * (1 - f * .5f)), 3);
            }
            // The soft beam is a "SoftLine" sprite stretched between the centre and the tip, using
            // the same length and angle math as Line.
            Shape(k + "softBeam" + i, "SoftLine", (p + tip) * .5f, (float)Math.Sqrt((tip - p).x * (tip - p).x + (tip - p).y * (tip - p).y),
                .3f + .18f * pop, Color(i, .1f + .05f * pop), 3, (float)(Math.Atan2(d.y, d.x) * 180 / Math.PI));
            Line(k + "beam" + i, p + d * .5f, tip, .018f, Color(i, .18f + .12f * pop), 4);
            Shape(k + "spot" + i, "Glow", tip, .55f, .23f, Color(i, .23f + .22f * pop), 5);
            Star(k + "spark" + i, tip, .055f + .055f * pop, Color(i, .65f), 6);
        }
    }

    /// <summary>
    /// Draws one of five reel symbols; any integer is wrapped into 0..4, including negatives, so -1
    /// gives the crown.
    /// </summary>
    static void SlotSymbol(string k, Pt p, int symbol, float s) {
        object gold = Col(1, .77f, .12f), red = Col(1, .18f, .25f), blue = Col(.16f, .79f, 1), pink = Col(1, .15f, .37f);
        symbol = ((symbol % 5) + 5) % 5;
        if (symbol == 0) { // citrus starburst
            for (int i = 0; i < 5; i++) { float a = 1.5708f + i * 1.25664f; Line(k + i, p, p + new Pt(Cos(a), Sin(a)) * (.24f * s), .12f * s, gold, 24); }
            Dot(k + "core", p, .23f * s, gold, 24); Star(k + "shine", p + new Pt(-.06f, .07f) * s, .045f * s, White, 25);
        } else if (symbol == 1) { // votive skull from pixels
            Dot(k + "skull", p + new Pt(0, .04f) * s, .36f * s, red, 24); Shape(k + "jaw", "Pixel", p + new Pt(0, -.13f) * s, .22f * s, .13f * s, red, 24);
            for (int i = 0; i < 2; i++) Dot(k + "eye" + i, p + new Pt(i == 0 ? -.075f : .075f, .05f) * s, .08f * s, Col(.13f, .035f, .1f), 25);
        } else if (symbol == 2) { // cyan diamond
            Shape(k + "diamond", "Pixel", p, .3f * s, .3f * s, blue, 24, 45); Line(k + "cut", p + new Pt(-.17f,.03f)*s, p + new Pt(.17f,.03f)*s, .025f*s, Col(.7f,1,1), 25); Line(k + "facet", p + new Pt(0,.19f)*s, p + new Pt(0,-.19f)*s, .02f*s, Col(.7f,1,1), 25);
        } else if (symbol == 3) { // cherry pair
            for (int i = 0; i < 2; i++) { Pt c = p + new Pt(i == 0 ? -.1f : .1f, -.06f) * s; Dot(k + "cherry" + i, c, .23f * s, pink, 24); Line(k + "stem" + i, c + new Pt(0,.1f)*s, p + new Pt(0,.24f)*s, .035f*s, Col(.2f,.65f,.25f), 24); Dot(k + "shine" + i, c + new Pt(-.035f,.045f) * s, .055f * s, Col(1,.85f,.8f), 25); }
        } else { // king crown with a visible gem
            Line(k + "crown", p + new Pt(-.19f,-.1f)*s, p + new Pt(.19f,-.1f)*s, .12f*s, gold, 24);
            for (int i = 0; i < 3; i++) Line(k + "point" + i, p + new Pt((i - 1) * .15f, -.06f) * s, p + new Pt((i - 1) * .18f, .15f) * s, .1f * s, gold, 24);
            Dot(k + "gem", p, .065f * s, Col(.6f, .25f, 1), 25);
        }
    }
    /// <summary>
    /// Draws a slot machine above each player whose spin started within the last 3 s. Returns at
    /// once when the optional LetItRide assembly is not loaded.
    /// </summary>
    static void Slots(float t) {
        Type m; try { m = T("LetItRide.Machine"); } catch (TypeLoadException) { return; }
        IDictionary states = G(m, "States") as IDictionary; if (states == null) return;
        foreach (DictionaryEntry e in states) {
            object state = e.Value; float age = t - F(G(state, "SpinFrom"));
            if (age < 0 || age > 3) continue;
            object p = C(R("Util"), "PlayerById", (int)e.Key); if (!Live(p) || !B(C(R("Util"), "Alive", p))) continue;
            // Size comes from the absolute x scale of the player's transform clamped to .7..1.5,
            // so flipped players do not shrink it.
            float s = Clamp(Math.Abs(F(G(G(G(p, "transform"), "localScale"), "x"))), .7f, 1.5f);
            Pt at = Pos(p) + new Pt(0, 2.3f * s); string key = "slotV" + e.Key + "/";
            Shape(key + "shadow", "Glow", at, 3.4f * s, 2f * s, Col(.03f, .025f, .09f, .35f), 10);
            Shape(key + "rim", "Pixel", at, 2.54f * s, 1.35f * s, Col(1, .67f, .12f), 19);
            Shape(key + "body", "Pixel", at + new Pt(0, .015f) * s, 2.4f * s, 1.2f * s, Col(.6f, .04f, .13f), 20);
            Shape(key + "recess", "Pixel", at, 2.13f * s, .87f * s, Col(.13f, .035f, .065f), 21);
            for (int bulb = 0; bulb < 12; bulb++) {
                // Twelve bulbs chase at 10 steps per second, with every third one lit.
                float bx = (bulb - 5.5f) * .19f * s; bool lit = (bulb + (int)(t * 10)) % 3 == 0;
                Dot(key + "bulb" + bulb, at + new Pt(bx, .57f * s), .067f * s, lit ? Col(1, 1, .7f) : Col(.88f, .39f, .08f), 22);
                if (lit) Shape(key + "bulbGlow" + bulb, "Glow", at + new Pt(bx, .57f * s), .18f * s, .18f * s, Col(1, .7f, .1f, .35f), 21);
            }
            for (int reel = 0; reel < 3; reel++) {
                Pt q = at + new Pt((reel - 1) * .7f * s, 0); Shape(key + "window" + reel, "Pixel", q, .62f * s, .73f * s, Col(1, .96f, .79f), 22);
                // Reels stop at .99, 1.35 and 1.71 s. While moving they cycle symbols at 14 per
                // second, offset per reel; after stopping they show Machine.Stopped for the
                // outcome and reel.
                float stop = 1.8f * (.55f + .2f * reel); bool moving = age < stop; int symbol = moving ? (int)(age * 14 + reel * 2) : I(C(m, "Stopped", I(G(state, "Outcome")), reel));
                // The vertical wiggle repeats with each symbol change and is zero once the reel
                // stops.
                float wiggle = moving ? (.5f - age * 14f % 1f) * .35f * s : 0;
                SlotSymbol(key + "symbol" + reel + "/", q + new Pt(0, wiggle), symbol, s);
                Line(key + "windowTop" + reel, q + new Pt(-.29f, .34f) * s, q + new Pt(.29f, .34f) * s, .05f * s, Col(.8f, .58f, .23f, .65f), 26);
            }
            // The lever goes down over .25 s and returns over the next .3 s. At age .4 that is 1 ×
            // (1 - .5) = .5, half pulled.
            float pull = Clamp(age / .25f, 0, 1) * (1 - Clamp((age - .25f) / .3f, 0, 1));
            Pt knob = at + new Pt(1.48f, .56f - .8f * pull) * s;
            Line(key + "lever", at + new Pt(1.19f,-.22f) * s, knob, .075f * s, Col(.65f,.73f,.82f), 21); Dot(key + "knob", knob, .27f * s, Col(1, .15f, .25f), 22);
            Dot(key + "knobShine", knob + new Pt(-.045f,.055f) * s, .07f * s, Col(1,.8f,.75f), 23);
            // The result bar appears at 1.8 s, after all reels stop: gold with orbiting stars for
            // outcome 1, red for negative outcomes and cyan otherwise.
            if (age >= 1.8f) {
                int outcome = I(G(state, "Outcome")); object win = outcome == 1 ? Col(1, .84f, .23f) : outcome < 0 ? Col(1, .18f, .3f) : Col(.3f, .85f, 1);
                Line(key + "result", at + new Pt(-1.12f, -.56f) * s, at + new Pt(1.12f, -.56f) * s, .06f * s, win, 25);
                if (outcome == 1) for (int i = 0; i < 8; i++) { float a = i * .7854f + t; Star(key + "win" + i, at + new Pt(Cos(a) * 1.55f, Sin(a) * .9f) * s, .065f * s, win, 26); }
            }
        }
    }
    static object ottoSource; static object ottoClip; static bool ottoLoaded;
    /// <summary>
    /// Plays the looping Otto track while a disco is active and stops it otherwise. The WAV next to
    /// the assembly is parsed at most once; a missing or bad file leaves no clip and the track
    /// silently never plays.
    /// </summary>
    static void OttoAudio(bool active) {
        if (!active) { if (Live(ottoSource)) C(ottoSource, "Stop"); return; }
        if (!ottoLoaded) {
            // Set before parsing, so a file that throws is not read again; Safe reports the
            // failure once.
            ottoLoaded = true;
            string path = Path.Combine(Path.GetDirectoryName(typeof(Visuals).Assembly.Location), "OttoDisco.wav");
            if (File.Exists(path)) using (BinaryReader r = new BinaryReader(File.OpenRead(path))) {
                // This small parser accepts canonical PCM16 WAV and validates the chunk bounds.
                if (new string(r.ReadChars(4)) != "RIFF") throw new InvalidDataException("OttoDisco.wav must be PCM16 WAV");
                r.ReadInt32();
                if (new string(r.ReadChars(4)) != "WAVE") throw new InvalidDataException("Invalid WAV");
                int channels = 0, rate = 0; byte[] data = null;
                // Walks RIFF chunks while a full 8-byte header remains, rejecting any chunk whose
                // size runs past the end of the stream.
                while (r.BaseStream.Position + 8 <= r.BaseStream.Length) {
                    string id = new string(r.ReadChars(4)); int size = r.ReadInt32(); if (size < 0 || size > r.BaseStream.Length - r.BaseStream.Position) throw new InvalidDataException("WAV chunk");
                    long next = r.BaseStream.Position + size;
                    // The fmt chunk must declare PCM format 1 and 16-bit samples; the byte rate
                    // and block align between them are skipped.
                    if (id == "fmt ") { if (size < 16 || r.ReadInt16() != 1) throw new InvalidDataException("Use PCM16 WAV"); channels = r.ReadInt16(); rate = r.ReadInt32(); r.ReadInt32(); r.ReadInt16(); if (r.ReadInt16() != 16) throw new InvalidDataException("Use 16-bit WAV"); }
                    else if (id == "data") data = r.ReadBytes(size);
                    // Seeking to the recorded end skips any extra fmt bytes and unknown chunks;
                    // odd-sized chunks are followed by a pad byte per RIFF alignment.
                    r.BaseStream.Position = next + (size % 2);
                }
                // Only mono or stereo data at 8 to 96 kHz whose length is a whole number of frames
                // is accepted.
                if (data == null || channels < 1 || channels > 2 || rate < 8000 || rate > 96000 || data.Length % (channels * 2) != 0)
                    throw new InvalidDataException("Unsupported WAV");
                float[] samples = new float[data.Length / 2];
                for (int i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(data, i * 2) / 32768f;
                // AudioClip.Create takes frames, not samples: 176400 bytes of stereo data give
                // 88200 samples and 44100 frames.
                ottoClip = C(T("UnityEngine.AudioClip"), "Create", "Otto Disco", samples.Length / channels, channels, rate, false);
                C(ottoClip, "SetData", samples, 0);
            }
        }
        if (!Live(ottoClip)) return;
        if (!Live(ottoSource)) {
            object go = Activator.CreateInstance(T("UnityEngine.GameObject"), "CGC_OttoDisco");
            ottoSource = C(go, "AddComponent", T("UnityEngine.AudioSource"));
            C(T("UnityEngine.Object"), "DontDestroyOnLoad", go);
            S(ottoSource, "clip", ottoClip); S(ottoSource, "loop", true); S(ottoSource, "playOnAwake", false); S(ottoSource, "volume", .6f); S(ottoSource, "spatialBlend", 0f);
        }
        S(ottoSource, "pitch", F(G(T("UnityEngine.Time"), "timeScale")));
        if (!B(G(ottoSource, "isPlaying"))) C(ottoSource, "Play");
    }

    class ObjFx { public int pid, id; public float until; }
    /// <summary>
    /// Enchanted launched objects keyed by owner and object id. Enchant packs pid into the high 32
    /// bits and id, as unsigned, into the low 32; pid 3 with id -1 gives 0x00000003FFFFFFFF.
    /// </summary>
    static Dictionary<long, ObjFx> objects = new Dictionary<long, ObjFx>();
    /// <summary>
    /// Each enchantment shows for 13 s; enchanting again restarts that time.
    /// </summary>
    public static void Enchant(int pid, int id) { objects[((long)pid << 32) | (uint)id] = new ObjFx { pid = pid, id = id, until = Time + 13f }; }
    public static void EndEnchant(int pid, int id) { objects.Remove(((long)pid << 32) | (uint)id); }
    /// <summary>
    /// Puts eyes, frowning brows, a spell arc and two orbiting stars on an object, doing nothing
    /// when it is gone.
    /// </summary>
    static void ObjectFace(string k, object obj, float t) {
        if (!Live(obj)) return;
        Pt at = Pos(obj);
        Eyes(k, at, .9f);
        Line(k + "browL", at + new Pt(-.32f, .26f), at + new Pt(-.08f, .19f), .055f, Col(.11f, .08f, .18f), 26);
        Line(k + "browR", at + new Pt(.32f, .26f), at + new Pt(.08f, .19f), .055f, Col(.11f, .08f, .18f), 26);
        Arc(k + "spell", at, .67f, t * 2, 3.5f, Col(.65f, .4f, 1, .6f), .035f, 8);
        for (int i = 0; i < 2; i++) { float a = t * 2 + i * 3.14159f; Star(k + "star" + i, at + new Pt(Cos(a), Sin(a)) * .8f, .075f, Col(.82f, .64f, 1, .8f), 18); }
    }
    /// <summary>
    /// Enchanted boxes are dropped once expired or once LaunchedBox.Find no longer returns a live
    /// box; iterating a copy lets entries be removed mid-loop.
    /// </summary>
    static void Objects(float t) {
        foreach (KeyValuePair<long, ObjFx> e in objects.ToArray()) {
            ObjFx f = e.Value;
            object box = C(R("LaunchedBox"), "Find", f.pid, f.id);
            if (t > f.until || !Live(box)) { objects.Remove(e.Key); continue; }
            ObjectFace("object" + e.Key + "/", box, t);
        }
        int loose = 0;
        // Things with a negative Id are drawn from their Loose object, keyed by a running count.
        foreach (object thing in Each(G(X("Spells"), "Things"))) if (I(G(thing, "Id")) < 0) ObjectFace("loose" + loose++ + "/", G(thing, "Loose"), t);
    }
    public static void SpellProjectile(object go) { Track(go, false); }
    public static void PieProjectile(object go) { Track(go, true); }
    /// <summary>
    /// Registers a projectile to decorate for up to 8 s. The list holds at most 64, dropping the
    /// oldest first, and last seeds the trail start.
    /// </summary>
    static void Track(object go, bool pie) {
        Safe("projectile", delegate {
            if (!Live(go)) return;
            if (bolts.Count >= 64) bolts.RemoveAt(0);
            bolts.Add(new Bolt { go = go, until = Time + 8, pie = pie, last = Pos(go) });
        });
    }
    /// <summary>
    /// Only a flash at the player's position is shown; duration is not read.
    /// </summary>
    public static void SheepBurst(int pid, float duration) {
        Safe("transformation", delegate {
            object p = C(R("Util"), "PlayerById", pid);
            if (Live(p)) AddFlash(Pos(p), 3);
        });
    }
    class Flash { public Pt at; public float start; public int color; public bool portal; }
    class Bolt { public object go; public float until; public bool pie; public Pt last; }
    static List<Flash> flashes = new List<Flash>();
    static List<Bolt> bolts = new List<Bolt>();
    /// <summary>
    /// Flashes are capped at 24, dropping the oldest; portal marks them for removal by EndDoors.
    /// </summary>
    static void AddFlash(Pt at, int c, bool portal = false) {
        if (flashes.Count >= 24) flashes.RemoveAt(0);
        flashes.Add(new Flash { at = at, start = Time, color = c, portal = portal });
    }
    public static void PortalBurst(float ax, float ay, float bx, float by) {
        if (!CanUseDoors()) return;
        AddFlash(new Pt(ax, ay), 3, true);
        AddFlash(new Pt(bx, by), 1, true);
    }
    /// <summary>
    /// Draws tracked projectiles, expanding flashes and bouncing grocery blobs. Lists are walked
    /// backwards so RemoveAt does not skip entries.
    /// </summary>
    static void Projectiles(float t) {
        for (int i = bolts.Count - 1; i >= 0; i--) {
            Bolt b = bolts[i]; if (!Live(b.go) || t > b.until) { bolts.RemoveAt(i); continue; }
            Pt p = Pos(b.go);
            // Keys use the list index, so when an earlier bolt is removed later bolts take over
            // its sprites on the next tick.
            string k = "bolt" + i + "/";
            if (b.pie) {
                Shape(k + "crust", "Disc", p, .66f, .36f, Col(.88f, .64f, .32f), 20); Shape(k + "cream", "Disc", p + new Pt(0,.05f), .58f, .25f, Col(1,.97f,.86f), 21); Dot(k + "cherry", p + new Pt(0,.16f), .12f, Col(1,.18f,.27f), 22);
            } else {
                Shape(k + "glow", "Glow", p, .9f, .9f, Col(.75f, .35f, 1, .3f), 13);
                for (int star = 0; star < 3; star++) { float a = t * 9 + star * 2.0944f; Star(k + "star" + star, p + new Pt(Cos(a), Sin(a)) * .25f, .055f, Color(star, .8f), 18); }
                Line(k + "trail", b.last, p, .035f, Col(.8f, .5f, 1, .5f), 12);
            }
            // Storing the position makes the trail span from the previous drawn tick to this one.
            b.last = p;
        }
        for (int i = flashes.Count - 1; i >= 0; i--) {
            // Flashes last .55 s: the ring grows from .4 to 2.7 and eight stars fly out while
            // fading.
            Flash f = flashes[i]; float age = (t - f.start) / .55f;
            if (age >= 1) { flashes.RemoveAt(i); continue; }
            string k = (f.portal ? "portalFlash" : "flash") + i + "/";
            Ring(k + "ring", f.at, .4f + age * 2.3f, Color(f.color, (1 - age) * .7f), 14);
            for (int j = 0; j < 8; j++) { float a = j * .7854f; Star(k + j, f.at + new Pt(Cos(a), Sin(a)) * (.25f + age * 1.6f), .1f * (1 - age), Color((j + f.color) % 4, 1 - age), 18); }
        }
        int blobs = 0;
        foreach (object blob in Each(G(X("WildBlobs"), "Live"))) {
            // Only blobs with Bounce set are drawn, and the counter picks apple, milk or bread in
            // turn.
            if (!B(G(blob, "Bounce"))) continue;
            Pt p = P(G(blob, "Pos")); float r = F(G(blob, "Radius")); string k = "grocery" + blobs + "/";
            if (blobs % 3 == 0) { Dot(k + "apple", p, r * 2, Col(.9f, .2f, .15f), 18); Line(k + "stem", p + new Pt(0, r * .5f), p + new Pt(.05f, r * 1.3f), .04f, Col(.4f, .25f, .12f), 19); Shape(k + "leaf", "Disc", p + new Pt(r * .6f, r), r, r * .4f, Col(.4f, .85f, .3f), 20, 25); }
            else if (blobs % 3 == 1) { Shape(k + "milk", "Pixel", p, r * 1.6f, r * 2.3f, Col(.92f, .98f, 1), 18, Sin(t * 4 + blobs) * 12); Shape(k + "label", "Pixel", p, r * 1.25f, r * .75f, Col(.25f, .65f, 1), 19); }
            else { Shape(k + "bread", "Disc", p, r * 2.4f, r * 1.5f, Col(.9f, .66f, .32f), 18, 30); for (int side = 0; side < 2; side++) Line(k + "score" + side, p + new Pt((side - .5f) * r, -r * .3f), p + new Pt((side - .8f) * r, r * .3f), .045f, Col(1, .89f, .6f), 19); }
            blobs++;
        }
    }

    /// <summary>
    /// Decorates a player for each wild trait number that Wild.Has reports, some over the player
    /// and some on the state's own sprites. Face 0 is treated as 1 so facing math never collapses.
    /// </summary>
    static void Wild(object player, object st, string k, Pt p, float s, float t) {
        IDictionary sprites = G(st, "Sprites") as IDictionary;
        float face = F(G(st, "Face")); if (face == 0) face = 1;
        Func<int, bool> has = i => B(C(X("Wild"), "Has", st, i));
        if (has(2)) {
            // Existing crown sprites are disabled so the drawn crown replaces them.
            foreach (string c in new[] { "2_crownL", "2_crownM", "2_crownR" }) if (sprites != null && sprites.Contains(c) && Live(sprites[c])) S(sprites[c], "enabled", false);
            Pt q = p + new Pt(0, 1.02f * s);
            Line(k + "crownbase", q + new Pt(-.4f, 0) * s, q + new Pt(.4f, 0) * s, .17f * s, Col(1, .73f, .12f), 20);
            for (int i = 0; i < 3; i++) { Pt r = q + new Pt((i - 1) * .28f * s, .24f * s); Line(k + "prong" + i, r - new Pt(0, .24f) * s, r, .14f * s, Col(1, .84f, .25f), 20); Dot(k + "gem" + i, r, .1f * s, Color(i), 21); }
            Arc(k + "bossAura", p, s * 1.13f, t * .8f, 2, Col(1, .72f, .15f, .24f), .045f, 12);
        }
        // While stretching, eyes go on the StretchTo tip and three notes bob above the player.
        if (has(3) && t < F(G(st, "StretchUntil"))) { Pt tip = P(G(st, "StretchTo")); Eyes(k + "accordion", tip, .7f * s, face); for (int i = 0; i < 3; i++) Note(k + "accnote" + i, p + new Pt((i - 1) * s, (1.3f + .1f * Sin(t * 8 + i)) * s), .14f, Color(i)); }
        // Craters are added only to rock sprites that exist and are enabled, following their
        // current positions.
        if (has(4)) { for (int i = 0; i < 3; i++) { string c = "4_rock" + i; if (sprites != null && sprites.Contains(c) && Live(sprites[c]) && B(G(sprites[c], "enabled"))) { Pt r = Pos(sprites[c]); Dot(k + "crater" + i, r + new Pt(.07f, .04f) * s, .13f * s, Col(.32f, .36f, .48f), 20); Dot(k + "craterB" + i, r + new Pt(-.1f, -.075f) * s, .065f * s, Col(.4f, .43f, .53f), 20); Star(k + "moonstar" + i, r + new Pt(-.24f, .2f) * s, .045f, Col(.8f, .9f, 1, .7f), 18); } } Arc(k + "orbit", p, 1.8f * s, t * .4f, 1.4f, Col(.65f, .8f, 1, .16f), .025f, 12); }
        if (has(5)) { Pt q = p + new Pt(0, -.55f) * s; Line(k + "basketbase", q + new Pt(-.7f, -.25f) * s, q + new Pt(.65f, -.25f) * s, .06f * s, Col(.7f,.82f,.9f), 18); for (int i = 0; i < 5; i++) Line(k + "basketbar" + i, q + new Pt((i - 2) * .27f,-.25f)*s, q + new Pt((i - 2) * .32f,.35f)*s, .035f*s, Col(.7f,.82f,.9f), 18); Line(k + "basketrim", q + new Pt(-.72f,.35f)*s, q + new Pt(.72f,.35f)*s, .07f*s, Col(.8f,.9f,1), 18); }
        // Each enabled duck sprite gets a head, eye, flapping wing and beak mirrored by face.
        if (has(6)) for (int i = 0; i < 4; i++) { string c = "6_duck" + i; if (sprites != null && sprites.Contains(c) && Live(sprites[c]) && B(G(sprites[c], "enabled"))) { Pt q = Pos(sprites[c]); Dot(k + "duckhead" + i, q + new Pt(.12f * face, .18f), .28f, Col(1, .87f, .27f), 19); Dot(k + "duckeye" + i, q + new Pt(.17f * face, .23f), .058f, Col(.06f,.07f,.1f), 21); Shape(k + "duckwing" + i, "Disc", q + new Pt(-.04f * face, -.01f), .27f, .14f, Col(1,.67f,.12f), 20, Sin(t*12 + i) * 15); Line(k + "duckbeak" + i, q + new Pt(.22f * face,.16f), q + new Pt(.38f * face,.16f), .1f, Col(1,.42f,.08f), 20); } }
        if (has(7)) { for (int i = 0; i < 5; i++) Dot(k + "clownhair" + i, p + new Pt((i - 2) * .21f, .74f + Sin(i) * .08f) * s, .3f * s, Color(i), 19); Shape(k + "shoeL", "Disc", p + new Pt(-.4f,-.8f)*s, .65f*s, .24f*s, Col(1,.2f,.22f), 18, -8); Shape(k + "shoeR", "Disc", p + new Pt(.4f,-.8f)*s, .65f*s, .24f*s, Col(.3f,.6f,1), 18, 8); }
        if (has(8)) { Shape(k + "balloonshine", "Disc", p + new Pt(-.3f, .32f) * s, .14f * s, .38f * s, Col(1,1,1,.5f), 22, -30); for (int i = 0; i < 5; i++) { float y = i * .22f; Line(k + "balloonstring" + i, p + new Pt(Sin(t * 2 + i * .6f) * .1f, -.8f - y) * s, p + new Pt(Sin(t * 2 + (i + 1) * .6f) * .1f, -1.02f - y) * s, .027f, Col(1,1,1,.65f), 13); } }
        if (has(9)) { Shape(k + "fridge", "Pixel", p, 1.35f * s, 1.82f * s, Col(.78f,.86f,.88f), 17); Shape(k + "fridgefront", "Pixel", p + new Pt(-.06f,.02f)*s, 1.14f*s, 1.66f*s, Col(.93f,.98f,.94f), 18); Line(k + "seam", p + new Pt(-.55f,.32f)*s, p + new Pt(.52f,.32f)*s, .045f*s, Col(.38f,.5f,.58f), 19); Line(k + "handle", p + new Pt(.4f,-.18f)*s, p + new Pt(.4f,.18f)*s, .065f*s, Col(.3f,.42f,.48f), 20); Eyes(k + "fridge", p + new Pt(-.1f,.57f)*s, .55f*s); }
        // Eight confetti pieces fall from 2.4s to -.6s above the player in a one-second-plus loop,
        // spinning and fading.
        if (has(10)) { for (int i = 0; i < 8; i++) { float age = (t * .8f + i * .131f) % 1, x = Sin(i * 31) * 2 * s, y = (2.4f - age * 3) * s; Shape(k + "confetti" + i, "Pixel", p + new Pt(x, y), .07f, .13f, Color(i, (1 - age) * .65f), 16, t * 120 + i * 35); } Star(k + "spotlight", p + new Pt(2.5f, 5), .2f, Col(1,.93f,.6f,.6f), 18); }
        // The beacon pulses: alpha is .4 plus .6·max(0, sin 8t), so it is dim for half of each
        // cycle.
        if (has(11)) { Shape(k + "forkbody", "Pixel", p + new Pt(-.27f * face, -.45f)*s, 1.14f*s, .5f*s, Col(1,.68f,.07f), 17); for (int i = 0; i < 2; i++) { Pt q = p + new Pt(i == 0 ? -.65f : .25f, -.78f) * s; Dot(k + "tire" + i, q, .38f * s, Col(.11f,.12f,.15f), 18); Dot(k + "hub" + i, q, .18f * s, Col(.65f,.7f,.72f), 19); } var alpha = .4f + .6f * Math.Max(0, Sin(t * 8)); Shape(k + "beaconGlow", "Glow", p + new Pt(-.25f * face, 1) * s, .55f, .5f, Col(1,.6f,.05f,alpha * .3f), 19); Dot(k + "beacon", p + new Pt(-.25f * face, 1) * s, .16f * s, Col(1,.65f,.1f,alpha), 20); }
        // The printer LED is red while JamUntil is in the future and green otherwise.
        if (has(12)) { Shape(k + "printerbody", "Pixel", p, 1.35f*s, .88f*s, Col(.82f,.85f,.85f), 18); Shape(k + "printertop", "Pixel", p + new Pt(0,.38f)*s, 1.15f*s, .23f*s, Col(.2f,.23f,.28f), 19); Shape(k + "paper", "Pixel", p + new Pt(0,.69f)*s, .68f*s, .4f*s, Col(.97f,.97f,.9f), 18); for (int i = 0; i < 3; i++) Line(k + "printline" + i, p + new Pt(-.23f, .61f + i * .075f) * s, p + new Pt(.18f, .61f + i * .075f) * s, .025f*s, Col(.35f,.4f,.45f), 19); Eyes(k + "printer", p, .65f*s); bool jam = t < F(G(st, "JamUntil")); Dot(k + "printerled", p + new Pt(.48f,-.25f)*s, .1f*s, jam ? Col(1,.15f,.1f) : Col(.35f,1,.55f), 22); }
    }

    /// <summary>
    /// reloads maps an ammo component to its reload end time and drives ReloadIndicator; reloadKeys
    /// is cleared along with it.
    /// </summary>
    static readonly Dictionary<object, float> reloads = new Dictionary<object, float>();
    static readonly Dictionary<object, bool> reloadKeys = new Dictionary<object, bool>();
    static object AmmoFor(object gun) {
        if (!Live(gun)) return null;
        // Passing true also finds an inactive GunAmmo child.
        return C(gun, "GetComponentInChildren", T("GunAmmo"), true);
    }
    /// <summary>
    /// GunFor and OwnerFor find the gun or player whose ammo is this component by scanning every
    /// live player; they return null when none matches.
    /// </summary>
    static object GunFor(object ammo) {
        foreach (object p in Each(G(G(T("PlayerManager"), "instance"), "players")))
            if (Live(p)) { object g = C(R("Util"), "GunOf", p); if (AmmoFor(g) == ammo) return g; }
        return null;
    }
    static object OwnerFor(object ammo) {
        foreach (object p in Each(G(G(T("PlayerManager"), "instance"), "players")))
            if (Live(p) && AmmoFor(C(R("Util"), "GunOf", p)) == ammo) return p;
        return null;
    }
    /// <summary>
    /// Patches target with public static methods of this class named by prefix and postfix, turning
    /// each into a HarmonyMethod. It calls Harmony's five-parameter Patch overload with no
    /// transpiler or finalizer. Single throws unless exactly one such overload exists.
    /// </summary>
    static void HarmonyPatch(object harmony, MethodInfo target, string prefix, string postfix = null) {
        if (target == null) throw new MissingMethodException("GunAmmo patch target");
        Type harmonyMethod = T("HarmonyLib.HarmonyMethod");
        object[] patch = { target, prefix == null ? null : Activator.CreateInstance(harmonyMethod, typeof(Visuals).GetMethod(prefix)),
            postfix == null ? null : Activator.CreateInstance(harmonyMethod, typeof(Visuals).GetMethod(postfix)), null, null };
        harmony.GetType().GetMethods().Single(m => m.Name == "Patch" && m.GetParameters().Length == 5).Invoke(harmony, patch);
    }
    /// <summary>
    /// Returning true from a Harmony prefix lets the original method run.
    /// </summary>
    public static bool AmmoUpdatePrefix(object __instance) { return true; }
    public static bool AmmoReloadPrefix(object __instance) { return true; }
    public static void AmmoShootPostfix(object __instance) { }
    public static void CompleteCardReload(object gun) {
        Safe("card reload", delegate {
            object ammo = AmmoFor(gun); if (!Live(ammo)) return;
            FinishAmmo(ammo, gun);
        });
    }
    /// <summary>
    /// Sets reloadPermit to this ammo only for the duration of ReloadAmmo(true), restoring the
    /// previous value afterwards. Whether or not the reload throws, the pending reload is forgotten
    /// and the gun's isReloading flag is cleared.
    /// </summary>
    static void FinishAmmo(object ammo, object gun) {
        object was = reloadPermit;
        try { reloadPermit = ammo; C(ammo, "ReloadAmmo", true); }
        finally { reloadPermit = was; reloads.Remove(ammo); if (Live(gun)) S(gun, "isReloading", false); }
    }
    public static bool CanFire(object gun) { return true; }
    public static bool RequestReload(object player) { return false; }

    public static void BeginManualReload(int pid) { }

    static object reloadPermit;
    static bool ammoInstalled;
    /// <summary>
    /// True when the ammo's owner carries any loadout bit in the fixed mask; false when no live
    /// owner is found.
    /// </summary>
    static bool WeaponCooldown(object ammo) {
        object p = OwnerFor(ammo); if (!Live(p)) return false;
        long w = Convert.ToInt64(C(R("Loadout"), "Of", p));
        return (w & 1281L) != 0;
    }

    static bool rideWasPlaying;
    /// <summary>
    /// Runs ResetRide once on the tick where portals stop being usable, tracking the last state in
    /// rideWasPlaying.
    /// </summary>
    public static void GameplayTick() {
        Safe("slot lifecycle", delegate {
            bool live = CanUseDoors();
            if (!live && rideWasPlaying) ResetRide();
            rideWasPlaying = live;
        });
    }

    public static void InstallGameplay() { }
    static void ClearReloads() {
        // Cleanup resumes the held weapon, not just its private timer.
        foreach (object ammo in reloads.Keys.ToArray()) {
            // Ammo whose gun can no longer be found is simply dropped with the rest.
            object gun = GunFor(ammo); if (Live(gun)) S(gun, "isReloading", false);
        }
        reloads.Clear(); reloadKeys.Clear();
    }
    /// <summary>
    /// Reload is held if the game's "Reload" action is pressed. Keyboard players may also use the
    /// key below; other players may also use the right stick button when a device is attached.
    /// </summary>
    static bool ReloadHeld(object player) {
        bool action = B(C(R("Controls"), "Action", player, "Reload"));
        if (B(C(R("Controls"), "IsKeyboardPlayer", player)))
            return action || B(C(T("UnityEngine.Input"), "GetKey", System.Enum.ToObject(T("UnityEngine.KeyCode"), 114))); // 'r'
        object device = G(G(G(player, "data"), "playerActions"), "Device");
        return action || (device != null && B(G(G(device, "RightStickButton"), "IsPressed")));
    }
    /// <summary>
    /// Draws a bar under the player while a reload entry exists. Progress is 1 - remaining/total,
    /// with total at least .05 s. With total 2 and .5 s left, progress is .75.
    /// </summary>
    static void ReloadIndicator(object player, float t) {
        object ammo = AmmoFor(C(R("Util"), "GunOf", player));
        float end; if (ammo == null || !reloads.TryGetValue(ammo, out end)) return;
        float total = Math.Max(.05f, F(C(ammo, "ReloadTime")));
        float progress = Clamp(1 - (end - t) / total, 0, 1);
        Pt track = Pos(player) + new Pt(0, -1.1f);
        string k = "reload" + I(G(player, "playerID")) + "/";
        Shape(k + "track", "Pixel", track, 1.2f, .09f, Col(.08f, .11f, .19f, .85f), 18);
        // The fill is shifted by (progress-1)·.6 so its left edge stays at the track's left edge:
        // at .75 its width is .9 and its centre is .15 left of the track's.
        Shape(k + "fill", "Pixel", track + new Pt((progress - 1) * .6f, 0), 1.2f * progress, .06f, Col(.5f, .92f, 1, 1f), 19);
    }

    /// <summary>
    /// Returns a new generator on each call.
    /// </summary>
    public static Random NewRandom() { return new SecureRandom(); }

    /// <summary>
    /// Allows a spin only for the host while portals are usable and Machine's _remove resolves. It
    /// refuses during the .5 s pull cooldown or within 3 s of the last spin start. On success it
    /// pushes NextPull .5 s ahead.
    /// </summary>
    public static bool CanPull(int pid) {
        if (!CanUseDoors() || !B(C(T("LetItRide.Machine"), "IsHost"))) return false;
        Type m = T("LetItRide.Machine"); C(m, "Resolve");
        if (G(m, "_remove") == null) return false;
        object state = C(m, "Of", pid);
        if (Time < F(G(state, "NextPull")) || Time - F(G(state, "SpinFrom")) < 3f) return false;
        S(state, "NextPull", Time + .5f); return true;
    }

    public static bool CanReceiveSpin() { return CanUseDoors(); }
    /// <summary>
    /// Starts a coroutine returned by another call on the LetItRide plugin, ignoring results that
    /// are not enumerators or a missing plugin.
    /// </summary>
    public static void StartReturnedCoroutine(object result) {
        IEnumerator c = result as IEnumerator; if (c == null) return;
        object plugin = G(T("LetItRide.Plugin"), "Instance");
        if (Live(plugin)) C(plugin, "StartCoroutine", c);
    }
    /// <summary>
    /// Clears all slot machine state and destroys its sprites, sound and floating labels. Returns
    /// at once if LetItRide is not loaded. Coroutines are stopped first so none keeps drawing
    /// pieces during cleanup.
    /// </summary>
    public static void ResetRide() {
        Safe("slot reset", delegate {
            Type machine; try { machine = T("LetItRide.Machine"); } catch (TypeLoadException) { return; }
            object plugin = G(T("LetItRide.Plugin"), "Instance");
            if (Live(plugin)) C(plugin, "StopAllCoroutines");
            IDictionary states = G(machine, "States") as IDictionary; if (states != null) states.Clear();
            Type draw = T("LetItRide.Draw");
            IDictionary named = G(draw, "Named") as IDictionary;
            if (named != null) {
                foreach (object sprite in named.Values) if (Live(sprite)) C(T("UnityEngine.Object"), "Destroy", G(sprite, "gameObject"));
                named.Clear();
            }
            IList pieces = G(draw, "Pieces") as IList;
            if (pieces != null) {
                foreach (object piece in pieces) { object s = G(piece, "Sprite"); if (Live(s)) C(T("UnityEngine.Object"), "Destroy", G(s, "gameObject")); }
                pieces.Clear();
            }
            object source = G(draw, "_source"); if (Live(source)) C(source, "Stop");
            foreach (object label in Each(C(T("UnityEngine.Object"), "FindObjectsOfType", T("LetItRide.FloatingLabel"))))
                if (Live(label)) C(T("UnityEngine.Object"), "Destroy", G(label, "gameObject"));
        });
    }
}
}
