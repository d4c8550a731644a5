// Stand-in for the Unity engine: Debug, Application, PlayerPrefs, Resources, Input and scene management.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;
namespace UnityEngine
{
    static class Debug
    {
        internal static void LogException(Exception e)
        {
            Console.Error.WriteLine(e);
            Application.Log(e.GetType().Name + ": " + e.Message, e.StackTrace ?? "", LogType.Exception);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void Log(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
        public static event Func<bool> wantsToQuit;
        public static event Action quitting;
        public static bool runInBackground;
        public static SystemLanguage systemLanguage = SystemLanguage.English;
        static int? quitCode;
        /// <summary>
        /// Nothing exits here. The first call that no wantsToQuit handler vetoes only stores the
        /// exit code and raises quitting, and any call after that does nothing, while Unity also
        /// shuts the player down.
        /// </summary>
        public static void Quit(int exitCode = 0)
        {
            if (quitCode != null) return;
            if (wantsToQuit != null && wantsToQuit.GetInvocationList().Cast<Func<bool>>().Any(f => !f())) return;
            quitCode = exitCode; quitting?.Invoke();
        }
    }

    public static class PlayerPrefs
    {
        /// <summary>
        /// Values are kept only in memory and Save does nothing, so nothing outlives the process,
        /// unlike Unity, which writes them to persistent storage.
        /// </summary>
        static readonly Dictionary<string, object> prefs = new();
        public static int GetInt(string key, int defaultValue = 0) => prefs.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static void SetInt(string key, int value) => prefs[key] = value;
        public static string GetString(string key, string defaultValue = "") => prefs.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static void SetString(string key, string value) => prefs[key] = value;
        public static void Save() { }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.OfType<T>().Where(o => !o.destroyed).ToArray();
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new(), before = new();
        public static Vector2 mouseScrollDelta;
        public static readonly Dictionary<string, float> axes = new();
        public static void SetKey(KeyCode key, bool down) { if (down) held.Add(key); else held.Remove(key); }
        internal static void EndFrame() { before.Clear(); before.UnionWith(held); }
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => held.Contains(key) && !before.Contains(key);
        public static bool GetMouseButton(int button) => held.Contains((KeyCode)(323 + button));
        public static float GetAxis(string axisName) => axes.TryGetValue(axisName, out var v) ? v : 0f;
    }
}
namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public partial struct Scene
    {
        internal string sceneName;
        public int handle;
        public bool IsValid() => handle != 0;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object o) => o is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        static int handles;
        internal static readonly Scene dontDestroyScene = New("DontDestroyOnLoad");
        static Scene active = New("Main");
        static Scene New(string name) => new() { sceneName = name, handle = ++handles };
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;
        public static Scene GetActiveScene() => active;
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var old = active; var scene = New(sceneName);
            if (mode == LoadSceneMode.Single)
            {
                foreach (var g in Object.live.OfType<GameObject>().ToArray())
                    if (!g.destroyed && g.transform.parent is null && g.scene == old) g.DestroyNow();
                sceneUnloaded?.Invoke(old);
                active = scene;
                activeSceneChanged?.Invoke(old, scene);
            }
            sceneLoaded?.Invoke(scene, mode);
        }
    }
}
