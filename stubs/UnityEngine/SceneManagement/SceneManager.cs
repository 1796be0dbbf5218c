// Stand-in for the Unity engine (UnityEngine.SceneManagement): scenes are named groups of root GameObjects; no scene
// asset is loaded, so LoadScene gives an empty scene (the program's start builds its scene in code).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    [Serializable]
    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }

        internal static Scene DontDestroyOnLoadScene => new Scene(-1);
        internal SceneManager.Entry Info => SceneManager.Get(m_Handle);

        public string name { get => Info?.name; set { if (Info != null) Info.name = value; } }
        public int buildIndex => Info?.buildIndex ?? -1;
        public bool IsValid() => Info != null;
        public GameObject[] GetRootGameObjects() => Roots().ToArray();
        public void GetRootGameObjects(List<GameObject> rootGameObjects) { rootGameObjects.Clear(); rootGameObjects.AddRange(Roots()); }
        IEnumerable<GameObject> Roots()
        {
            int h = m_Handle;
            return Transform.Roots().Select(t => t.gameObject).Where(g => !g.m_Destroyed && g.scene.m_Handle == h);
        }

        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static partial class SceneManager
    {
        internal sealed class Entry { public string name; public int buildIndex; }

        static readonly Dictionary<int, Entry> s_Scenes = new Dictionary<int, Entry>
        {
            [-1] = new Entry { name = "DontDestroyOnLoad", buildIndex = -1 },
            [1] = new Entry { name = "MainScene", buildIndex = 0 },
        };
        static int s_Active = 1, s_NextHandle = 2;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        internal static Entry Get(int handle) => s_Scenes.TryGetValue(handle, out var e) ? e : null;
        internal static int ActiveHandle => s_Active;

        public static Scene GetActiveScene() => new Scene(s_Active);
        public static Scene GetSceneByName(string name) => new Scene(s_Scenes.FirstOrDefault(p => p.Key >= 0 && p.Value.name == name).Key);

        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.IsValid() || scene.m_Handle < 0) return false;
            s_Active = scene.m_Handle;
            return true;
        }

        public static Scene CreateScene(string sceneName)
        {
            if (s_Scenes.Values.Any(e => e.name == sceneName))
                throw new ArgumentException("A scene with the name '" + sceneName + "' already exists.");
            int h = s_NextHandle++;
            s_Scenes[h] = new Entry { name = sceneName, buildIndex = -1 };
            return new Scene(h);
        }

        /// <summary>
        /// Any index is accepted, and indexes other than 0 get a made-up name. Unity loads only
        /// scenes listed in the build settings and logs an error for any other index.
        /// </summary>
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single) =>
            LoadScene(sceneBuildIndex == 0 ? "MainScene" : "Scene" + sceneBuildIndex, mode);
        /// <summary>
        /// The old scenes and their root objects go at once, and sceneLoaded fires before the call
        /// returns. Unity finishes a LoadScene on the next frame, not immediately.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (var h in s_Scenes.Keys.Where(k => k >= 0).ToList())
                {
                    var unloaded = new Scene(h);
                    foreach (var go in unloaded.GetRootGameObjects()) Object.DestroyImmediate(go);
                    s_Scenes.Remove(h);
                }
            }
            int handle = s_NextHandle++;
            s_Scenes[handle] = new Entry { name = sceneName + sceneName + ".unity", buildIndex = sceneName == "MainScene" ? 0 : -1 };
            if (mode == LoadSceneMode.Single) SetActiveScene(new Scene(handle));
            sceneLoaded?.Invoke(new Scene(handle), mode);
        }
    }
}
