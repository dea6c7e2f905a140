/*
 * Drives the project browser: it lists local and online projects two per row, filters and sorts
 * them, and runs the loop that turns a click into a lesson launch. RunProjects waits on subjects
 * fed by the button handlers (project picked, refresh, add, delete) plus a two-second timer, and
 * most branches re-arm the task they consumed. ProjectRowModel and LessonRowModel hold the data
 * for list rows and push it into whichever row views are attached, per registered ProjectsView.
 * Views should be registered before StartProjects, which shows them for the run and hides them
 * when it ends. Filter text, filter method, sort method and the selected project are shared by all
 * views.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Frontend;
using ModestTree.Mellevo;
using ModestTree.DorriZa;
using ModestTree.Dalrelor;
using ModestTree.NativeUtils;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class ProjectsController : DisposableCollectorBase, ITickable
    {
        /// <summary>
        /// Absolute path of the user-storage folder that the add-project folder browser opens at
        /// and that the mobile hint toast quotes. Being static, it is computed once per process.
        /// </summary>
        private static string _projectsPath = Path.GetFullPath(PathUtil.GetFullUserStoragePath("ExplorerLesson"));

        /// <summary>
        /// List-row model for one lesson. The same lesson can sit in the lessons list of several
        /// ProjectsViews, so for each view it keeps the attached row view and the subscriptions
        /// that tie that list's row model to this one.
        /// </summary>
        public class LessonRowModel : DisposableCollectorBase
        {
            public LessonsHelper.LessonModel LessonModel => _lessonModel;

            public readonly Subject<LessonRowModel> LessonClickedStream = new Subject<LessonRowModel>();

            /// <summary>
            /// Row view per ProjectsView, present only while the list has a view attached for this
            /// row; selection changes are pushed only to these.
            /// </summary>
            private readonly Dictionary<ProjectsView, LessonRowView> _lessonRowViews = new Dictionary<ProjectsView, LessonRowView>();
            /// <summary>
            /// Attach and detach subscriptions per view; flushed when the row leaves that view's
            /// list or this model is disposed.
            /// </summary>
            private readonly Dictionary<ProjectsView, DisposeGroup> _lessonRowDisposables = new Dictionary<ProjectsView, DisposeGroup>();

            private readonly LessonsHelper.LessonModel _lessonModel;
            /// <summary>
            /// Starts false, and SetIsSelected only redraws on a change, so a row is drawn
            /// unselected until something selects it.
            /// </summary>
            private bool _isSelected = false;

            public LessonRowModel(LessonsHelper.LessonModel lessonModel)
            {
                _lessonModel = lessonModel;
            }

            /// <summary>
            /// Ends the attach and detach subscriptions of every view before the base disposal
            /// runs.
            /// </summary>
            public override void Dispose()
            {
                foreach (var disposeGroup in _lessonRowDisposables.Values)
                {
                    disposeGroup.Flush();
                }

                base.Dispose();
            }

            /// <summary>
            /// Called after a view's lesson list has created a row for this model. An existing
            /// group for the view is reused, so a second row in the same view adds its
            /// subscriptions to that group. Attach and detach can fire many times as the list shows
            /// and hides the row.
            /// </summary>
            public void OnRowModelAdded(ProjectsView view, IMgListRowModel rowModel)
            {
                if (!_lessonRowDisposables.TryGetValue(view, out DisposeGroup disposeGroup))
                {
                    disposeGroup = new DisposeGroup();
                    _lessonRowDisposables[view] = disposeGroup;
                }

                rowModel.ViewAttachedStream
                    .Subscribe(_ => OnProjectViewAttached(view, rowModel))
                    .AddTo(disposeGroup);

                rowModel.ViewDetachedStream
                    .Subscribe(_ => OnProjectViewDetached(view, rowModel))
                    .AddTo(disposeGroup);
            }

            /// <summary>
            /// Ends and forgets only that view's subscriptions; other views keep theirs, and an
            /// unknown view is ignored.
            /// </summary>
            public void OnRowModelRemoved(ProjectsView view)
            {
                _lessonRowDisposables.TryGetValueAndRemove(view)?.Flush();
            }

            /// <summary>
            /// Does nothing when the value is unchanged; otherwise restyles every attached row
            /// view. Rows that attach later get the current state through UpdateView.
            /// </summary>
            public void SetIsSelected(bool value)
            {
                if (_isSelected != value)
                {
                    _isSelected = value;

                    foreach (var view in _lessonRowViews.Values)
                    {
                        view.Outline.gameObject.SetActive(_isSelected);
                        view.LessonButton.colors = _isSelected ? view.SelectedColors : view.UnselectedColors;
                    }
                }
            }

            /// <summary>
            /// Runs each time the list gives this row a view. Its subscriptions go to the list row
            /// model's ViewDisposables, so they last as long as that attachment rather than this
            /// model.
            /// </summary>
            private void OnProjectViewAttached(ProjectsView view, IMgListRowModel rowModel)
            {
                var rowView = rowModel.View.Root.GetComponent<LessonRowView>();

                // Keyed by view; the detach handler removes the entry, so the next attach to the
                // same view can add it again.
                _lessonRowViews.Add(view, rowView);

                rowModel.Events.ControlPress
                    .Subscribe(_ => OnLessonClicked())
                    .AddTo(rowModel.ViewDisposables);

                // Redraws when the name label's rect changes size, so the ellipsis is recomputed
                // for the new width.
                rowView.LessonName.RectTransformDimensionsChanged
                        .Subscribe(_ =>
                    {
                        UpdateView(rowView);
                    })
                    .AddTo(rowModel.ViewDisposables);

                // First draw for a fresh attachment, covering name, selection and supported state.
                UpdateView(rowView);
            }

            /// <summary>
            /// Only the lookup is dropped; the subscriptions made on attach belong to
            /// ViewDisposables.
            /// </summary>
            private void OnProjectViewDetached(ProjectsView view, IMgListRowModel rowModel)
            {
                _lessonRowViews.Remove(view);
            }

            /// <summary>
            /// Clicks on lessons not supported on this platform are swallowed, so
            /// LessonClickedStream only ever carries supported lessons.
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
            /// Whole-row redraw. An unsupported lesson gets the disabled text color, a
            /// non-interactable panel and the platform tooltip; a supported one gets a null
            /// tooltip.
            /// </summary>
            private void UpdateView(LessonRowView rowView)
            {
                string tooltip = _lessonModel.IsSupported ? null : "Lesson is not valid for current platform";


                rowView.LessonName.SetTextWithEllipsis(_lessonModel.Name);

                rowView.Outline.gameObject.SetActive(_isSelected);
                rowView.LessonButton.colors = _isSelected ? rowView.SelectedColors : rowView.UnselectedColors;
                // Called after the colors are swapped so the button re-applies its current state
                // with the colors just assigned.
                rowView.LessonButton.DoStateTransition();

                rowView.LessonName.Color = _lessonModel.IsSupported ? rowView.TextNormalColor : rowView.TextDisabledColor;

                rowView.RootPanel.SetInteractable(_lessonModel.IsSupported);
                rowView.RootPanel.SetTooltip(tooltip);
            }
        }

        /// <summary>
        /// Model for one list row holding up to MaxColumnCount projects side by side.
        /// PopulateProjectsList sets the projects per column; the model then keeps every attached
        /// row view, across all ProjectsViews, in step with their names, dates, selection and
        /// download status, and forwards tile and status clicks.
        /// </summary>
        public class ProjectRowModel : DisposableCollectorBase
        {
            /// <summary>
            /// Per-view record: the list's row model, the attached view (null while detached) and
            /// the attach and detach subscriptions.
            /// </summary>
            private class ProjectRowData
            {
                public IMgListRowModel RowModel = null;
                public ProjectRowView View = null;
                public DisposeGroup Disposables = null;
            }

            /// <summary>
            /// Columns per row. The view code addresses them by hand: index 0 uses the Project1
            /// controls and any other index the Project2 controls.
            /// </summary>
            public const int MaxColumnCount = 2;

            public readonly Subject<ProjectsHelper.ProjectModel> ProjectClickedStream = new Subject<ProjectsHelper.ProjectModel>();
            public readonly Subject<ProjectsHelper.ProjectModel> ProjectStatusClickedStream = new Subject<ProjectsHelper.ProjectModel>();

            /// <summary>
            /// Project per column, null for an empty column; the array index is the column.
            /// </summary>
            public readonly ProjectsHelper.ProjectModel[] Projects = new ProjectsHelper.ProjectModel[MaxColumnCount];

            private readonly Dictionary<ProjectsView, ProjectRowData> _projectRows = new Dictionary<ProjectsView, ProjectRowData>();

            /// <summary>
            /// One group per column holding the subscriptions to that column's project; flushed
            /// whenever the column's project is replaced or cleared.
            /// </summary>
            private readonly DisposeGroup[] _projectsDisposables = new DisposeGroup[MaxColumnCount];

            private readonly AsyncProcessor _asyncProcessor = new AsyncProcessor();

            /// <summary>
            /// Creates one subscription group per column up front, so SetProject and Clear can
            /// flush by index without null checks.
            /// </summary>
            public ProjectRowModel(AsyncProcessor asyncProcessor)
            {
                _asyncProcessor = asyncProcessor;

                for (int i = 0; i < _projectsDisposables.Length; i++)
                {
                    _projectsDisposables[i] = new DisposeGroup();
                }
            }

            /// <summary>
            /// Flushes the per-view groups, then the per-column groups, then forgets the views,
            /// before the base disposal.
            /// </summary>
            public override void Dispose()
            {
                foreach (var row in _projectRows.Values)
                {
                    row.Disposables.Flush();
                }

                for (int i = 0; i < _projectsDisposables.Length; i++)
                {
                    _projectsDisposables[i].Flush();
                }

                _projectRows.Clear();

                base.Dispose();
            }

            /// <summary>
            /// Empties every column and hides the row in every view. PopulateProjectsList calls
            /// this on all rows before refilling, so rows past the new project count end up hidden
            /// rather than removed.
            /// </summary>
            public void Clear()
            {
                for (int i = 0; i < Projects.Length; i++)
                {
                    if (Projects[i] != null)
                    {
                        Projects[i] = null;
                        _projectsDisposables[i].Flush();
                    }
                }

                foreach (var row in _projectRows.Values)
                {
                    row.RowModel.IsVisible = false;

                    UpdateView(row);
                }
            }

            /// <summary>
            /// Places model in column index. Setting the same model again returns at once, so
            /// subscriptions are not doubled. A different model, or null, first flushes the old
            /// column's subscriptions. For null it returns before the visibility pass below; hiding
            /// rows is left to Clear.
            /// </summary>
            public void SetProject(ProjectsHelper.ProjectModel model, int index)
            {
                if (Projects[index] == model)
                {
                    // already set
                    return;
                }

                if (Projects[index] != null)
                {
                    Projects[index] = null;
                    _projectsDisposables[index].Flush();
                }

                if (model == null)
                {
                    // was set to null
                    return;
                }

                Projects[index] = model;

                // A change to the project's date, download status or selection redraws that column
                // in every attached view.
                model.LastModifiedTime
                    .Subscribe(_ => OnLastModifiedChanged(model, index))
                    .AddTo(_projectsDisposables[index]);

                model.DownloadStatus
                    .Subscribe(_ => OnStateChanged(model, index))
                    .AddTo(_projectsDisposables[index]);

                model.IsSelected
                    .Subscribe(_ => OnStateChanged(model, index))
                    .AddTo(_projectsDisposables[index]);

                // A row is visible when at least one column holds a project; after Clear and then
                // SetProject(p, 0), the row shows with only the first tile.
                foreach (var row in _projectRows.Values)
                {
                    row.RowModel.IsVisible = Projects[0] != null || Projects[1] != null;

                    UpdateView(row);
                }
            }

            /// <summary>
            /// Called once per view after the row was added to that view's project list. Each view
            /// can register a row only once, since Dictionary.Add throws on a repeated key.
            /// </summary>
            public void OnRowModelAdded(ProjectsView view, IMgListRowModel rowModel)
            {
                var row = new ProjectRowData()
                {
                    RowModel = rowModel,
                    Disposables = new DisposeGroup(),
                };

                _projectRows.Add(view, row);

                row.RowModel.ViewAttachedStream
                        .Subscribe(_ => OnProjectViewAttached(view, row))
                        .AddTo(row.Disposables);

                row.RowModel.ViewDetachedStream
                        .Subscribe(_ => OnProjectViewDetached(view, row))
                        .AddTo(row.Disposables);
            }

            /// <summary>
            /// Ends the attach and detach subscriptions for that view and forgets it; an unknown
            /// view is ignored.
            /// </summary>
            public void OnRowModelRemoved(ProjectsView view)
            {
                _projectRows.TryGetValueAndRemove(view)?.Disposables.Flush();
            }

            /// <summary>
            /// Click and status subscriptions go to ViewDisposables, so they end with this
            /// attachment. Project1 and StatusButton1 are bound to column 0, Project2 and
            /// StatusButton2 to column 1.
            /// </summary>
            private void OnProjectViewAttached(ProjectsView view, ProjectRowData row)
            {
                row.View = row.RowModel.View.Root.GetComponent<ProjectRowView>();

                row.View.Project1.Events.PointerClick
                    .Subscribe(args => OnProjectClicked(args, 0))
                    .AddTo(row.RowModel.ViewDisposables);
                row.View.Project2.Events.PointerClick
                    .Subscribe(args => OnProjectClicked(args, 1))
                    .AddTo(row.RowModel.ViewDisposables);

                row.View.StatusButton1.Events
                    .ControlPress
                    .Subscribe(_ => OnStatusButtonPressed(0))
                    .AddTo(row.RowModel.ViewDisposables);
                row.View.StatusButton2.Events
                    .ControlPress
                    .Subscribe(_ => OnStatusButtonPressed(1))
                    .AddTo(row.RowModel.ViewDisposables);

                UpdateView(row);
            }

            /// <summary>
            /// With the view cleared, UpdateView, UpdateText, UpdateLastModified and UpdateState
            /// skip this row until it is attached again.
            /// </summary>
            private void OnProjectViewDetached(ProjectsView view, ProjectRowData row)
            {
                row.View = null;
            }

            /// <summary>
            /// Only left and right buttons count. On the Windows editor and player a right click
            /// starts a process on the project's local folder when that folder exists, and never
            /// selects the project; on other platforms, and for left clicks, the project is raised
            /// on ProjectClickedStream.
            /// </summary>
            private void OnProjectClicked(IMgPointerClickArgs args, int index)
            {
                if (args.Button != MouseButtons.Left && args.Button != MouseButtons.Right)
                {
                    return;
                }

                var project = Projects[index];

                if (Application.platform == RuntimePlatform.WindowsEditor
                    || Application.platform == RuntimePlatform.WindowsPlayer)
                {
                    if (args.Button == MouseButtons.Right)
                    {
                        if (!string.IsNullOrEmpty(project.LocalPath) && Directory.Exists(project.LocalPath))
                        {
                            System.Diagnostics.Process.Start(project.LocalPath);
                        }
                        return;
                    }
                }

                ProjectClickedStream.OnNext(project);
            }

            /// <summary>
            /// Raises the project of that column; the controller treats this as a request to go
            /// through the update popup instead of launching straight to the lesson prompt.
            /// </summary>
            private void OnStatusButtonPressed(int index)
            {
                ProjectStatusClickedStream.OnNext(Projects[index]);
            }

            /// <summary>
            /// Redraws the date in every view's row; rows without an attached view are skipped
            /// inside UpdateLastModified.
            /// </summary>
            private void OnLastModifiedChanged(ProjectsHelper.ProjectModel model, int index)
            {
                foreach (var row in _projectRows.Values)
                {
                    UpdateLastModified(model, row.View, index);
                }
            }

            private void OnStateChanged(ProjectsHelper.ProjectModel model, int index)
            {
                foreach (var row in _projectRows.Values)
                {
                    UpdateState(model, row.View, index);
                }
            }

            /// <summary>
            /// Full redraw of an attached row from Projects. For each filled column it starts the
            /// delayed text update, sets date and state, shows the tile and hides its expand
            /// button; an empty column hides its tile, and the root panel is hidden when both are
            /// empty.
            /// </summary>
            private void UpdateView(ProjectRowData row)
            {
                if (row.View == null)
                {
                    // not on screen
                    return;
                }

                var model1 = Projects[0];
                var model2 = Projects[1];

                row.View.RootPanel.gameObject.SetActive(model1 != null || model2 != null);

                if (model1 != null)
                {
                    // Not awaited: the AsyncProcessor runs UpdateText, so the name and author
                    // change a frame after the date and colors.
                    _asyncProcessor.Process(UpdateText(model1, row, 0));
                    UpdateLastModified(model1, row.View, 0);
                    UpdateState(model1, row.View, 0);
                    row.View.Project1.gameObject.SetActive(true);
                    row.View.ExpandButton1.gameObject.SetActive(false);
                }
                else
                {
                    row.View.Project1.gameObject.SetActive(false);
                }

                if (model2 != null)
                {
                    _asyncProcessor.Process(UpdateText(model2, row, 1));
                    UpdateLastModified(model2, row.View, 1);
                    UpdateState(model2, row.View, 1);
                    row.View.Project2.gameObject.SetActive(true);
                    row.View.ExpandButton2.gameObject.SetActive(false);
                }
                else
                {
                    row.View.Project2.gameObject.SetActive(false);
                }
            }

            private async Task UpdateText(ProjectsHelper.ProjectModel model, ProjectRowData rowData, int index)
            {
                // this resizes the text, but it can only be done using a frame delay
                // otherwise if you scroll up and down over the list, it shows a 
                // visual artifact where the text jumps from small to large
                await Awaiters.NextFrame;

                // The row may have been detached during the frame wait, so the view is read from
                // rowData only now.
                if (rowData.View == null)
                {
                    return;
                }

                // The author shows as "by: " plus the name, or blank when there is none; projects
                // that are not online get a "(local) " prefix, so a local project named Bridge
                // reads "(local) Bridge".
                string written = string.IsNullOrEmpty(model.Author) ? "" : "by: " + model.Author;
                string projectName = model.IsOnline ? model.Name : "(local) " + model.Name;

                var view = rowData.View;

                if (index == 0)
                {
                    view.ProjectAuthor1.Text = written;

                    // Size, overflow and best fit are set to fixed values before every ellipsis
                    // pass, so the result does not depend on settings left by an earlier draw.
                    view.ProjectName1.FontSize = 28;

                    view.ProjectName1.HorizontalOverflow = HorizontalWrapMode.Overflow;
                    view.ProjectName1.VerticalOverflow = VerticalWrapMode.Overflow;
                    view.ProjectName1.ResizeTextForBestFit = false;
                    view.ProjectName1.SetTextWithEllipsis(projectName);
                }
                else
                {
                    view.ProjectAuthor2.Text = written;

                    view.ProjectName2.FontSize = 28;

                    view.ProjectName2.HorizontalOverflow = HorizontalWrapMode.Overflow;
                    view.ProjectName2.VerticalOverflow = VerticalWrapMode.Overflow;
                    view.ProjectName2.ResizeTextForBestFit = false;
                    view.ProjectName2.SetTextWithEllipsis(projectName);
                }
            }

            /// <summary>
            /// Builds day/month/year from three separate ToString calls joined by a literal '/', so
            /// the separator stays a slash under every culture; inside a single custom format
            /// string, '/' would be replaced by the culture's date separator. Day and month come
            /// out as two digits, the year as four.
            /// </summary>
            private void UpdateLastModified(ProjectsHelper.ProjectModel model, ProjectRowView view, int index)
            {
                if (view == null)
                {
                    return;
                }

                var date = model.LastModifiedTime.Value;
                var written = date.ToString("dd") + "/" + date.ToString("MM") + "/" + date.ToString("yyyy");

                if (index == 0)
                {
                    view.LastModifiedDate1.Text = written;
                }
                else
                {
                    view.LastModifiedDate2.Text = written;
                }
            }

            /// <summary>
            /// Color precedence: a selected project gets the selected colors; otherwise an online
            /// project without a valid local path is drawn disabled; otherwise the unselected
            /// colors are kept.
            /// </summary>
            private void UpdateState(ProjectsHelper.ProjectModel model, ProjectRowView view, int index)
            {
                if (view == null)
                {
                    return;
                }

                Sprite statusSprite = null;
                MgColorBlock buttonColors = view.UnselectedColors;
                Color primaryColor = view.UnselectedPrimaryColor;
                Color secondaryColor = view.UnselectedSecondaryColor;

                if (model.IsSelected.Value)
                {
                    buttonColors = view.SelectedColors;
                    primaryColor = view.SelectedPrimaryColor;
                    secondaryColor = view.SelectedSecondaryColor;
                }
                else if (model.IsOnline && !model.HasValidLocalPath)
                {
                    buttonColors = view.DisabledColors;
                    primaryColor = view.DisabledColor;
                    secondaryColor = view.DisabledColor;
                }

                // Update shows the sync icon and Download the download icon; any other status
                // leaves the sprite null. The status button is shown for every status except None.
                switch (model.DownloadStatus.Value)
                {
                    case ProjectsHelper.ProjectModel.Status.Update:
                        statusSprite = view.SyncIcon; break;
                    case ProjectsHelper.ProjectModel.Status.Download:
                        statusSprite = view.DownloadIcon; break;
                }

                if (index == 0)
                {
                    view.StatusButton1.gameObject.SetActive(model.DownloadStatus.Value != ProjectsHelper.ProjectModel.Status.None);
                    view.StatusImage1.Sprite = statusSprite;
                    view.SelectedBorder1.gameObject.SetActive(model.IsSelected.Value);
                    view.Project1.colors = buttonColors;
                    view.ProjectName1.Color = primaryColor;
                    view.LastModifiedDate1.Color = secondaryColor;
                    view.ProjectAuthor1.Color = secondaryColor;
                    view.ExpandImage1.Color = primaryColor;
                }
                else
                {
                    view.StatusButton2.gameObject.SetActive(model.DownloadStatus.Value != ProjectsHelper.ProjectModel.Status.None);
                    view.StatusImage2.Sprite = statusSprite;
                    view.SelectedBorder2.gameObject.SetActive(model.IsSelected.Value);
                    view.Project2.colors = buttonColors;
                    view.ProjectName2.Color = primaryColor;
                    view.LastModifiedDate2.Color = secondaryColor;
                    view.ProjectAuthor2.Color = secondaryColor;
                    view.ExpandImage2.Color = primaryColor;
                }
            }
        }

        private readonly ProjectDownloadController _projectDownloadController = null;
        private readonly ProductSceneSettings _sceneSettings = null;
        private readonly INativeFileBrowser _folderBrowser = null;
        private readonly FileManifestCache _fileManifestCache = null;
        private readonly LaunchController _launchController = null;
        private readonly PopupController _popupController = null;
        private readonly AsyncProcessor _asyncProcessor = null;
        private readonly ProjectsHelper _projectsHelper = null;
        private readonly LicenseHelper _licenseHelper = null;
        private readonly LessonsHelper _lessonHelper = null;
        private readonly SignalBus _signalBus = null;

        /// <summary>
        /// Row models in list order; row r holds visible projects 2r and 2r+1. The list only grows
        /// while the controller lives; surplus rows are cleared and hidden instead of removed.
        /// </summary>
        private readonly List<ProjectRowModel> _projectsRows = new List<ProjectRowModel>();
        /// <summary>
        /// Rows of the most recent lessons prompt; rebuilt on each PopulateLessonsList call.
        /// </summary>
        private readonly List<LessonRowModel> _lessonRows = new List<LessonRowModel>();

        /// <summary>
        /// Every registered view receives the same rows and is shown and hidden together by
        /// StartProjects.
        /// </summary>
        private readonly List<ProjectsView> _activeViews = new List<ProjectsView>();

        /// <summary>
        /// Project of the last tile or status click. Delete and Languages act on it; a refresh
        /// click and closing the lessons window clear it.
        /// </summary>
        private ProjectsHelper.ProjectModel _selectedProject = null;
        private LessonsHelper.LessonModel _selectedLesson = null;
        /// <summary>
        /// Set by a tile click and cleared by a status click; RunProjects reads and resets it to
        /// choose between the direct lesson prompt and the update popup.
        /// </summary>
        private bool _tryLaunchWithoutUpdate = false;

        /// <summary>
        /// Sources for the tasks RunProjects waits on. _lessonSelectedStream instead resolves
        /// PromptForLesson, where null means the lessons window was closed.
        /// </summary>
        private readonly Subject<ProjectsHelper.ProjectModel> _projectSelectedStream = new Subject<ProjectsHelper.ProjectModel>();
        private readonly Subject<LessonsHelper.LessonModel> _lessonSelectedStream = new Subject<LessonsHelper.LessonModel>();
        private readonly Subject _deleteProjectStream = new Subject();
        private readonly Subject _addProjectStream = new Subject();
        private readonly Subject _refreshStream = new Subject();

        /// <summary>
        /// Button gates: adding is fixed at construction and refreshing is recomputed by
        /// RefreshViews.
        /// </summary>
        private bool _canAddLocalProjects = true;
        private bool _canRefreshProjects = true;
        private bool _canDeleteProjects = true;
        /// <summary>
        /// Set when the set of local projects changed; Tick consumes it, so several changes within
        /// one frame cost a single rebuild.
        /// </summary>
        private bool _listDirty = false;

        /// <summary>
        /// Shared by all views; until a user changes a dropdown they hold the enums' default zero
        /// values.
        /// </summary>
        private ProjectsView.FilterMethod _filterMethod;
        private ProjectsView.SortMethod _sortMethod;
        /// <summary>
        /// Null or empty means no text filter.
        /// </summary>
        private string _filterText = null;

        public ProjectsController(
            ProjectDownloadController projectDownloadController,
            ProductSceneSettings sceneSettings,
            INativeFileBrowser folderBrowser,
            FileManifestCache fileManifestCache,
            LaunchController launchController,
            PopupController popupController,
            AsyncProcessor asyncProcessor,
            ProjectsHelper projectsHelper,
            LicenseHelper licenseHelper,
            LessonsHelper lessonHelper,
            SignalBus signalBus)
        {
            _projectDownloadController = projectDownloadController;
            _sceneSettings = sceneSettings;
            _folderBrowser = folderBrowser;
            _fileManifestCache = fileManifestCache;
            _launchController = launchController;
            _popupController = popupController;
            _asyncProcessor = asyncProcessor;
            _projectsHelper = projectsHelper;
            _licenseHelper = licenseHelper;
            _lessonHelper = lessonHelper;
            _signalBus = signalBus;

            // WebGL cannot select folders, so adding local projects is switched off there.
            _canAddLocalProjects = !UnityPlatformHelper.IsWebGL;
        }

        /// <summary>
        /// Disposes every row model, ending its subscriptions, before the base disposal.
        /// </summary>
        public override void Dispose()
        {
            foreach (var rowModel in _projectsRows)
            {
                rowModel.Dispose();
            }

            foreach (var lessonModel in _lessonRows)
            {
                lessonModel.Dispose();
            }

            _projectsRows.Clear();
            _lessonRows.Clear();

            base.Dispose();
        }

        /// <summary>
        /// Runs every frame through Zenject's ITickable. The flag is cleared before refiltering, so
        /// a change flagged during the refilter gets its own pass on the next tick.
        /// </summary>
        public void Tick()
        {
            if (_listDirty)
            {
                _listDirty = false;
                UpdateProjectFiltering();
            }
        }

        /// <summary>
        /// Wires one view's controls to the controller; the subscriptions are tied to the view.
        /// Only rows created after this call get added to this view's project list, because
        /// PopulateProjectsList adds rows to views only when it creates them.
        /// </summary>
        public void RegisterView(ProjectsView view)
        {
            _activeViews.Add(view);

            view.Panel.AddLocalProjectButton.Events
                .ControlPress
                .Subscribe(_ => OnAddLocalProjectButtonPressed())
                .AddTo(view);
            view.Panel.AddLocalProjectSmallButton.Events
                .ControlPress
                .Subscribe(_ => OnAddLocalProjectButtonPressed())
                .AddTo(view);

            view.Panel.RefreshProjectsButton.Events
                .ControlPress
                .Subscribe(_ => OnRefreshProjectsButtonPressed())
                .AddTo(view);

            // Delete and Languages sit on the lessons panel and both act on _selectedProject.
            view.Panel.LessonsPanel.DeleteProjectButton.Events
                .ControlPress
                .Subscribe(_ => OnDeleteProjectButtonPressed())
                .AddTo(view);
            view.Panel.LessonsPanel.LanguagesButton.Events
                .ControlPress
                .Subscribe(_ => OnLanguagesButtonPressed())
                .AddTo(view);

            view.Panel.LessonsPanel.CancelButton.Events
                .ControlPress
                .Subscribe(_ => OnCloseLessonsWindowButtonPressed())
                .AddTo(view);

            view.Panel.LessonsClickBlocker.Events
                .ControlPress
                .Subscribe(_ => OnCloseLessonsWindowButtonPressed())
                .AddTo(view);

            // Search, filter and sort controls of any view write the shared filter state and
            // rebuild the list for all views.
            view.Panel.SearchField.ValueChangeStream
                .Subscribe(_ => OnSearchFieldChanged(view))
                .AddTo(view);

            view.Panel.FilterDropdown.SelectedItemChangeStream
                .Subscribe(args => OnFilterMethodDropdownValueChanged(args, view))
                .AddTo(view);

            view.Panel.SortDropdown.SelectedItemChangeStream
                .Subscribe(args => OnSortMethodDropdownValueChanged(args, view))
                .AddTo(view);

            if (UnityPlatformHelper.IsWebGL)
            {
                // WebGL really does not  support selecting folders, so don't display this button for now
                view.Panel.AddLocalProjectButton.interactable = false;
                view.Panel.AddLocalProjectSmallButton.interactable = false;
            }

            // The view's cancel signal closes the lessons window like the cancel button does.
            view.OnCancelSubject.Subscribe(_ => OnCloseLessonsWindowButtonPressed()).AddTo(view);
        }

        /// <summary>
        /// Only stops the controller from showing, hiding and filling this view; the subscriptions
        /// made in RegisterView are not ended here.
        /// </summary>
        public void UnregisterView(ProjectsView view)
        {
            _activeViews.Remove(view);
        }

        /// <summary>
        /// Shows all views, runs the loop and hides them in finally, so views also hide on
        /// cancellation or an error. Returns true only after a lesson launch succeeded.
        /// </summary>
        public async Task<bool> StartProjects(CancellationToken token)
        {
            foreach (var view in _activeViews)
            {
                view.Show();
            }

            try
            {
                return await RunProjects(token);
            }
            finally
            {
                foreach (var view in _activeViews)
                {
                    view.Hide();
                }
            }
        }

        /// <summary>
        /// Main loop. Starts local project handling without awaiting it, draws the list, then waits
        /// on the four subjects and a timer. Returns true after a launch, false when a lesson
        /// prompt closes without a pick, and throws OperationCanceledException when the token is
        /// cancelled.
        /// </summary>
        async Task<bool> RunProjects(CancellationToken token)
        {
            // The discarded task runs beside the loop; its outcome is not observed here.
            _ = _projectsHelper.HandleLocalProjectsAsync(this, null, token);

            RefreshViews();

            // Built before the loop so input given while the list is up is caught; a branch that
            // consumes one builds a new one to wait for the next signal.
            var pickedProjectTask = _projectSelectedStream.ToTask();
            var refreshTask = _refreshStream.ToTask();
            var addProjectTask = _addProjectStream.ToTask();
            var deleteProjectTask = _deleteProjectStream.ToTask();
            while (true)
            {
                // The 2000 ms delay wakes the loop at least every two seconds with no input; a
                // cancelled token ends the delay early.
                var completedTask = await AsyncUtil.WhenAny(Task.Delay(2000, token), pickedProjectTask, refreshTask, addProjectTask, deleteProjectTask);
                // A cancelled delay still counts as completed for WhenAny, so without this check
                // cancellation would fall into the timer branch.
                token.ThrowIfCancellationRequested();

                if (completedTask == pickedProjectTask)
                {
                    var clickedProjectModel = pickedProjectTask.Result;

                    // Tile-click path: goes straight to the lesson prompt without the update
                    // popup. The flag is reset first, so a later pass uses the popup unless
                    // another tile click sets it again.
                    if (_tryLaunchWithoutUpdate)
                    {
                        _tryLaunchWithoutUpdate = false;
                        // Can come from the double click event if we are not supposed to run an update with the double click event
                        var selectedLesson = await PromptForLesson(clickedProjectModel, token);
                        if (selectedLesson == null)
                        {
                            // Cancel all together - return to the menu immediately 
                            return false;
                        }
                        else if (await TryStartLesson(clickedProjectModel, token, selectedLesson))
                        {
                            break;
                        }
                        // If we are here, then we canceled the selection process - go ahead and wait on input
                        // again without recreating the task
                    }
                    else if (_sceneSettings.Server.OfflineMode)
                    {
                        // Assume local project chosen, just check with user for languages
                        var updateSelected = await _popupController.ShowProjectPromptOneButtonPopup("Local Project", "Open with Default Language|Languages");

                        // Offline mode skips the update check: the popup, whose button labels are
                        // one '|'-separated string, offers opening with the default language or
                        // the languages flow. The first action picks a lesson and launches it.
                        if (updateSelected == ProjectPromptOneButtonPopup.SelectedActions.First)
                        {
                            var selectedLesson = await PromptForLesson(clickedProjectModel, token);

                            if (updateSelected == ProjectPromptOneButtonPopup.SelectedActions.First)
                            {
                                // Help notify user to select a new project
                                pickedProjectTask = _projectSelectedStream.ToTask();

                                // The picked task was re-armed just above so a later click is
                                // caught; a null lesson means the prompt was closed, which ends
                                // the run with false.
                                if (selectedLesson == null)
                                {
                                    // Cancel all together - return to the menu immediately 
                                    return false;
                                }
                                else if (await TryStartLesson(clickedProjectModel, token, selectedLesson))
                                {
                                    break;
                                }

                                // If we are here, then we canceled the selection process - go ahead and wait on input
                                // again without recreating the task
                            }
                            // else continue display language process
                        }
                        else if (updateSelected == ProjectPromptOneButtonPopup.SelectedActions.Cancel)
                        {
                            // Cancel drops this click and waits for the next one.
                            pickedProjectTask = _projectSelectedStream.ToTask();
                            continue;
                        }
                        else
                        {
                            // OnCheckForUpdate failed, so we have no choice but to start anyway
                            if (await TryStartLesson(clickedProjectModel, token))
                            {
                                // After TryStartLesson reports a launch, the language display is
                                // shown and the project re-selected through OnProjectClicked,
                                // which sets the tile-click flag and raises the project on the
                                // subject again.
                                await _projectDownloadController.DisplayLanguages(clickedProjectModel, token);

                                OnProjectClicked(clickedProjectModel);

                                continue;
                            }
                        }
                    }
                    else
                    {
                        // Online: with a valid local copy the popup offers no update, an update
                        // check or languages, titled by whether the project is online; without one
                        // it offers downloading the update or languages.
                        ProjectPromptOneButtonPopup.SelectedActions updateSelected;
                        if (clickedProjectModel.HasValidLocalPath)
                        {
                            updateSelected = await _popupController.ShowProjectPromptTwoButtonPopup(
                                clickedProjectModel.IsOnline ? "Online Project" : "Local Project",
                                "No Update Required|Check for Update|Languages");
                        }
                        else
                        {
                            updateSelected = await _popupController.ShowProjectPromptOneButtonPopup(
                                "Project Update Required", "Download Update|Languages");
                        }

                        // Cancel drops this click and waits for the next one.
                        if (updateSelected == ProjectPromptOneButtonPopup.SelectedActions.Cancel)
                        {
                            pickedProjectTask = _projectSelectedStream.ToTask();
                            continue;
                        }
                        // The first action picks a lesson and launches it, as in the offline
                        // branch.
                        if (updateSelected == ProjectPromptOneButtonPopup.SelectedActions.First)
                        {
                            var selectedLesson = await PromptForLesson(clickedProjectModel, token);

                            if (updateSelected == ProjectPromptOneButtonPopup.SelectedActions.First)
                            {
                                // Help notify user to select a new project
                                pickedProjectTask = _projectSelectedStream.ToTask();

                                if (selectedLesson == null)
                                {
                                    // Cancel all together - return to the menu immediately 
                                    return false;
                                }
                                else if (await TryStartLesson(clickedProjectModel, token, selectedLesson))
                                {
                                    break;
                                }

                                // If we are here, then we canceled the selection process - go ahead and wait on input
                                // again without recreating the task
                            }
                            // else continue display language process
                        }
                        else
                        {
                            // Any other action runs the project update without further
                            // confirmation before the launch attempt.
                            var isSuccessful = await _projectDownloadController.StartUpdateProjectNoConfirmation(clickedProjectModel, token);

                            // On a reported launch the languages are displayed and the project
                            // re-selected, as in the offline branch.
                            if (await TryStartLesson(clickedProjectModel, token))
                            {
                                await _projectDownloadController.DisplayLanguages(clickedProjectModel, token);

                                OnProjectClicked(clickedProjectModel);

                                continue;
                            }
                        }
                    }
                }
                else if (completedTask == refreshTask)
                {
                    // Refresh
                    pickedProjectTask = _projectSelectedStream.ToTask();
                    // Refresh button: all four tasks are re-armed, and this branch does not touch
                    // the list; the next timer pass rebuilds it.
                    deleteProjectTask = _deleteProjectStream.ToTask();
                    refreshTask = _refreshStream.ToTask();
                    addProjectTask = _addProjectStream.ToTask();
                }
                else if (completedTask == addProjectTask)
                {
                    // Opens the folder browser at the user project folder; a null or empty result
                    // means nothing was picked, and only the list update follows.
                    var localPath = await _folderBrowser.OpenFolder("Add Local Project", _projectsPath);

                    if (!string.IsNullOrEmpty(localPath))
                    {
                        _projectDownloadController.AddLocalProjectNoConfirmation(localPath);
                    }

                    // Go back to waiting input
                    UpdateLocalProjectList();
                    UpdateProjectFiltering();
                    addProjectTask = _addProjectStream.ToTask();
                }
                else if (completedTask == deleteProjectTask)
                {
                    // The delete handler only raises the subject while a project is selected.
                    _projectDownloadController.DeleteProjectNoConfirmation(_selectedProject);

                    UpdateLocalProjectList();
                    UpdateProjectFiltering();
                    deleteProjectTask = _deleteProjectStream.ToTask();
                }
                else
                {
                    // Refresh
                    pickedProjectTask = _projectSelectedStream.ToTask();
                    refreshTask = _refreshStream.ToTask();
                    addProjectTask = _addProjectStream.ToTask();
                    deleteProjectTask = _deleteProjectStream.ToTask();

                    // Timer pass: with all four tasks re-armed above, re-reading local projects
                    // and refiltering here rebuilds the list about every two seconds while idle.
                    UpdateLocalProjectList();
                    UpdateProjectFiltering();
                }
            }

            return true;
        }

        /// <summary>
        /// Refreshing is allowed only in online mode with a non-empty access token; the local
        /// project list and the filtered list are rebuilt either way.
        /// </summary>
        public void RefreshViews()
        {
            if (_sceneSettings.Server.OfflineMode)
            {
                _canRefreshProjects = false;
            }
            else if (string.IsNullOrEmpty(ApiHelper.AccessToken))
            {
                _canRefreshProjects = false;
            }
            else
            {
                _canRefreshProjects = true;
            }

            UpdateLocalProjectList();
            UpdateProjectFiltering();
        }

        /// <summary>
        /// Returns the lesson to launch, or null. A single lesson is returned without any UI;
        /// several open the lessons panel and wait for a pick, where closing the panel yields null;
        /// none shows a warning and returns null.
        /// </summary>
        private async Task<LessonsHelper.LessonModel> PromptForLesson(ProjectsHelper.ProjectModel projectModel, CancellationToken token)
        {
            // Check for multiple lessons
            var lessonModels = await _lessonHelper.GenerateLessonModelsForProject(projectModel.LocalPath);

            token.ThrowIfCancellationRequested();

            if (lessonModels.Count == 1)
            {
                return lessonModels[0];
            }
            else if (lessonModels.Count > 1)
            {
                // The header shows the project name, and the Languages button appears only for
                // projects that are not online. The folder is then recorded as a saved local
                // project, which flags the list dirty when it is new.
                foreach (var view in _activeViews)
                {
                    view.Panel.LessonsPanel.ShowHeaderText = true;
                    view.Panel.LessonsPanel.HeaderText = projectModel.Name;
                    view.Panel.LessonsPanel.LanguagesButton.gameObject.SetActive(!projectModel.IsOnline);
                }

                // launch lessons window
                AddPathToSavedProjects(projectModel.LocalPath);
                await PopulateLessonsList(projectModel, token);

                // Built before the panel is shown so a pick cannot be raised before the wait
                // begins.
                var task = _lessonSelectedStream.ToTask();

                foreach (var view in _activeViews)
                {
                    view.Panel.LessonsPanel.gameObject.SetActive(true);
                }

                return await task;
            }

            // Reached only when the project folder yields no lesson models.
            _popupController.DisplayNotification("Delete Project", NotificationPopup.DiffuseTypes.Warning, null,
                "The selected lesson did not have any subfolders/scenes.  Please remove it manually and try again.");
            return null;
        }

        /// <summary>
        /// Builds the language list from the languages downloaded into the project folder, prompts
        /// for a lesson (unless one was picked already), then picks single or multiplayer. Returns
        /// true only when a launch succeeds; any cancel returns false.
        /// </summary>
        private async Task<bool> TryStartLesson(ProjectsHelper.ProjectModel projectModel, CancellationToken token, LessonsHelper.LessonModel lessonModel = null)
        {
            // Only languages found in the manifests inside the project folder are offered in the
            // launch popup.
            var downloadedLanguages = _fileManifestCache.GetDownloadedLanguagesFromManifestsInDir(projectModel.LocalPath);
            var popupLanguageEntries = new List<LanguageEntry>(downloadedLanguages.Count);

            var languageInfos = LanguageHelper.GetLanguageInfoFromNames(downloadedLanguages);

            foreach (var languageInfo in languageInfos)
            {
                // Support level per language: for a project that is not online every language is
                // Unsupported; for an online project, languages in CommonLanguages are Preferred
                // and the rest Secondary. With A and B downloaded and only A common, A is
                // Preferred and B Secondary.
                var supportLevel = LanguageEntry.LanguageSupportLevel.Preferred;
                if (!projectModel.IsOnline)
                {
                    supportLevel = LanguageEntry.LanguageSupportLevel.Unsupported;
                }
                else if (!projectModel.CommonLanguages.Contains(languageInfo.Name))
                {
                    supportLevel = LanguageEntry.LanguageSupportLevel.Secondary;
                }

                popupLanguageEntries.Add(new LanguageEntry
                {
                    Name = languageInfo.Name,
                    DisplayName = languageInfo.DisplayName,
                    SupportLevel = supportLevel,
                });
            }

            // Ordered first by whether the entry is the user's preferred language, then by display
            // name.
            popupLanguageEntries = popupLanguageEntries.OrderBy(x => x.Name == _sceneSettings.LanguageInfo.UserPreferredLanguage)
                .ThenBy(x => x.DisplayName).ToList();

            // Prompts for a lesson only when the caller did not pass one.
            lessonModel ??= await PromptForLesson(projectModel, token);

            if (lessonModel == null)
            {
                // The user aborted at the lesson prompt - don't proceed
                return false;
            }

            // The multiplayer popup needs all five: online mode, the multiplayer feature, a
            // non-WebGL platform, an online project and a synced project; otherwise the
            // single-player popup is used.
            if (!_sceneSettings.Server.OfflineMode
                && _sceneSettings.Features.Multiplayer
                && !UnityPlatformHelper.IsWebGL
                && projectModel.IsOnline
                && projectModel.IsSynced)
            {
                var modes = await _popupController.ShowMultiplayerPromptPopup(
                    projectModel.Name, lessonModel.Path, popupLanguageEntries);

                // Close is treated like Cancel here and never launches.
                if (modes.Item2 == MultiplayerPromptPopup.SelectedActions.Cancel
                    || modes.Item2 == MultiplayerPromptPopup.SelectedActions.Close)
                {
                    return false;
                }

                // Multiplayer launches only with Join; single player launches on any action other
                // than Cancel or Close. A failed launch, or any other combination, falls through
                // to false.
                if (modes.Item1 == MultiplayerPromptPopup.PlayerModes.MultiPlayer)
                {
                    if (modes.Item2 == MultiplayerPromptPopup.SelectedActions.Join)
                    {
                        if (await _launchController.TryLaunchMultiplayer(projectModel, lessonModel, token))
                        {
                            return true;
                        }
                    }
                }
                else if (modes.Item1 == MultiplayerPromptPopup.PlayerModes.SinglePlayer)
                {
                    if (await _launchController.TryLaunchSinglePlayer(projectModel, lessonModel, null, token))
                    {
                        return true;
                    }
                }
            }
            else
            {
                // Only Join launches; every other result returns false.
                var action = await _popupController.ShowSingleplayerPopup(projectModel.Name, lessonModel.Path, popupLanguageEntries);

                if (action == EntryPointPopupBase.SelectedActions.Join)
                {
                    if (await _launchController.TryLaunchSinglePlayer(projectModel, lessonModel, null, token))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Rejects folders without file manifests with an error toast; otherwise adds the folder
        /// and flags the list dirty only when AddLocalProject reports a change.
        /// </summary>
        private void AddPathToSavedProjects(string projectPath)
        {
            if (!_fileManifestCache.AnyFileManifestsInDir(projectPath))
            {
                _signalBus.Fire(new FrontendToastMessageSignal("Failed to Add Project",
                    $"Cannot find any file manifests at '{projectPath}'", ToastHandler.Types.Error));
                return;
            }

            if (_projectsHelper.AddLocalProject(projectPath))
            {
                _listDirty = true;
            }
        }

        /// <summary>
        /// Flags the list dirty only when the refresh reports a change, leaving the rebuild to
        /// Tick.
        /// </summary>
        private void UpdateLocalProjectList()
        {
            if (_projectsHelper.RefreshLocalProjects())
            {
                _listDirty = true;
            }
        }

        /// <summary>
        /// Does nothing when adding is switched off.
        /// </summary>
        private void OnAddLocalProjectButtonPressed()
        {
            if (_canAddLocalProjects)
            {
                // Android, iOS and WSA get a note toast naming the folder to place lessons in,
                // instead of the folder browser.
                if (UnityPlatformHelper.IsAndroid || UnityPlatformHelper.IsIos || UnityPlatformHelper.IsWSA)
                {
                    _signalBus.Fire(new FrontendToastMessageSignal("Add Project",
                        $"Download a project from the list of online projects or add a lesson to the directory '{_projectsPath}'", ToastHandler.Types.Note));
                    return;
                }

                _addProjectStream.OnNext();
            }
        }

        /// <summary>
        /// The selection is cleared before signalling, so Delete and Languages need a fresh pick
        /// after a refresh.
        /// </summary>
        private void OnRefreshProjectsButtonPressed()
        {
            if (_canRefreshProjects)
            {
                _selectedProject = null;
                _refreshStream.OnNext();
            }
        }

        /// <summary>
        /// Delete needs a selected project; without one a note toast asks for a selection.
        /// </summary>
        private void OnDeleteProjectButtonPressed()
        {
            if (_canDeleteProjects)
            {
                if (_selectedProject == null)
                {
                    _signalBus.Fire(new FrontendToastMessageSignal("Delete Project", "Select the project to be removed and try again", ToastHandler.Types.Note));
                }
                else
                {
                    _deleteProjectStream.OnNext();
                }
            }
        }

        /// <summary>
        /// Passes the selected project to the languages update, which runs without awaiting and
        /// with no cancellation, then closes the lessons window. The null lesson emitted there ends
        /// a waiting PromptForLesson just like a close.
        /// </summary>
        private void OnLanguagesButtonPressed()
        {
            if (_selectedProject == null)
            {
                return;
            }

            _asyncProcessor.Process(ProcessLanguagesUpdate(_selectedProject, CancellationToken.None));
            ClearSelectedLessonAndClose();
        }

        /// <summary>
        /// Offline mode or a project that is not online shows the offline language display and
        /// re-selects the project. Otherwise a download runs, and the project is re-selected only
        /// when it succeeded or was cancelled.
        /// </summary>
        private async Task ProcessLanguagesUpdate(ProjectsHelper.ProjectModel project, CancellationToken cancellationToken)
        {
            if (_sceneSettings.Server.OfflineMode || !project.IsOnline)
            {
                await _projectDownloadController.DisplayLanguagesOffline(project, cancellationToken);
                OnProjectClicked(project);
            }
            else
            {
                var result = await _projectDownloadController.StartProjectDownloadNoConfirmation(project, true, cancellationToken);
                if (result.Status == ProjectDownloadController.DownloadStatuses.Succeeded || result.Status == ProjectDownloadController.DownloadStatuses.Cancelled)
                {
                    OnProjectClicked(project);
                }
            }
        }

        private void OnCloseLessonsWindowButtonPressed()
        {
            ClearSelectedLessonAndClose();
        }

        /// <summary>
        /// Only user edits change the shared filter text, and the list is rebuilt at once rather
        /// than on the next tick.
        /// </summary>
        private void OnSearchFieldChanged(ProjectsView source)
        {
            if (source.Panel.SearchField.IsModified)
            {
                _filterText = source.Panel.SearchField.Text;
                UpdateProjectFiltering();
            }
        }

        /// <summary>
        /// Ignores programmatic selection changes; the selected option's Tag carries the enum
        /// value.
        /// </summary>
        private void OnFilterMethodDropdownValueChanged(DropdownSelectionChange args, ProjectsView source)
        {
            if (args.UserModified)
            {
                _filterMethod = (ProjectsView.FilterMethod)source.Panel.FilterDropdown.SelectedOption.Tag;
                UpdateProjectFiltering();
            }
        }

        private void OnSortMethodDropdownValueChanged(DropdownSelectionChange args, ProjectsView source)
        {
            if (args.UserModified)
            {
                _sortMethod = (ProjectsView.SortMethod)source.Panel.SortDropdown.SelectedOption.Tag;
                UpdateProjectFiltering();
            }
        }

        /// <summary>
        /// A null on the lesson stream tells PromptForLesson the window was closed.
        /// </summary>
        private void ClearSelectedLessonAndClose()
        {
            _selectedProject = null;
            _lessonSelectedStream.OnNext(null);
        }

        /// <summary>
        /// Rebuilds the visible list from all projects: keeps accessible, platform-supported ones,
        /// applies the text filter and then the filter method, sorts the survivors and hands them
        /// to PopulateProjectsList.
        /// </summary>
        private void UpdateProjectFiltering()
        {
            var projects = _projectsHelper.GetAllProjects();

            var visibleProjects = new List<ProjectsHelper.ProjectModel>();

            foreach (var project in projects)
            {
                if (project.IsAccesable && project.IsPlatformSupported)
                {
                    // With filter text set, a project is dropped unless its name or author
                    // contains the text, case-insensitively; a null name or author counts as no
                    // match. Filter "ab" keeps a project by author Abe even when its name lacks
                    // "ab".
                    if (!string.IsNullOrEmpty(_filterText)
                        && (project.Name == null || !project.Name.CaseInsensitiveContains(_filterText))
                        && (project.Author == null || !project.Author.CaseInsensitiveContains(_filterText)))
                    {
                        continue;
                    }

                    // The filter method writes IsVisible onto the project model itself: Downloaded
                    // means online with a valid local path, SharedWithMe means online, LocalOnly
                    // means not online, and All shows every project.
                    switch (_filterMethod)
                    {
                        case ProjectsView.FilterMethod.Downloaded:
                            project.IsVisible = project.IsOnline && project.HasValidLocalPath;
                            break;
                        case ProjectsView.FilterMethod.SharedWithMe:
                            project.IsVisible = project.IsOnline;
                            break;
                        case ProjectsView.FilterMethod.LocalOnly:
                            project.IsVisible = !project.IsOnline;
                            break;
                        case ProjectsView.FilterMethod.All:
                            project.IsVisible = true;
                            break;
                    }

                    if (project.IsVisible)
                    {
                        visibleProjects.Add(project);
                    }
                }
            }

            // Every sort puts projects with a valid local path first and, within those groups,
            // online before local, then applies its own key. Date, and any unlisted value, orders
            // newest first.
            switch (_sortMethod)
            {
                case ProjectsView.SortMethod.Author:
                    // Within each group, ordered by whether the author is empty, then by author,
                    // then by name.
                    visibleProjects = visibleProjects
                        .OrderByDescending(project => project.HasValidLocalPath)
                        .ThenByDescending(project => project.IsOnline)
                        // Move projects without an author to the bottom of their respective list to preference the projects with a valid author
                        .ThenByDescending(project => string.IsNullOrEmpty(project.Author))
                        .ThenBy(project => project.Author)
                        .ThenBy(project => project.Name).ToList();
                    break;
                case ProjectsView.SortMethod.Alphabetical:
                    visibleProjects = visibleProjects
                        .OrderByDescending(project => project.HasValidLocalPath)
                        .ThenByDescending(project => project.IsOnline)
                        .ThenBy(project => project.Name).ToList();
                    break;
                case ProjectsView.SortMethod.Date:
                default:
                    visibleProjects = visibleProjects
                        .OrderByDescending(project => project.HasValidLocalPath)
                        .ThenByDescending(project => project.IsOnline)
                        .ThenByDescending(project => project.LastModifiedTime.Value).ToList();
                    break;
            }

            PopulateProjectsList(visibleProjects);
        }

        /// <summary>
        /// Lays projects two per row: index i goes to row i / 2, column i % 2. With five projects
        /// rows 0, 1 and 2 get (0,1), (2,3) and (4), and the second column of row 2 stays empty.
        /// Existing rows are reused; only newly created rows are added to the views' lists.
        /// </summary>
        private void PopulateProjectsList(List<ProjectsHelper.ProjectModel> visibleProjects)
        {
            foreach (var row in _projectsRows)
            {
                // Clearing first hides all rows, so rows past the new count stay hidden while
                // SetProject makes filled rows visible again.
                row.Clear();
            }

            // Pooled scratch list of the rows created in this pass, returned to the pool at the
            // end.
            var newRows = ListPool<ProjectRowModel>.Instance.Spawn();
            for (int i = 0; i < visibleProjects.Count; i++)
            {
                var column = i % ProjectRowModel.MaxColumnCount;
                var row = i / ProjectRowModel.MaxColumnCount;
                ProjectRowModel modelToSet = null;
                if (_projectsRows.Count > row)
                {
                    modelToSet = _projectsRows[row];
                }
                else
                {
                    // A new row forwards its tile and status clicks to the controller; these
                    // subscriptions are tied to the row model.
                    modelToSet = new ProjectRowModel(_asyncProcessor);
                    modelToSet.ProjectClickedStream
                        .Subscribe(OnProjectClicked)
                        .AddTo(modelToSet);
                    modelToSet.ProjectStatusClickedStream
                        .Subscribe(OnProjectStatusClicked)
                        .AddTo(modelToSet);

                    _projectsRows.Add(modelToSet);
                    newRows.Add(modelToSet);
                }

                modelToSet.SetProject(visibleProjects[i], column);
            }

            foreach (var view in _activeViews)
            {
                // The no-projects text shows in every view when nothing passed the filters.
                view.Panel.NoProjectsText.gameObject.SetActive(visibleProjects.Count == 0);

                foreach (var newRow in newRows)
                {
                    var rowModel = view.Panel.ProjectList.AddRow(newRow);
                    newRow.OnRowModelAdded(view, rowModel);
                }
            }

            ListPool<ProjectRowModel>.Instance.Despawn(newRows);
        }

        /// <summary>
        /// A tile click marks the project for the direct lesson prompt and raises it for
        /// RunProjects; the language flows also call this to re-select a project.
        /// </summary>
        private void OnProjectClicked(ProjectsHelper.ProjectModel model)
        {
            _tryLaunchWithoutUpdate = true;
            _selectedProject = model;
            _projectSelectedStream.OnNext(model);
        }

        /// <summary>
        /// A status-button click selects the same way but routes RunProjects through the update
        /// popup.
        /// </summary>
        private void OnProjectStatusClicked(ProjectsHelper.ProjectModel model)
        {
            _tryLaunchWithoutUpdate = false;
            _selectedProject = model;
            _projectSelectedStream.OnNext(model);
        }

        /// <summary>
        /// Replaces the rows of the previous prompt with the project's lessons.
        /// </summary>
        private async Task PopulateLessonsList(ProjectsHelper.ProjectModel projectModel, CancellationToken token)
        {
            // The old rows are disposed and replaced with one new row per lesson, each wired to
            // SelectLesson.
            var lessonModels = await _lessonHelper.GenerateLessonModelsForProject(projectModel.LocalPath);

            foreach (var row in _lessonRows)
            {
                row.Dispose();
            }
            _lessonRows.Clear();

            foreach (var lessonModel in lessonModels)
            {
                var row = new LessonRowModel(lessonModel);
                row.LessonClickedStream
                    .Subscribe(SelectLesson)
                    .AddTo(row);
                _lessonRows.Add(row);
            }

            // If the token was cancelled, the new rows exist but are not added to any view.
            token.ThrowIfCancellationRequested();

            foreach (var view in _activeViews)
            {
                // Each view's lesson list is emptied and refilled with the same row models, and
                // each row tracks every view it was added to.
                view.Panel.LessonsPanel.LessonList.ClearRows();

                foreach (var row in _lessonRows)
                {
                    var rowModel = view.Panel.LessonsPanel.LessonList.AddRow(row);
                    row.OnRowModelAdded(view, rowModel);
                }
            }
        }

        /// <summary>
        /// Marks the row selected and resolves the waiting PromptForLesson with its lesson; rows
        /// only raise this for supported lessons.
        /// </summary>
        private void SelectLesson(LessonRowModel lessonRowModel)
        {
            if (lessonRowModel.LessonModel == null && !lessonRowModel.LessonModel.IsSupported)
            {
                return;
            }

            lessonRowModel.SetIsSelected(true);
            _selectedLesson = lessonRowModel.LessonModel;

            _lessonSelectedStream.OnNext(_selectedLesson);
        }
    }
}
