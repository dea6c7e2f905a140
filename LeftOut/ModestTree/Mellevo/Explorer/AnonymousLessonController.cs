/*
 * Runs the lesson-picking step of a shared-link launch across every registered lesson view.
 * StartAnonymousLesson runs a loading task that launches the project to fetch its showcases. It
 * fills each view's list with LessonRowModel rows, with the last opened lesson moved to the top
 * and preselected. It then loops until a lesson is chosen, and on a choice switches the same
 * status object into a lesson launch. LessonRowModel keeps one row view per AnonymousLessonView so
 * selection and disabled styling reach every copy of a row. Scroll position is copied between
 * views only after the user has modified the source list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Mellevo;
using ModestTree.Dalrelor;
using UniRx;
using Zenject;
using ModestTree.Common.Signals;

namespace ModestTree.Mellevo.Explorer
{
    public class AnonymousLessonController : DisposableCollectorBase
    {
        /// <summary>
        /// Wraps one lesson for display in several lesson lists at once; its per-view state is
        /// keyed by the AnonymousLessonView that shows it.
        /// </summary>
        public class LessonRowModel : DisposableCollectorBase
        {
            private readonly LessonsHelper.LessonModel _lessonModel;
            public LessonsHelper.LessonModel LessonModel => _lessonModel;

            public readonly Subject<LessonRowModel> LessonClickedStream = new Subject<LessonRowModel>();

            /// <summary>
            /// Holds the currently attached row view per lesson view; entries exist only between a
            /// row's view-attached and view-detached events.
            /// </summary>
            private readonly Dictionary<AnonymousLessonView, LessonRowView> _lessonRowViews = new Dictionary<AnonymousLessonView, LessonRowView>();
            /// <summary>
            /// One subscription group per lesson view, created lazily in OnRowModelAdded and
            /// flushed on removal or disposal.
            /// </summary>
            private readonly Dictionary<AnonymousLessonView, DisposeGroup> _lessonRowDisposables = new Dictionary<AnonymousLessonView, DisposeGroup>();

            private bool _isSelected;

            public LessonRowModel(LessonsHelper.LessonModel lessonModel)
            {
                _lessonModel = lessonModel;
            }

            /// <summary>
            /// Flushes every per-view group before the base disposal, so no attach or detach
            /// callback can run on a disposed model.
            /// </summary>
            public override void Dispose()
            {
                foreach (var disposables in _lessonRowDisposables.Values)
                {
                    disposables.Flush();
                }

                base.Dispose();
            }

            /// <summary>
            /// Called when the list row for this lesson gets a view; repeated calls for the same
            /// lesson view reuse its existing group rather than creating a second one.
            /// </summary>
            public void OnRowModelAdded(AnonymousLessonView view, IMgListRowModel rowModel)
            {
                if (!_lessonRowDisposables.TryGetValue(view, out var disposables))
                {
                    disposables = new DisposeGroup();
                    _lessonRowDisposables[view] = disposables;
                }

                rowModel.ViewAttachedStream.Subscribe(_ => OnProjectViewAttached(view, rowModel)).AddTo(disposables);
                rowModel.ViewDetachedStream.Subscribe(_ => OnProjectViewDetached(view, rowModel)).AddTo(disposables);
            }

            /// <summary>
            /// Drops and flushes the whole group for this view; it does nothing when the view was
            /// never added.
            /// </summary>
            public void OnRowModelRemoved(AnonymousLessonView view)
            {
                _lessonRowDisposables.TryGetValueAndRemove(view)?.Flush();
            }

            /// <summary>
            /// Restyles only on a real change, and then restyles every currently attached row view,
            /// so all lists show the same selection.
            /// </summary>
            public void SetIsSelected(bool value)
            {
                if (_isSelected != value)
                {
                    _isSelected = value;

                    foreach (var rowView in _lessonRowViews.Values)
                    {
                        rowView.Outline.gameObject.SetActive(_isSelected);
                        rowView.LessonButton.colors = _isSelected ? rowView.SelectedColors : rowView.UnselectedColors;
                    }
                }
            }

            /// <summary>
            /// Dictionary.Add throws if this lesson view already has a row view, so each attach
            /// must be preceded by a detach for the same view.
            /// </summary>
            private void OnProjectViewAttached(AnonymousLessonView view, IMgListRowModel rowModel)
            {
                var rowView = rowModel.View.GetView<LessonRowView>();
                _lessonRowViews.Add(view, rowView);

                // Click and resize subscriptions go into the row's ViewDisposables, so they end
                // with this particular row view.
                rowModel.Events.ControlPress.Subscribe(OnLessonClicked).AddTo(rowModel.ViewDisposables);
                // Re-runs UpdateView when the name's rectangle changes size, so the ellipsis is
                // recomputed for the new width.
                rowView.LessonName.RectTransformDimensionsChanged.Subscribe(_ => UpdateView(rowView)).AddTo(rowModel.ViewDisposables);

                UpdateView(rowView);
            }

            private void OnProjectViewDetached(AnonymousLessonView view, IMgListRowModel rowModel)
            {
                _lessonRowViews.Remove(view);
            }

            /// <summary>
            /// Clicks on lessons that are not supported are ignored, so they never reach
            /// LessonClickedStream.
            /// </summary>
            private void OnLessonClicked()
            {
                if (!_lessonModel.IsSupported)
                {
                    return;
                }

                LessonClickedStream.OnNext(this);
            }

            /// <summary>
            /// Applies name, selection outline, button colours and enabled state; unsupported
            /// lessons get disabled text, a non-interactable panel and a tooltip, while supported
            /// ones clear the tooltip with null.
            /// </summary>
            private void UpdateView(LessonRowView rowView)
            {
                var tooltip = _lessonModel.IsSupported ? null : "Lesson is not valid for current platform";

                rowView.LessonName.SetTextWithEllipsis(_lessonModel.Name);
                rowView.Outline.gameObject.SetActive(_isSelected);
                rowView.LessonButton.colors = _isSelected ? rowView.SelectedColors : rowView.UnselectedColors;
                rowView.LessonName.Color = _lessonModel.IsSupported ? rowView.TextNormalColor : rowView.TextDisabledColor;
                rowView.RootPanel.SetInteractable(_lessonModel.IsSupported);
                rowView.RootPanel.SetTooltip(tooltip);
            }
        }

        private readonly Common.ProductSceneSettings _sceneSettings;
        private readonly FileManifestCache _fileManifestCache;
        private readonly LaunchController _launchController;
        private readonly LessonsHelper _lessonHelper;
        private readonly SignalBus _signalBus;
        /// <summary>
        /// Carries lessons selected in code by SelectLesson; merged with list clicks in the
        /// selection loop.
        /// </summary>
        private readonly Subject<LessonsHelper.LessonModel> _lessonStream = new Subject<LessonsHelper.LessonModel>();
        /// <summary>
        /// Views receive list content and scroll mirroring only while registered here.
        /// </summary>
        private readonly List<AnonymousLessonView> _activeViews = new List<AnonymousLessonView>();

        public AnonymousLessonController(
            Common.ProductSceneSettings sceneSettings,
            FileManifestCache fileManifestCache,
            LaunchController launchController,
            LessonsHelper lessonHelper,
            SignalBus signalBus)
        {
            _sceneSettings = sceneSettings;
            _fileManifestCache = fileManifestCache;
            _launchController = launchController;
            _lessonHelper = lessonHelper;
            _signalBus = signalBus;
        }

        /// <summary>
        /// Call before StartAnonymousLesson, which fills and reads only the views registered at
        /// that point; the scroll subscription lives as long as the view through AddTo.
        /// </summary>
        public void RegisterView(AnonymousLessonView view)
        {
            _activeViews.Add(view);

            view.Panel.LessonList.ScrollValueStream.Subscribe((float value) =>
            {
                OnScrollChanged(view, value);
            }).AddTo(view);
        }

        public void UnregisterView(AnonymousLessonView view)
        {
            _activeViews.Remove(view);
        }

        /// <summary>
        /// Returns true only if a lesson was chosen and its launch status finished successfully;
        /// false on a failed load or on cancellation.
        /// </summary>
        public async Task<bool> StartAnonymousLesson(ProjectsHelper.ProjectModel projectModel, CancellationToken token)
        {
            var prompt = AnonymousLoadingController.GetDisplayPrompt(
                    AnonymousLoadingViewController.LoadingSectionType.Lessons);

            var status = new ExplorerLoadingScreenTaskStatus(
                _sceneSettings,
                _fileManifestCache,
                prompt,
                LoadingScreenType.Lessons,
                token,
                (string message, bool isError) =>
                {
                    // Forwards each loading message to the anonymous view; errors are shown in a
                    // red tone, and all other messages in black.
                    _signalBus.Fire(new AnonymousViewUpdatedSignal(
                        prompt, message, isError ? Colors.rgba(0xA02000FF) : Colors.black));
                });

            KeyValuePair<string, string>[] extraQueryParameters = new KeyValuePair<string, string>[]
                {
                    new KeyValuePair<string, string>("include_lessons", "all")
                };

            // Runs when the loading task succeeds: the cache is cleared first so LaunchProject
            // fetches current lesson data, with lesson and template selection skipped.
            status.Success += _ =>
            {
                // Invalidate current lessons so they will be fetched in a latest version
                _fileManifestCache.InvalidateCache(projectModel.ProjectData.metaData.fileManifest.projectFolder);

                var launchParams = new LaunchController.LaunchTaskParams(
                    extraQueryParameters, projectModel, null, null)
                {
                    RequestType = UnityWebRequestExt.RequestTypes.Product,
                    SkipLessonSelection = true,
                    SkipTemplateSelection = true,
                };
                _launchController.LaunchProject(status, launchParams);
            };

            // Once this completes, status.Projects and status.LastLesson are read below.
            bool result = await status.Start();
            if (!result)
            {
                return false;
            }

            AnonymousLessonController.LessonRowModel selectedRowModel = null;

            foreach (var view in _activeViews)
            {
                // Each view is hidden while its list is rebuilt and shown again afterwards.
                view.SetActive(false);

                // The break at the end of this loop means only the first showcase fills the list.
                foreach (var showcase in status.Projects)
                {
                    var lessonRowModels = new List<AnonymousLessonController.LessonRowModel>();

                    foreach (var lesson in showcase.lessons)
                    {
                        var lessonModel = _lessonHelper.GenerateLessonModel(
                            lesson, showcase.showcase.IsSupported, showcase.showcase.UnityVersionApiLevel);

                        if (lessonModel != null)
                        {
                            // The lesson that matches LastLesson is held back here and inserted at
                            // index 0 below, so it appears first; lessons the helper returns as
                            // null are skipped.
                            if (lessonModel.Id == status.LastLesson)
                            {
                                selectedRowModel = new AnonymousLessonController.LessonRowModel(lessonModel);
                                continue;
                            }

                            lessonRowModels.Add(new AnonymousLessonController.LessonRowModel(lessonModel));
                        }
                    }

                    if (selectedRowModel != null)
                    {
                        lessonRowModels.Insert(0, selectedRowModel);
                    }

                    view.Panel.LessonList.Clear();
                    view.Panel.LessonList.AddRange(lessonRowModels);

                    // Each row forwards its view attach and detach events to its LessonRowModel,
                    // which then wires click and resize handling for this view.
                    view.Panel.LessonList.CurrentRows.ForEach(r =>
                    {
                        r.ViewAttachedStream.Subscribe(_ =>
                        {
                            ((AnonymousLessonController.LessonRowModel)r.BoundObject).OnRowModelAdded(view, r);

                        }).AddTo(r.ViewDisposables);

                        r.ViewDetachedStream.Subscribe(_ =>
                        {
                            ((AnonymousLessonController.LessonRowModel)r.BoundObject).OnRowModelRemoved(view);

                        }).AddTo(r.ViewDisposables);

                    });

                    // When the last lesson was placed at the top, the list is scrolled to position
                    // 0 to show it.
                    if(selectedRowModel != null) view.Panel.LessonList.SetScroll(0, false);

                    break;
                }

                view.SetActive(true);

                ((ILifecycleBase)view.Panel).EnabledStream.Skip(1).Subscribe(_ =>
                {
                    // Skip(1) drops the first EnabledStream emission; on each later one the
                    // modified flag is cleared, which pauses scroll mirroring until the user
                    // scrolls again.
                    view.Panel.LessonList.ModifiedStream.Value = false;
                });

                view.Panel.SelectMoreButton.Events.ControlPress.Subscribe(_ =>
                {
                    view.SetNextActive(Screen.Lessons, view.Panel.LessonList.ModifiedStream.Value);
                }).AddTo(view);
            }

            // Falls back to the first row of the first view, so at least one registered view with
            // one row is required here; SelectLesson ignores rows that are not supported.
            SelectLesson(selectedRowModel ?? (AnonymousLessonController.LessonRowModel)_activeViews[0].Panel.LessonList.CurrentRows[0].BoundObject);

            // A click on the next-screen button just restarts the wait; only a lesson choice or
            // cancellation leaves this loop.
            while (true)
            {
                if(token.IsInterrupted())
                {
                    return false;
                }

                var nextScreenTask = AnonymousLoadingViewController
                    .WaitForNextScreenClickedStream(_activeViews, Screen.Lessons, token);

                // Waits for the first lesson from either SelectLesson or a row click in any
                // registered view.
                var selectTask = _lessonStream.Merge(
                    _activeViews.Select(view => view.Panel.LessonList.Events.ObserveItemControlPress<AnonymousLessonController.LessonRowModel>().ToObservable()
                        .Select(row => row.LessonModel))
                    .Merge()
                    )
                    .First()
                    .ToAwaitableTask(token);

                // WhenAny yields whichever task finished; the second await rethrows that task's
                // exception or cancellation.
                await await Task.WhenAny(nextScreenTask, selectTask);

                if (token.IsInterrupted())
                {
                    return false;
                }

                if (selectTask.IsCompleted)
                {
                    var lesson = selectTask.Result;

                    KeyValuePair<string, string>[] lessonExtraQueryParameters = new KeyValuePair<string, string>[]
                    {
                        new KeyValuePair<string, string>("include_lessons", "all"),
                        new KeyValuePair<string, string>("target_lesson", lesson.Id)
                    };

                    // Reuses the same status object for the lesson launch; the cache is
                    // invalidated again and target_lesson names the chosen lesson.
                    status.SwitchToAsyncTask(
                        "Launching Lesson",
                        LoadingScreenType.LaunchingLesson,
                        true,
                        async (_token) =>
                        {
                            _fileManifestCache.InvalidateCache(projectModel.ProjectData.metaData.fileManifest.projectFolder);
                            var launchParams = new LaunchController.LaunchTaskParams(
                                lessonExtraQueryParameters, projectModel, null, lesson.Id)
                            {
                                OverrideUnsupported = true,
                                RequestType = UnityWebRequestExt.RequestTypes.Lesson
                            };
                            _launchController.LaunchProject(status, launchParams);

                            return true;
                        });

                    // The result of this second run becomes the method's result.
                    return await status.Start();
                }
            }
        }

        /// <summary>
        /// Ignores rows with no lesson or an unsupported lesson; otherwise it marks the row
        /// selected in every view and publishes its lesson.
        /// </summary>
        private void SelectLesson(LessonRowModel lessonRowModel)
        {
            if (lessonRowModel.LessonModel == null
                || !lessonRowModel.LessonModel.IsSupported)
            {
                return;
            }

            lessonRowModel.SetIsSelected(true);
            _lessonStream.OnNext(lessonRowModel.LessonModel);
        }

        /// <summary>
        /// Only user-modified lists propagate scroll; the source view is skipped so it does not
        /// receive its own value back.
        /// </summary>
        private void OnScrollChanged(AnonymousLessonView source, float value)
        {
            if (!source.Panel.LessonList.ModifiedStream.Value)
            {
                return;
            }

            foreach (var v in _activeViews)
            {
                if (source != v)
                {
                    v.Panel.LessonList.SetScroll(value);
                }
            }
        }
    }
}
