// Plain stand-in for UnityEngine.SceneManagement (Unity engine, not served by any registry).
// Scenes are named handles; a registered scene's build action creates its objects when loaded.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Tracks one active scene handle and one queued name; ProcessPendingLoad destroys the old
    /// scene's root objects, gives the new scene a fresh handle, runs its build action, then raises
    /// sceneLoaded.
    /// </summary>
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal const int DontDestroyOnLoadHandle = -1;
        internal readonly int handle;
        internal Scene(int handle) { this.handle = handle; }

        public string name => SceneManager.NameOf(handle);
        public bool IsValid() => handle != 0;

        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object obj) => obj is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        static readonly Dictionary<string, Action> builds = new Dictionary<string, Action>();
        static readonly Dictionary<int, string> names = new Dictionary<int, string>();
        static int active, nextHandle = 1;
        static string pending;

        internal static string NameOf(int handle) =>
            handle == Scene.DontDestroyOnLoadHandle ? "DontDestroyOnLoad" : names.TryGetValue(handle, out var n) ? n : null;

        /// <summary>Stand-in only: names a scene and the action that builds its objects.</summary>
        public static void RegisterScene(string name, Action build) => builds[name] = build;

        public static Scene GetActiveScene() => new Scene(active);

        /// <summary>Queues a single-mode load; it happens at the start of the next frame.</summary>
        public static void LoadScene(string sceneName) => pending = sceneName;

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            // Non-root objects are skipped silently here; Unity throws for them.
            if (go && go.transform.parent == null) go.sceneHandle = scene.handle;
        }

        internal static void ProcessPendingLoad()
        {
            if (pending == null) return;
            string name = pending;
            pending = null;
            if (!builds.TryGetValue(name, out var build)) { Debug.LogError("Scene '" + name + "' is not registered."); return; }
            int old = active;
            foreach (var go in EngineLoop.AllObjects<GameObject>())
                if (go.transform.parent == null && go.sceneHandle == old) Object.DestroyImmediate(go);
            names.Remove(old);
            active = nextHandle++;
            names[active] = name;
            build?.Invoke();
            sceneLoaded?.Invoke(new Scene(active), LoadSceneMode.Single);
        }

        internal static void Reset()
        {
            names.Clear();
            active = 0;
            pending = null;
        }
    }
}
