// Replacement of the DI container the program was written for: contexts. A context is a
// MonoBehaviour that owns a container, installs its installers into it, injects the game
// objects it covers and drives the container's kernel from the engine's player loop.
// ProjectContext: one per run, made on first use, parent of every scene. SceneContext: one per
// scene. GameObjectContext: a sub-container on a game object (a prefab copy).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Zenject
{
    public abstract class Context : MonoBehaviour
    {
        // The installers of this context, as the engine would read them from the scene or prefab.
        public List<MonoInstaller> Installers = new List<MonoInstaller>();
        public List<ScriptableObjectInstaller> ScriptableObjectInstallers = new List<ScriptableObjectInstaller>();
        // Plain installers, built by the container.
        public List<Type> InstallerTypes = new List<Type>();

        MonoKernel _kernel;

        public DiContainer Container { get; protected set; }

        internal bool IsInstalled { get; private set; }

        protected void InstallInstallers(Action<DiContainer> extraBindings)
        {
            extraBindings?.Invoke(Container);
            foreach (var type in InstallerTypes)
            {
                ((IInstaller)Container.Instantiate(type)).InstallBindings();
            }
            foreach (var installer in ScriptableObjectInstallers)
            {
                Container.Inject(installer);
                installer.InstallBindings();
            }
            foreach (var installer in Installers)
            {
                Container.Inject(installer);
                installer.InstallBindings();
            }
        }

        protected void Finish<TKernel>(IEnumerable<GameObject> injectables)
            where TKernel : MonoKernel
        {
            Container.Bind<TKernel>().AsSingle();
            if (typeof(TKernel) != typeof(MonoKernel))
            {
                Container.Bind<MonoKernel>().To<TKernel>().FromResolve();
            }
            foreach (var gameObject in injectables)
            {
                foreach (var behaviour in gameObject.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (behaviour != null && !(behaviour is Context) && !(behaviour is MonoInstallerBase))
                    {
                        Container.QueueForInject(behaviour);
                    }
                }
            }
            Container.ResolveRoots();
            _kernel = Container.Resolve<TKernel>();
            IsInstalled = true;
        }

        protected void InitializeKernel()
        {
            _kernel?.Initialize();
        }

        void Update()
        {
            _kernel?.Tick();
        }

        void FixedUpdate()
        {
            _kernel?.FixedTick();
        }

        void LateUpdate()
        {
            _kernel?.LateTick();
        }

        protected virtual void OnDestroy()
        {
            _kernel?.DestroyEverythingInOrder();
        }

        void OnApplicationQuit()
        {
            _kernel?.DestroyEverythingInOrder();
        }
    }

    public class ProjectContext : Context
    {
        static ProjectContext _instance;

        /// <summary>
        /// The installers of the project context, given by the host before its first use (the
        /// engine reads them from the ProjectContext prefab in Resources).
        /// </summary>
        public static readonly List<ScriptableObjectInstaller> DefaultScriptableObjectInstallers = new List<ScriptableObjectInstaller>();

        public static bool HasInstance
        {
            get { return _instance != null; }
        }

        public static ProjectContext Instance
        {
            get
            {
                if (_instance == null)
                {
                    var gameObject = new GameObject("ProjectContext");
                    DontDestroyOnLoad(gameObject);
                    _instance = gameObject.AddComponent<ProjectContext>();
                    _instance.ScriptableObjectInstallers.AddRange(DefaultScriptableObjectInstallers);
                    _instance.Install();
                }
                return _instance;
            }
        }

        void Install()
        {
            Container = new DiContainer();
            Container.DefaultParent = transform;
            Container.BindInstance(this);
            Container.Bind<ZenjectSceneLoader>().AsSingle();
            InstallInstallers(null);
            Finish<ProjectKernel>(new[] { gameObject });
            InitializeKernel();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (_instance == this)
            {
                _instance = null;
            }
        }
    }

    public class SceneContext : Context
    {
        // Extra bindings for the next scene that ZenjectSceneLoader loads.
        internal static Action<DiContainer> NextExtraBindings;

        void Awake()
        {
            Install();
        }

        public void Install()
        {
            if (IsInstalled)
            {
                return;
            }
            var extraBindings = NextExtraBindings;
            NextExtraBindings = null;
            Container = new DiContainer(ProjectContext.Instance.Container);
            // The game objects that the scene's container makes belong to the scene, and go with it.
            Container.DefaultParent = transform;
            Container.BindInstance(this);
            InstallInstallers(extraBindings);
            Finish<SceneKernel>(gameObject.scene.GetRootGameObjects().Where(g => g.GetComponent<ProjectContext>() == null));
        }

        void Start()
        {
            InitializeKernel();
        }
    }

    public class GameObjectContext : Context
    {
        internal static DiContainer CreateFromPrefab(DiContainer parent, UnityEngine.Object prefab)
        {
            var source = prefab as GameObject ?? ((Component)prefab).gameObject;
            var gameObject = UnityEngine.Object.Instantiate(source, parent.DefaultParent, false);
            var context = gameObject.GetComponent<GameObjectContext>() ?? gameObject.AddComponent<GameObjectContext>();
            context.Install(parent);
            return context.Container;
        }

        public void Install(DiContainer parent)
        {
            if (IsInstalled)
            {
                return;
            }
            Container = parent.CreateSubContainer();
            Container.DefaultParent = transform;
            Container.BindInstance(this);
            InstallInstallers(null);
            Finish<MonoKernel>(new[] { gameObject });
        }

        void Start()
        {
            InitializeKernel();
        }
    }

    /// <summary>
    /// Loads a scene like the engine's SceneManager, giving its scene context extra bindings.
    /// </summary>
    public class ZenjectSceneLoader
    {
        public void LoadScene(string sceneName)
        {
            LoadScene(sceneName, LoadSceneMode.Single, null);
        }

        public void LoadScene(string sceneName, LoadSceneMode loadMode)
        {
            LoadScene(sceneName, loadMode, null);
        }

        public void LoadScene(string sceneName, LoadSceneMode loadMode, Action<DiContainer> extraBindings)
        {
            SceneContext.NextExtraBindings = extraBindings;
            SceneManager.LoadScene(sceneName, loadMode);
        }

        public void LoadScene(int sceneIndex, LoadSceneMode loadMode, Action<DiContainer> extraBindings)
        {
            SceneContext.NextExtraBindings = extraBindings;
            SceneManager.LoadScene(sceneIndex, loadMode);
        }

        public AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode loadMode, Action<DiContainer> extraBindings)
        {
            SceneContext.NextExtraBindings = extraBindings;
            return SceneManager.LoadSceneAsync(sceneName, loadMode);
        }

        public AsyncOperation LoadSceneAsync(int sceneIndex, LoadSceneMode loadMode, Action<DiContainer> extraBindings)
        {
            SceneContext.NextExtraBindings = extraBindings;
            return SceneManager.LoadSceneAsync(sceneIndex, loadMode);
        }
    }
}
