/*
 * Loads a list of scenes additively, one after another, from inside the loading scene, and
 * publishes overall progress and a single completion event. Initialize hands the Run coroutine to
 * the AsyncProcessor. Run picks either scene names or build indices and binds itself and any extra
 * bindings into each loaded scene's container. After the last scene it waits until CompleteLoading
 * is called, either by scene code or by the StandardLoadCompleteDetector bound into the last
 * scene. SceneLoaded then emits once and completes, which is what LoaderPopupUpdater listens for.
 */
using Zenject;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;
using UniRx;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public class BasicSceneLoader : IInitializable
    {
        readonly AsyncProcessor _asyncProcessor;
        /// <summary>
        /// Fires once at the end of Run and is then completed; a Subject does not replay, so
        /// subscribers must attach before loading finishes to see the value.
        /// </summary>
        readonly Subject<Unit> _sceneLoaded = new Subject<Unit>();

        [Inject(Optional = true)]
        Canvas _canvas = null;

        [Inject]
        ZenjectSceneLoader _sceneLoader = null;

        /// <summary>
        /// Scene made active after all loads finish; it is read only in the name branch, just as
        /// _activeSceneIndex is read only in the index branch.
        /// </summary>
        [Inject(Optional = true, Id = "Active")]
        string _activeSceneName = null;
        [Inject(Optional = true, Id = "Active")]
        int? _activeSceneIndex = null;

        /// <summary>
        /// When this is null or empty the index list is used instead, so one of the two lists must
        /// carry scenes; names win if both are given.
        /// </summary>
        [Inject(Optional = true)]
        string[] _sceneNames = null;
        [Inject(Optional = true)]
        int[] _sceneIndices = null;

        [Inject(Optional = true)]
        Action<string, DiContainer> _extraBindingsHandler = null;
        [Inject(Optional = true)]
        Action<int, DiContainer> _extraBindingsHandlerByIndex = null;

        /// <summary>
        /// When true no StandardLoadCompleteDetector is bound, so something in the loaded scenes
        /// must call CompleteLoading or Run never gets past its final wait.
        /// </summary>
        bool _customCompleteTrigger;

        readonly ReactiveProperty<float> _progress;

        /// <summary>
        /// Set by CompleteLoading and polled by Run each frame once every scene has loaded.
        /// </summary>
        bool _loadComplete;

        public BasicSceneLoader(
            AsyncProcessor asyncProcessor,
            [InjectOptional]bool customCompleteTrigger)
        {
            _progress = new ReactiveProperty<float>();

            _asyncProcessor = asyncProcessor;

            _customCompleteTrigger = customCompleteTrigger;
        }

        public IObservableRx<float> Progress
        {
            get { return _progress; }
        }

        public IObservableRx<Unit> SceneLoaded
        {
            get { return _sceneLoaded; }
        }

        /// <summary>
        /// Starts Run as a coroutine on the AsyncProcessor; no loading happens until Zenject calls
        /// this.
        /// </summary>
        public void Initialize()
        {
            _asyncProcessor.Process(Run());
        }

        /// <summary>
        /// Only sets the flag; the completion event is raised on a later frame when Run checks it,
        /// and only after all scenes have finished loading.
        /// </summary>
        public void CompleteLoading()
        {
            _loadComplete = true;
        }

        IEnumerator Run()
        {
            // Names take priority; the index branch asserts that indices were supplied, because
            // otherwise there is nothing to load.
            if (_sceneNames == null || _sceneNames.Length == 0)
            {
                Assert.IsNotNull(_sceneIndices, "scene indicies list was null");
                Assert.That(_sceneIndices.Length != 0, "scene indicies list was empty");

                for (int i = 0; i < _sceneIndices.Length; i++)
                {
                    var sceneIndex = _sceneIndices[i];

                    Log.Info("Loading scene '{0}'", sceneIndex);

                    var loader = _sceneLoader.LoadSceneAsync(
                        sceneIndex, LoadSceneMode.Additive,
                        (DiContainer container) =>
                        {
                            // Binding this instance lets code in the loaded scene reach the
                            // loader, for example to call CompleteLoading when a custom trigger is
                            // used.
                            container.BindInstance(this);

                            if (_extraBindingsHandlerByIndex != null)
                            {
                                _extraBindingsHandlerByIndex(sceneIndex, container);
                            }

                            // Only the last scene gets the detector, so completion is only checked
                            // once every scene is present.
                            if (i == _sceneIndices.Length - 1 && !_customCompleteTrigger)
                            {
                                container.BindInterfacesTo<StandardLoadCompleteDetector>().AsSingle();
                            }
                        });

                    while (!loader.isDone)
                    {
                        // Spreads progress evenly over the scenes: with 4 scenes and the third (i
                        // = 2) at 0.5, the value is (2 + 0.5) / 4 = 0.625.
                        var progress = (float)(i + loader.progress) / _sceneIndices.Length;

                        _progress.Value = progress;
                        yield return null;
                    }
                }

                // Set only after every scene is loaded, since a scene has to be loaded before it
                // can be made active.
                if (_activeSceneIndex != null)
                {
                    SceneManager.SetActiveScene(
                        SceneManager.GetSceneByBuildIndex(_activeSceneIndex.Value));
                }
            }
            else
            {
                Assert.That(_sceneNames.Length != 0, "scene names list was empty");

                for (int i = 0; i < _sceneNames.Length; i++)
                {
                    var sceneName = _sceneNames[i];

                    Log.Info("Loading scene '{0}'", sceneName);

                    var loader = _sceneLoader.LoadSceneAsync(
                        sceneName, LoadSceneMode.Additive,
                        (DiContainer container) =>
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
                        var progress = (float)(i + loader.progress) / _sceneNames.Length;

                        _progress.Value = progress;
                        yield return null;
                    }
                }

                if (_activeSceneName != null)
                {
                    SceneManager.SetActiveScene(
                        SceneManager.GetSceneByName(_activeSceneName));
                }
            }

            // Holds back the completion event until CompleteLoading has been called, whether by
            // the detector or by scene code.
            while (!_loadComplete)
            {
                yield return null;
            }

            _sceneLoaded.OnNext(Unit.Default);
            // Completing the subject means SceneLoaded cannot fire again for this loader.
            _sceneLoaded.OnCompleted();
        }
    }
}
