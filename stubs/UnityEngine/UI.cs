// Stand-in for UnityEngine's UI and scene management as plain data, so the plug-ins run without the engine.
using System;
using System.Linq;

namespace UnityEngine.UI
{
    public abstract class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal string m_Name;
        public string name => m_Name;
        public GameObject[] GetRootGameObjects() => Engine.gameObjects.Where(g => !g.destroyed && g.transform.par == null && !g.keep).ToArray();
    }

    public static class SceneManager
    {
        // The one scene of this stand-in; loading it again destroys every object not kept by DontDestroyOnLoad, then raises sceneLoaded.
        static Scene active = new Scene { m_Name = "Main" };
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => active;
        public static void LoadScene(string name)
        {
            Scene old = active;
            foreach (var g in old.GetRootGameObjects()) Object.Destroy(g);
            active = new Scene { m_Name = string.IsNullOrEmpty(name) ? old.m_Name : name };
            Engine.AfterFrame(() => sceneLoaded?.Invoke(active, LoadSceneMode.Single));
        }
        internal static void Reset() { active = new Scene { m_Name = "Main" }; sceneLoaded = null; }
    }
}

// The project imports this namespace but uses nothing in it: one empty type of the stand-in's own, for the `using` lines.
namespace UnityEngine.Rendering
{
    static class UsingLineOnly { }
}
