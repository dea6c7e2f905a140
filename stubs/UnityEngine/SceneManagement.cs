// Stand-in of the game engine's scene management. The host registers each scene by name with an action
// that builds the scene's root GameObjects (SceneManager.RegisterScene); loading runs that action.
// Single loads destroy the previous scenes' objects except those kept by DontDestroyOnLoad.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public enum UnloadSceneOptions
    {
        None,
        UnloadAllEmbeddedSceneObjects
    }

    internal sealed class SceneData
    {
        static int _nextHandle = 1;

        public SceneData(string name, int buildIndex)
        {
            Name = name;
            BuildIndex = buildIndex;
            Handle = _nextHandle++;
        }

        public string Name;
        public readonly int BuildIndex;
        public readonly int Handle;
        public bool IsLoaded;

        public IEnumerable<GameObject> Roots
            => GameObject.AllGameObjects().Where(g => g.transform.parent == null && g.SceneData == this);
    }

    public struct Scene : IEquatable<Scene>
    {
        readonly SceneData _data;

        internal Scene(SceneData data) => _data = data;

        internal SceneData Data => _data;

        public string name
        {
            get => _data?.Name;
            set { if (_data != null) _data.Name = value; }
        }
        public int buildIndex => _data?.BuildIndex ?? -1;
        public int handle => _data?.Handle ?? 0;
        public bool isLoaded => _data != null && _data.IsLoaded;
        /// <summary>
        /// The path is built from the name under one fixed folder; Unity returns the scene asset's
        /// actual project path.
        /// </summary>
        public string path => _data == null ? "" : "Assets/Scenes/" + _data.Name + ".unity";
        public int rootCount => _data?.Roots.Count() ?? 0;
        public bool IsValid() => _data != null;

        public GameObject[] GetRootGameObjects() => _data?.Roots.ToArray() ?? new GameObject[0];
        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            rootGameObjects.AddRange(GetRootGameObjects());
        }

        public static bool operator ==(Scene lhs, Scene rhs) => lhs._data == rhs._data;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs._data != rhs._data;
        public bool Equals(Scene other) => _data == other._data;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        static readonly List<(string name, Action build)> _registered = new List<(string, Action)>();
        static readonly List<SceneData> _loaded = new List<SceneData>();
        static SceneData _active;
        static SceneData _building;

        internal static readonly SceneData DontDestroyOnLoadScene = new SceneData("DontDestroyOnLoad", -1) { IsLoaded = true };

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        // The scene new GameObjects go into: the one being built, else the active one.
        internal static SceneData ActiveSceneData
        {
            get
            {
                if (_building != null) return _building;
                if (_active == null)
                {
                    _active = new SceneData("Untitled", -1) { IsLoaded = true };
                    _loaded.Add(_active);
                }
                return _active;
            }
        }

        // Host call: registers a scene by name (its build index is the registration order).
        public static void RegisterScene(string name, Action buildRootObjects)
        {
            _registered.RemoveAll(s => s.name == name);
            _registered.Add((name, buildRootObjects));
        }

        public static int sceneCount => _loaded.Count;

        public static Scene GetActiveScene() => new Scene(ActiveSceneData);

        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded) throw new ArgumentException("SceneManager.SetActiveScene failed; scene is not loaded and therefore cannot be set active");
            var old = _active;
            _active = scene.Data;
            if (old != _active) activeSceneChanged?.Invoke(new Scene(old), scene);
            return true;
        }

        public static Scene GetSceneAt(int index) => new Scene(_loaded[index]);
        public static Scene GetSceneByName(string name) => new Scene(_loaded.FirstOrDefault(s => s.Name == name));
        public static Scene GetSceneByBuildIndex(int buildIndex) => new Scene(_loaded.FirstOrDefault(s => s.BuildIndex == buildIndex));

        public static Scene CreateScene(string sceneName)
        {
            var data = new SceneData(sceneName, -1) { IsLoaded = true };
            _loaded.Add(data);
            return new Scene(data);
        }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => Load(IndexOf(sceneName), mode);
        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => Load(sceneBuildIndex, mode);

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => LoadAsync(IndexOf(sceneName), mode);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(sceneBuildIndex, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode) => LoadAsync(sceneBuildIndex, mode);

        static int IndexOf(string sceneName)
        {
            var index = _registered.FindIndex(s => s.name == sceneName || s.name.EndsWith("/" + sceneName));
            if (index < 0) throw new ArgumentException($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings.");
            return index;
        }

        static AsyncOperation LoadAsync(int index, LoadSceneMode mode)
        {
            if (index < 0 || index >= _registered.Count) throw new ArgumentException($"Scene with build index {index} couldn't be loaded.");
            var operation = new AsyncOperation();
            PlayerLoop.AddPending(() =>
            {
                operation.progress = 0.9f;
                if (!operation.allowSceneActivation) return false;
                Load(index, mode);
                operation.Complete();
                return true;
            });
            return operation;
        }

        /// <summary>
        /// The load runs at once, so the new scene's objects exist as soon as LoadScene returns.
        /// Unity completes a LoadScene call in the next frame.
        /// </summary>
        static void Load(int index, LoadSceneMode mode)
        {
            if (index < 0 || index >= _registered.Count) throw new ArgumentException($"Scene with build index {index} couldn't be loaded.");
            var (name, build) = _registered[index];
            if (mode == LoadSceneMode.Single)
                foreach (var old in _loaded.ToList())
                    Unload(old);
            var data = new SceneData(name, index);
            _loaded.Add(data);
            var previousBuilding = _building;
            _building = data;
            PlayerLoop.BeginSceneBuild();
            try
            {
                build?.Invoke();
                data.IsLoaded = true;
            }
            finally
            {
                _building = previousBuilding;
                PlayerLoop.EndSceneBuild();
            }
            var scene = new Scene(data);
            if (mode == LoadSceneMode.Single || _active == null || !_active.IsLoaded) SetActiveScene(scene);
            sceneLoaded?.Invoke(scene, mode);
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene) => UnloadSceneAsync(scene, UnloadSceneOptions.None);
        /// <summary>
        /// options is ignored in this stub.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene, UnloadSceneOptions options) => UnloadAsync(scene.Data);
        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadAsync(GetSceneByName(sceneName).Data);
        public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex) => UnloadAsync(GetSceneByBuildIndex(sceneBuildIndex).Data);

        static AsyncOperation UnloadAsync(SceneData data)
        {
            // Unity refuses to unload the only loaded scene; this stub unloads it.
            if (data == null || !_loaded.Contains(data)) return null;
            var operation = new AsyncOperation();
            PlayerLoop.AddPending(() =>
            {
                Unload(data);
                operation.Complete();
                return true;
            });
            return operation;
        }

        static void Unload(SceneData data)
        {
            foreach (var root in data.Roots.ToList())
                Object.DestroyImmediate(root);
            data.IsLoaded = false;
            _loaded.Remove(data);
            if (_active == data)
            {
                _active = _loaded.FirstOrDefault();
            }
            sceneUnloaded?.Invoke(new Scene(data));
        }
    }
}
