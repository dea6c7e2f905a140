/*
 * Lets an anonymous user pick a lesson from a project and launch it in single-player mode.
 * StartAnonymousLesson builds one LessonRowModel per lesson, shows every registered view and adds
 * a row for each model to each view's list, so one model drives a row in several views. A click on
 * a supported row flows through LessonClickedStream and SelectLesson into _lessonStream, and the
 * start method launches on the first value it receives. Scroll position is mirrored between views.
 * Rows and views are cleared and hidden however the wait ends.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Frontend;
using ModestTree.Dalrelor;
using ModestTree.Mellevo.Explorer;
using ModestTree.Util;
using UniRx;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class AnonymousLessonController : DisposableCollectorBase
    {
        private readonly ProductSceneSettings _sceneSettings;
        private readonly FileManifestCache _fileManifestCache;
        private readonly LaunchController _launchController;
        private readonly LessonsHelper _lessonHelper;
        private readonly SignalBus _signalBus;

        /// <summary>
        /// Carries selected lessons. A plain subject keeps no past values, so only selections
        /// emitted while StartAnonymousLesson is awaiting are seen.
        /// </summary>
        private readonly Subject<LessonsHelper.LessonModel> _lessonStream = new Subject<LessonsHelper.LessonModel>();
        private readonly List<AnonymousLessonView> _activeViews = new List<AnonymousLessonView>();

        public AnonymousLessonController(
            ProductSceneSettings sceneSettings,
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
        /// Only scroll syncing is wired here; lesson rows are added to the view each time
        /// StartAnonymousLesson runs.
        /// </summary>
        public void RegisterView(AnonymousLessonView view)
        {
            _activeViews.Add(view);

            view.Panel.LessonList.ScrollValueStream
                .Subscribe(value => OnScrollChanged(view, value))
                .AddTo(view);
        }

        public void UnregisterView(AnonymousLessonView view)
        {
            _activeViews.Remove(view);
        }

        /// <summary>
        /// Lists the project's lessons on every view and launches the one the user picks;
        /// completes with whether the launch went ahead.
        /// </summary>
        public async Task<bool> StartAnonymousLesson(ProjectsHelper.ProjectModel projectModel, CancellationToken token)
        {
            // Each click subscription is added to its row model, so disposing the model in the
            // finally block also ends that subscription.
            var rowModels = new List<LessonRowModel>();
            foreach (var lesson in await _lessonHelper.GenerateLessonModelsForProject(projectModel.LocalPath))
            {
                var rowModel = new LessonRowModel(lesson);
                rowModel.LessonClickedStream.Subscribe(SelectLesson).AddTo(rowModel);
                rowModels.Add(rowModel);
            }

            // Rows are cleared before adding, so a view keeps no rows from an earlier run. The
            // same row model list is reused for every view.
            foreach (var view in _activeViews)
            {
                view.Show();
                view.Panel.LessonList.ClearRows();
                foreach (var rowModel in rowModels)
                {
                    rowModel.OnRowModelAdded(view, view.Panel.LessonList.AddRow(rowModel));
                }
            }

            // Take(1) resolves on the first selection. Cancelling the token ends the wait with an
            // exception, and the finally block still clears, hides and disposes.
            try
            {
                var lessonModel = await _lessonStream.Take(1).ToTask(token);
                return await _launchController.TryLaunchSinglePlayer(projectModel, lessonModel, null, token);
            }
            finally
            {
                foreach (var view in _activeViews)
                {
                    view.Panel.LessonList.ClearRows();
                    view.Hide();
                }
                rowModels.ForEach(rowModel => rowModel.Dispose());
            }
        }

        /// <summary>
        /// This is the subscriber that all rows share. A supported, non-null lesson is marked
        /// selected and handed to the waiting start method.
        /// </summary>
        private void SelectLesson(LessonRowModel lessonRowModel)
        {
            // Don't allow selecting locked lessons
            if (lessonRowModel.LessonModel == null || !lessonRowModel.LessonModel.IsSupported)
            {
                return;
            }

            lessonRowModel.SetIsSelected(true);
            _lessonStream.OnNext(lessonRowModel.LessonModel);
        }

        /// <summary>
        /// Scroll changes are copied only when the source list's ModifiedStream is true. Each other
        /// view is then set to the same value, skipping the source.
        /// </summary>
        private void OnScrollChanged(AnonymousLessonView source, float value)
        {
            if (!source.Panel.LessonList.ModifiedStream.Value)
            {
                return;
            }

            foreach(var view in _activeViews)
            {
                if (source != view)
                {
                    view.Panel.LessonList.SetScroll(value);
                }
            }
        }

        /// <summary>
        /// Reports status through the signal bus rather than writing to the views directly.
        /// </summary>
        private void SetStatusText(string message = "", bool isError = false)
        {
            _signalBus.Fire(new FrontendStatusMessageSignal(message, isError));
        }

        /// <summary>
        /// Holds one lesson shared by rows in several views. For each view it keeps the row view
        /// currently attached and a group of attach/detach subscriptions.
        /// </summary>
        public class LessonRowModel : DisposableCollectorBase
        {
            private readonly LessonsHelper.LessonModel _lessonModel;

            public LessonsHelper.LessonModel LessonModel => _lessonModel;

            public readonly Subject<LessonRowModel> LessonClickedStream = new Subject<LessonRowModel>();

            private bool _isSelected;

            private readonly Dictionary<AnonymousLessonView, LessonsHelper.LessonView> _lessonRowViews
                = new Dictionary<AnonymousLessonView, LessonsHelper.LessonView>();

            private readonly Dictionary<AnonymousLessonView, DisposeGroup> _lessonRowDisposables
                = new Dictionary<AnonymousLessonView, DisposeGroup>();

            public LessonRowModel(LessonsHelper.LessonModel lessonModel)
            {
                _lessonModel = lessonModel;
            }

            /// <summary>
            /// Per-view groups are flushed before the base disposal, which ends the subscriptions
            /// added to this model itself.
            /// </summary>
            public override void Dispose()
            {
                foreach (var group in _lessonRowDisposables.Values)
                {
                    group.Flush();
                }

                base.Dispose();
            }

            /// <summary>
            /// Calling again for the same view reuses its group, so subscriptions accumulate until
            /// OnRowModelRemoved or Dispose flushes them.
            /// </summary>
            public void OnRowModelAdded(AnonymousLessonView view, IMgListRowModel rowModel)
            {
                if (!_lessonRowDisposables.TryGetValue(view, out var disposables))
                {
                    disposables = new DisposeGroup();
                    _lessonRowDisposables[view] = disposables;
                }

                rowModel.ViewAttachedStream
                    .Subscribe(_ => OnProjectViewAttached(view, rowModel))
                    .AddTo(disposables);

                rowModel.ViewDetachedStream
                    .Subscribe(_ => OnProjectViewDetached(view, rowModel))
                    .AddTo(disposables);
            }

            public void OnRowModelRemoved(AnonymousLessonView view)
            {
                // Flushes and drops this view's group; the null-conditional skips views that never
                // had one.
                _lessonRowDisposables.TryGetValueAndRemove(view)?.Flush();
            }

            /// <summary>
            /// No-op when the value is unchanged. Otherwise every attached row view gets its
            /// outline and button colours updated; views attached later pick up the state in
            /// UpdateView.
            /// </summary>
            public void SetIsSelected(bool value)
            {
                if (_isSelected != value)
                {
                    _isSelected = value;

                    foreach(var view in _lessonRowViews.Values)
                    {
                        view.Outline.gameObject.SetActive(_isSelected);
                        view.LessonButton.colors = (_isSelected ? view.SelectedColors : view.UnselectedColors);
                    }
                }
            }

            /// <summary>
            /// Dictionary.Add throws if this view already has a row view, so each attach for a view
            /// must follow a detach. Click and resize subscriptions go to the row model's
            /// ViewDisposables rather than to this model's groups.
            /// </summary>
            private void OnProjectViewAttached(AnonymousLessonView view, IMgListRowModel rowModel)
            {
                var rowView = rowModel.View.Registry.CreateView<LessonsHelper.LessonView>();
                _lessonRowViews.Add(view, rowView);

                rowModel.Events.ControlPress
                    .Subscribe(_ => OnLessonClicked())
                    .AddTo(rowModel.ViewDisposables);

                // The name is re-ellipsised whenever its rect changes size, since the fitted text
                // depends on the width.
                rowView.LessonName.RectTransformDimensionsChanged
                    .Subscribe(_ => UpdateView(rowView))
                    .AddTo(rowModel.ViewDisposables);

                UpdateView(rowView);
            }

            private void OnProjectViewDetached(AnonymousLessonView view, IMgListRowModel rowModel)
            {
                _lessonRowViews.Remove(view);
            }

            private void OnLessonClicked()
            {
                // Locked lessons cannot be selected
                if (!_lessonModel.IsSupported)
                {
                    return;
                }

                LessonClickedStream.OnNext(this);
            }

            /// <summary>
            /// Sets every visual from the current state, so repeated calls give the same result.
            /// Unsupported lessons get the disabled text colour, a non-interactable panel and a
            /// tooltip; supported ones get a null tooltip.
            /// </summary>
            private void UpdateView(LessonsHelper.LessonView rowView)
            {
                var tooltip = _lessonModel.IsSupported ? null : "Lesson is not valid for current platform";

                rowView.LessonName.SetTextWithEllipsis(_lessonModel.Name);
                rowView.Outline.gameObject.SetActive(_isSelected);

                rowView.LessonButton.colors = (_isSelected ? rowView.SelectedColors : rowView.UnselectedColors);

                rowView.LessonName.Color = (_lessonModel.IsSupported ? rowView.TextNormalColor : rowView.TextDisabledColor);

                rowView.RootPanel.SetInteractable(_lessonModel.IsSupported);
                rowView.RootPanel.SetTooltip(tooltip);
            }
        }
    }
}
