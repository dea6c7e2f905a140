/*
 * Loads a list of scenes additively, one after another, through the Zenject scene loader, then
 * waits for a completion flag before it announces the result. Initialize hands the Run coroutine
 * to the async processor. Run publishes fractional progress and binds this loader into each loaded
 * scene's container. On the last scene it also binds a StandardLoadCompleteDetector unless a
 * custom trigger was requested. SceneLoaded fires only after CompleteLoading has set the shared
 * flag.
 */
using System;
using System.Collections;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zenject;

namespace ModestTree.Mellevo
{
    public class BasicSceneLoader : IInitializable
    {
        readonly AsyncProcessor _asyncProcessor;

        [InjectOptional]
        Canvas _canvas;

        [Inject]
        ZenjectSceneLoader _sceneLoader;

        [InjectOptional(Id = "Active")]
        string _activeSceneName;

        /// <summary>
        /// Optional. Only the index branch reads it: after every index has loaded, the scene with
        /// this build index is made active.
        /// </summary>
        [InjectOptional(Id = "Active")]
        int? _activeSceneIndex;

        /// <summary>
        /// Scene names win over indices: the index list is used only when this array is null or
        /// empty.
        /// </summary>
        [InjectOptional]
        string[] _sceneNames;

        [InjectOptional]
        int[] _sceneIndices;

        [InjectOptional]
        Action<string, DiContainer> _extraBindingsHandler;

        [InjectOptional]
        Action<int, DiContainer> _extraBindingsHandlerByIndex;

        /// <summary>
        /// When true, no StandardLoadCompleteDetector is bound by this loader, so other code must
        /// call CompleteLoading or Run keeps waiting.
        /// </summary>
        bool _customCompleteTrigger;
        bool _loadComplete;

        readonly ReactiveProperty<float> _progress;
        /// <summary>
        /// Emits one Unit and then completes, at the end of Run.
        /// </summary>
        readonly Subject _sceneLoaded = new Subject();

        public BasicSceneLoader(AsyncProcessor asyncProcessor, [InjectOptional] bool customCompleteTrigger)
        {
            _progress = new ReactiveProperty<float>();
            _asyncProcessor = asyncProcessor;
            _customCompleteTrigger = customCompleteTrigger;
        }

        public IObservableRx<float> Progress
        {
            get { return _progress;  }
        }

        public IObservableRx<Unit> SceneLoaded
        {
            get { return _sceneLoaded;  }
        }

        public void Initialize()
        {
            // Run yields between polls, so the processor must keep stepping it until the scenes
            // load and CompleteLoading is called.
            _asyncProcessor.Process(Run());
        }

        public void CompleteLoading()
        {
            // The flag is never reset. A call made while scenes are still loading is kept and
            // takes effect as soon as loading ends.
            _loadComplete = true;
        }

        IEnumerator Run()
        {
            // We can load by scene names or scene indexes
            if (_sceneNames == null || _sceneNames.Length == 0)
            {
                Assert.IsNotNull(_sceneIndices, "scene indicies list was null");
                Assert.That(_sceneIndices.Length != 0, "scene indicies list was empty");

                for (int i = 0; i < _sceneIndices.Length; i ++)
                {
                    int sceneIndex = _sceneIndices[i];
                    Log.Info("Loading scene '{0}'", sceneIndex);

                    var loader = _sceneLoader.LoadSceneAsync(
                        sceneIndex, LoadSceneMode.Additive, container =>
                        {
                            container.BindInstance(this);

                            if (_extraBindingsHandlerByIndex != null)
                            {
                                _extraBindingsHandlerByIndex(sceneIndex, container);
                            }

                            // Binding the detector only into the final scene's container ties the
                            // default completion signal to the last scene in the list.
                            if (i == _sceneIndices.Length - 1 && !_customCompleteTrigger)
                            {
                                container.BindInterfacesTo<StandardLoadCompleteDetector>().AsSingle();
                            }
                        });

                    while (!loader.isDone)
                    {
                        // Each scene counts as an equal share of the total. With 4 scenes, the
                        // third (i = 2) at 0.5 gives (2 + 0.5) / 4 = 0.625.
                        float progress = (i + loader.progress) / _sceneIndices.Length;
                        _progress.Value = progress;
                        yield return null;
                    }
                }

                // Runs after the loop, so the target scene is already loaded when it is looked up.
                if (_activeSceneIndex.HasValue)
                {
                    SceneManager.SetActiveScene(SceneManager.GetSceneByBuildIndex(_activeSceneIndex.Value));
                }
            }
            else
            {
                Assert.That(_sceneNames.Length != 0, "scene names list was empty");

                for (int i = 0; i < _sceneNames.Length; i ++)
                {
                    string sceneName = _sceneNames[i];

                    Log.Info("Loading scene '{0}'", sceneName);

                    var loader = _sceneLoader.LoadSceneAsync(
                        sceneName, LoadSceneMode.Additive, container =>
                        {
                            container.BindInstance(this);

                            if (_extraBindingsHandler != null)
                            {
                                _extraBindingsHandler(sceneName, container);
                            }

                            if (i == _sceneNames.Length - 1 && !_customCompleteTrigger)
                            {
                                container.BindInterfacesTo<StandardLoadCompleteDetector>().AsSingle();
                            }
                        });

                    while (!loader.isDone)
                    {
                        float progress = (i + loader.progress) / _sceneNames.Length;
                        _progress.Value = progress;
                        yield return null;
                    }
                }

                if (_activeSceneName != null)
                {
                    SceneManager.SetActiveScene(SceneManager.GetSceneByName(_activeSceneName));
                }
            }

            // Polls the flag set by CompleteLoading; progress is no longer updated here.
            while (!_loadComplete)
            {
                yield return null;
            }

            // OnCompleted follows the single OnNext, so subscribers see exactly one notification
            // from this loader.
            _sceneLoaded.OnNext(Unit.Default);
            _sceneLoaded.OnCompleted();
        }
    }
}
