// Stand-in for UnityEngine's UI, scene management and rendering helpers as plain data, so the plug-ins run without the engine.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UI
{
    public abstract class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public Material material;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite;
        public bool preserveAspect;
        public Type type;
        public float fillAmount = 1f;
        public void SetNativeSize() { if (sprite != null && rectTransform != null) rectTransform.sizeDelta = sprite.rect.size; }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal string m_Name; internal int m_Index;
        public string name => m_Name;
        public int buildIndex => m_Index;
        public string path => "Assets/" + m_Name + ".unity";
        public bool isLoaded => m_Name != null;
        public bool IsValid() => m_Name != null;
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects() => Engine.gameObjects.Where(g => !g.destroyed && g.transform.par == null && !g.keep).ToArray();
        public static bool operator ==(Scene a, Scene b) => a.m_Name == b.m_Name;
        public static bool operator !=(Scene a, Scene b) => a.m_Name != b.m_Name;
        public override bool Equals(object o) => o is Scene s && s == this;
        public override int GetHashCode() => m_Name?.GetHashCode() ?? 0;
    }

    public static class SceneManager
    {
        // The one scene of this stand-in; loading it again destroys every object not kept by DontDestroyOnLoad, then raises sceneLoaded.
        static Scene active = new Scene { m_Name = "Main", m_Index = 0 };
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;
        public static int sceneCount => 1;
        public static int sceneCountInBuildSettings => 1;
        public static Scene GetActiveScene() => active;
        public static Scene GetSceneAt(int i) => active;
        public static Scene GetSceneByName(string n) => n == active.m_Name ? active : default;
        public static bool SetActiveScene(Scene s) => s == active;
        public static void LoadScene(int index) => LoadScene(active.m_Name);
        public static void LoadScene(string name) => LoadScene(name, LoadSceneMode.Single);
        public static void LoadScene(string name, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Additive) { Debug.LogWarning("Additive scene loads are not supported by the stand-in"); return; }
            Scene old = active;
            foreach (var g in old.GetRootGameObjects()) Object.Destroy(g);
            active = new Scene { m_Name = string.IsNullOrEmpty(name) ? old.m_Name : name, m_Index = 0 };
            Engine.AfterFrame(() =>
            {
                Time.LevelLoaded();
                sceneUnloaded?.Invoke(old);
                sceneLoaded?.Invoke(active, LoadSceneMode.Single);
                activeSceneChanged?.Invoke(old, active);
            });
        }
        public static AsyncOperation LoadSceneAsync(string name, LoadSceneMode mode = LoadSceneMode.Single) { LoadScene(name, mode); return new AsyncOperation(); }
        internal static void Reset() { active = new Scene { m_Name = "Main", m_Index = 0 }; sceneLoaded = null; sceneUnloaded = null; activeSceneChanged = null; }
    }
}

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone => true;
        public float progress => 1f;
        public bool allowSceneActivation { get; set; } = true;
    }
}

namespace UnityEngine.Rendering
{
    public sealed class SortingGroup : Behaviour
    {
        public int sortingOrder;
        public string sortingLayerName = "Default";
        public int sortingLayerID;
    }
}
