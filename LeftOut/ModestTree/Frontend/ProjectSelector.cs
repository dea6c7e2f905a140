/*
 * Builds and runs a picker screen for projects and their lessons. It merges a list of online
 * projects with the project folders remembered in PlayerPrefs into ProjectModel rows, sorts them
 * into an MgList, and hides rows by search text and filter. Each row model binds its reactive
 * properties to its row's widgets in HookupView whenever that row's view attaches, so the display
 * follows later model changes. Clicks mostly publish through the public Subjects for an outside
 * owner; the selection itself changes only through the SelectedProject setter. Construct must run
 * before any other member that touches _view, because it creates the UI every later step reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;
using ModestTree.DorriZa;
using ModestTree.Dalrelor;
using ModestTree.Mellevo;
using ModestTree.Dalrelor.Events.Args;
using ModestTree.Frontend;
using ModestTree.Util.Debugging;
using ModestTree.UnityUtil;
using SFB;

namespace ModestTree.Frontend
{
    public class ProjectSelector : DisposableCollectorBase
    {
        /// <summary>
        /// A remembered project folder as it is stored in PlayerPrefs. Equals and GetHashCode use
        /// only FullPath, compared ordinally and ignoring case, so "C:\Proj" and "c:\proj" are
        /// equal items. The list helpers below compare FullPath with == or string.Equals instead,
        /// which is case-sensitive, so this equality only matters where Equals or hashing is used.
        /// </summary>
        public class RecentProjectItem : IEquatable<RecentProjectItem>
        {
            public string FullPath;
            public string DisplayName;
            /// <summary>
            /// Null for folders added by path. When it is non-empty and matches an Id in the
            /// current online list, UpdateCombinedProjects merges this folder into that online
            /// model.
            /// </summary>
            public string OnlineId;
            /// <summary>
            /// The commit this local copy was saved at. UpdateCombinedProjects copies it into
            /// ProjectModel.LocalHeadCommit, which IsSynched compares against the online head.
            /// </summary>
            public string HeadCommit;
            public bool Equals(RecentProjectItem other)
            {
                if (other == null)
                    return false;
                return StringComparer.OrdinalIgnoreCase.Equals(FullPath, other.FullPath);
            }
            public override bool Equals(Object obj) { return Equals(obj as RecentProjectItem); }
            public override int GetHashCode() { return StringComparer.OrdinalIgnoreCase.GetHashCode(FullPath); }
        }

        /// <summary>
        /// One entry of the project list: online only (OnlineId set, no LocalPath), local only
        /// (LocalPath set, no OnlineId), or both after merging. A fresh instance is built on every
        /// UpdateCombinedProjects, and rows hold these as their MainTag.
        /// </summary>
        public class ProjectModel : DisposableCollectorBase
        {
            public enum StatusButtonIcon
            {
                None,
                Update,
                Download
            }

            /// <summary>
            /// Emits when this row's status button is clicked. AddProjectsToListAfterSorting
            /// subscribes to it per row and chooses sync or download from StatusButtonState.
            /// </summary>
            public readonly Subject ProjectStatusButtonPressed = new Subject();
            public readonly ReactiveProperty<bool> IsSelected = new ReactiveProperty<bool>(false);
            public readonly ReactiveProperty<bool> IsLabelExpanded = new ReactiveProperty<bool>(false);
            public readonly ReactiveProperty<string> Name = new ReactiveProperty<string>();
            public readonly ReactiveProperty<string> OnlineId = new ReactiveProperty<string>();
            public readonly ReactiveProperty<string> LocalPath = new ReactiveProperty<string>();
            public readonly ReactiveProperty<string> OnlineHeadCommit = new ReactiveProperty<string>();
            public readonly ReactiveProperty<string> LocalHeadCommit = new ReactiveProperty<string>();
            public readonly ReactiveProperty<string> Author = new ReactiveProperty<string>();
            public readonly ReactiveProperty<DateTime> LastModifiedTime = new ReactiveProperty<DateTime>();
            /// <summary>
            /// Computed only inside HookupView from OnlineId, LocalPath and the two head commits.
            /// Until a row view is attached it stays at its default, the first enum value None.
            /// </summary>
            public readonly ReactiveProperty<StatusButtonIcon> StatusButtonState = new ReactiveProperty<StatusButtonIcon>();

            public bool IsOnline
            {
                get { return !String.IsNullOrEmpty(OnlineId.Value); }
            }

            /// <summary>
            /// True only when both commits are known and equal as strings. Two null commits count
            /// as not synched, so a project whose online head is unknown is never treated as up to
            /// date.
            /// </summary>
            public bool IsSynched
            {
                get
                {
                    if ((LocalHeadCommit.Value != null) &&
                        (OnlineHeadCommit.Value != null) &&
                        (LocalHeadCommit.Value == OnlineHeadCommit.Value))
                    {
                        return true;
                    }

                    return false;
                }
            }

            /// <summary>
            /// Reads the file system on every access, so the answer can change between calls if the
            /// folder is created or deleted.
            /// </summary>
            public bool HasValidLocalPath
            {
                get
                {
                    if (String.IsNullOrEmpty(LocalPath.Value))
                    {
                        return false;
                    }

                    return Directory.Exists(LocalPath.Value);
                }
            }

            public override void Dispose()
            {
                base.Dispose();
            }

            public void ToggleExpandedLabel()
            {
                IsLabelExpanded.Value = !IsLabelExpanded.Value;
            }

            /// <summary>
            /// Binds this model to the widgets of the row view that was just attached, fetching
            /// each widget from the row registry by name. Every subscription goes into
            /// rowModel.ViewDisposables rather than into this model, so the bindings belong to that
            /// view attachment. Returns without binding anything when the row is not a standard
            /// list row.
            /// </summary>
            public void HookupView(MgList.RowModel rowModel)
            {
                var row = UiListStandardController.GetRow(rowModel);
                if (row == null)
                    return;
                var projectButton = row.View.Registry.Get<MgButton>("ProjectRow");
                var projectName = row.View.Registry.Get<MgText>("txt_label");
                var projectNamePanel = row.View.Registry.Get<MgMonoControl>("TitlePanel");
                var lastModifiedDate = row.View.Registry.Get<MgText>("Date");
                var projectAuthor = row.View.Registry.Get<MgText>("Author");

                var statusButton = row.View.Registry.Get<MgButton>("StatusButton");
                var statusImage = row.View.Registry.Get<MgImage>("StatusImage");
                var syncIcon = row.View.Registry.Get<Sprite>("RefreshIcon");
                var downloadIcon = row.View.Registry.Get<Sprite>("DownloadIcon");

                var expandButton = row.View.Registry.Get<MgButton>("ExpandButton");
                var expandImage = row.View.Registry.Get<MgImage>("ExpandImage");
                var expandedIcon = row.View.Registry.Get<Sprite>("ExpandedSprite");
                var collapsedIcon = row.View.Registry.Get<Sprite>("CollapsedSprite");

                var unselectedColors =  row.View.Registry.Get<MgColorBlock>("UnselectedColors");
                var selectedColors = row.View.Registry.Get<MgColorBlock>("SelectedColors");
                var disabledColors = row.View.Registry.Get<MgColorBlock>("DisabledColors");

                var unselectedPrimaryColor = row.View.Registry.Get<Color>("UnselectedPrimaryTextColor");
                var selectedPrimaryColor = row.View.Registry.Get<Color>("SelectedPrimaryTextColor");
                var unselectedSecondaryColor = row.View.Registry.Get<Color>("UnselectedSecondaryTextColor");
                var selectedSecondaryColor = row.View.Registry.Get<Color>("SelectedSecondaryTextColor");
                var disabledColor = row.View.Registry.Get<Color>("DisabledTextColor");

                var selectedBorder = row.View.Registry.Get<MgImage>("Outline");

                // A status-button click is forwarded as a plain signal; the selector decides
                // between update and download from StatusButtonState.
                statusButton.MouseClickStream.Use().Subscribe(_ => ProjectStatusButtonPressed.OnNext(Unit.Default)).AddTo(rowModel.ViewDisposables);
                expandButton.MouseClickStream.Use().Subscribe(_ => ToggleExpandedLabel()).AddTo(rowModel.ViewDisposables);

                //Setting the button row height and displaying ellipses on long project names
                Name.ParameterlessMerge(IsLabelExpanded).Subscribe(_ =>{ 

                    var isLabelExpanded = IsLabelExpanded.Value;

                    // Expanded labels wrap onto several lines; collapsed labels stay on one line
                    // and get truncated below.
                    projectName.horizontalOverflow = isLabelExpanded ?
                        HorizontalWrapMode.Wrap : HorizontalWrapMode.Overflow;
                    var projectNameStr = Name.Value;
                    // Measures the title panel's width against the current size of the owning
                    // list, by giving a copy of the panel's layout locals the list size as its
                    // parent size. textTooLong compares the full name's preferred width with that
                    // width.
                    var locals = projectNamePanel.RectTransform.GetLocals();
                    locals.ParentSize = rowModel.Owner.RectTransform.GetLocals().GetSize();
                    var textPanelWidth = locals.GetSize().x;
                    bool textTooLong = projectName.TextPreferredWidth > textPanelWidth;
                    float? expandedHeight = null;

                    if(isLabelExpanded)
                    {//Set Height
                        // The expanded height is the normal row height plus the extra height that
                        // the wrapped name needs over an empty line. For example, a base of 40, a
                        // wrapped height of 60 and an empty-line height of 20 give 40 + 60 - 20 =
                        // 80.
                        var padding = rowModel.ViewFactory.GetRowViewHeight(rowModel); 
                        var preferredHeight = projectName.PreferredHeightForGivenText(projectNameStr); 
                        var minHeight = projectName.PreferredHeightForGivenText("");
                        expandedHeight = padding + preferredHeight - minHeight;
                    }

                    // Written only when the value differs. A collapsed label yields null, which
                    // clears any earlier override.
                    if (rowModel.OverrideLayoutHeight != expandedHeight)
                    {
                        rowModel.OverrideLayoutHeight = expandedHeight;
                    }

                    // The expand button also stays visible while the label is expanded, so a name
                    // that now fits can still be collapsed.
                    if(textTooLong || isLabelExpanded)
                    {//Make the Expand Button visible
                        expandButton.gameObject.SetActive(true);
                    }
                    else
                    {//Hide the Expand Button
                        expandButton.gameObject.SetActive(false);
                    }

                    // Keeps the longest prefix plus "..." that still fits the panel. If the panel
                    // holds "Ware..." but not "Wareh...", the name "Warehouse" shows as "Ware...".
                    // If even one character plus "..." is too wide, only "..." is shown. Each
                    // candidate is measured in turn, so the cost grows with the length of the
                    // name.
                    if(textTooLong && !isLabelExpanded)
                    {//Making the projectName string short if text is too long and the button is Collapsed
                        projectNameStr = "...";
                        for (var i = 1; i < Name.Value.Length; i++)
                        {
                            var text = "{0}...".Fmt(Name.Value.Substring(0, i));
                            if (projectName.PreferredWidthForGivenText(text) > textPanelWidth)
                            {
                                break;
                            }
                            projectNameStr = text;
                        }
                    }
                    projectName.text = projectNameStr;
                }).AddTo(rowModel.ViewDisposables);

                //Change Expand Button Sprite
                this.IsLabelExpanded.Subscribe(IsLabelExpanded => {
                    // The lambda parameter shadows the property name and holds the new bool value.
                    expandImage.sprite = IsLabelExpanded ? expandedIcon : collapsedIcon;
                }).AddTo(rowModel.ViewDisposables);

                //Charge Project Author text
                Author.Subscribe(author => {
                    // An empty or null author clears the text instead of showing a bare "by: ".
                    if (String.IsNullOrEmpty(author))
                    {
                        projectAuthor.text = "";
                        return;
                    }
                    projectAuthor.text = "by: {0}".Fmt(author);
                }).AddTo(rowModel.ViewDisposables);

                //Change Project Last Modified Date text
                LastModifiedTime.Subscribe(date => {
                    // Shows the date as day/month/year with two-digit day and month; for example,
                    // day 5 of month 3 becomes "05/03/" followed by the four-digit year.
                    var day = date.ToString("dd");
                    var month = date.ToString("MM");
                    var year = date.ToString("yyyy");
                    lastModifiedDate.text = "{0}/{1}/{2}".Fmt(day,month,year);
                }).AddTo(rowModel.ViewDisposables);

                //Changing the Status button to update, download, or no icon
                OnlineId.ParameterlessMerge(LocalPath).Subscribe(() => {
                    // Status rules: online with a local path shows Update only when both commits
                    // are known and differ, and None otherwise; online without a local path shows
                    // Download; local only shows None. A project with neither goes to the error
                    // log. The head commits are not triggers here, so the state is recomputed only
                    // when OnlineId or LocalPath changes.
                    var hasLocalPath = (!String.IsNullOrEmpty(LocalPath.Value));
                    var hasOnlineId = (!String.IsNullOrEmpty(OnlineId.Value));
                    if (hasOnlineId && hasLocalPath)
                    {
                        if ((LocalHeadCommit.Value == null) || (OnlineHeadCommit.Value == null))
                        {
                            StatusButtonState.Value = StatusButtonIcon.None;
                            return;
                        }

                        if (IsSynched)
                        {
                            StatusButtonState.Value = StatusButtonIcon.None;
                            return;
                        }
                        StatusButtonState.Value = StatusButtonIcon.Update;
                        return;
                    }
                    if (hasOnlineId && !hasLocalPath)
                    {
                        StatusButtonState.Value = StatusButtonIcon.Download;
                        return;
                    }
                    if (!hasOnlineId && hasLocalPath)
                    {
                        StatusButtonState.Value = StatusButtonIcon.None;
                        return;
                    }
                    Log.Error("Project '{0}' is not local or online - How did it get added to the project list?");
                }).AddTo(rowModel.ViewDisposables);

                // The button is hidden for None. The sprite is replaced only for Update and
                // Download, so None keeps whatever sprite the image had.
                StatusButtonState.Subscribe(state => {
                    statusButton.gameObject.SetActive(state != StatusButtonIcon.None);
                    switch (state)
                    {
                        case StatusButtonIcon.Update:
                        {
                            statusImage.sprite = syncIcon;
                            break;
                        }
                        case StatusButtonIcon.Download:
                        {
                            statusImage.sprite = downloadIcon;
                            break;
                        }
                    }
                }).AddTo(rowModel.ViewDisposables);

                //Change color based on project selected or not.
                OnlineId.ParameterlessMerge(LocalPath, IsSelected).Subscribe(() => { 
                    var hasLocalPath = (!String.IsNullOrEmpty(LocalPath.Value));
                    var hasOnlineId = (!String.IsNullOrEmpty(OnlineId.Value));
                    var targetColors = unselectedColors;
                    var targetPrimaryTextColor = unselectedPrimaryColor;
                    var targetSecondaryTextColor = unselectedSecondaryColor;

                    selectedBorder.gameObject.SetActive(IsSelected.Value);

                    if (IsSelected.Value)
                    {
                        targetColors = selectedColors;
                        targetPrimaryTextColor = selectedPrimaryColor;
                        targetSecondaryTextColor = selectedSecondaryColor;
                    }
                    else if (hasOnlineId && !hasLocalPath)
                    {
                        targetColors = disabledColors;
                        targetPrimaryTextColor = disabledColor;
                        targetSecondaryTextColor = disabledColor;
                    }

                    projectButton.colors = targetColors;
                    projectName.color = targetPrimaryTextColor;
                    lastModifiedDate.color = targetSecondaryTextColor;
                    projectAuthor.color = targetSecondaryTextColor;
                    expandImage.color = targetPrimaryTextColor;
                }).AddTo(rowModel.ViewDisposables);

            }

            /// <summary>
            /// An overload, not an override of object.Equals, used by ChangeSelectedProject to find
            /// a row's model. Two online models match on OnlineId and ignore their paths. Two
            /// offline models match on an identical, non-empty LocalPath. An online model never
            /// equals an offline one, and null never matches.
            /// </summary>
            public bool Equals(ProjectModel other)
            {
                if (other == null)
                    return false;

                if(IsOnline && other.IsOnline)
                {
                    if(OnlineId.Value == other.OnlineId.Value)
                    {
                        return true;
                    }
                }
                else if(!IsOnline && !other.IsOnline && LocalPath.Value==other.LocalPath.Value && !(String.IsNullOrEmpty(LocalPath.Value)))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// The row model for one lesson file. Path is what gets published on selection, and Name is
        /// the label shown in the row.
        /// </summary>
        public class LessonModel : DisposableCollectorBase
        {
            public readonly ReactiveProperty<string> Path = new ReactiveProperty<string>();
            public readonly ReactiveProperty<string> Name = new ReactiveProperty<string>();
            public readonly ReactiveProperty<bool> IsSelected = new ReactiveProperty<bool>(false);

            public override void Dispose()
            {
                base.Dispose();
            }

            public void HookupView(MgList.RowModel rowModel)
            {
                var row = UiListStandardController.GetRow(rowModel);
                if (row == null)
                    return;
                var lessonName = row.View.Registry.Get<MgText>("txt_label");
                var outline = row.View.Registry.Get<MgImage>("Outline");
                var lessonButton = row.View.Registry.Get<MgButton>("LessonRow");

                var selectedColors = row.View.Registry.Get<MgColorBlock>("SelectedColors");
                var unselectedColors = row.View.Registry.Get<MgColorBlock>("UnselectedColors");

                // The label binding is registered with the row so it ends together with the row
                // view.
                rowModel.AddViewDisposable(Name.Subscribe(name => lessonName.text = name));

                // Sets the unselected look first. The IsSelected subscription, as a UniRx
                // ReactiveProperty, then immediately reapplies the current state, including the
                // outline.
                lessonButton.colors = unselectedColors;
                IsSelected.Subscribe(selected =>
                {
                    outline.gameObject.SetActive(selected);
                    if (selected)
                    {
                        lessonButton.colors = selectedColors;
                    }
                    else
                    {
                        lessonButton.colors = unselectedColors;
                    }
                });
            }
        }

        public struct SelectedProjectData
        {
            public string Path;
            public string Lesson;
            public string RoomId;
            public string ProjectName;
        }

        /// <summary>
        /// Stored as the Tag of each sort dropdown option and read back with a cast in
        /// UpdateDisplayedProjectList.
        /// </summary>
        enum SortMethod
        {
            Date,
            Alphabetical,
            Author
        }

        /// <summary>
        /// Stored as the Tag of each filter dropdown option. All hides nothing; the other values
        /// are checked in ApplyProjectFilters.
        /// </summary>
        enum FilterMethod
        {
            All,
            Downloaded,
            SharedWithMe,
            LocalOnly,
        }

        /// <summary>
        /// The screen's widgets, produced by _uiRegistry.CreateView&lt;View&gt;(). The UiTag names
        /// must match the objects in the UI built by _projectScreenFactory.
        /// </summary>
        private class View
        {
            [UiTagRoot]
            public MgMonoControl Root { get; private set; }

            [UiTag("ProjectsPanel")]
            public MgMonoControl ProjectsPanel { get; private set; }

            [UiTag("ProjectList")]
            public MgList ProjectList { get; private set; }

            [UiTag("NoProjectsText")]
            public MgText NoProjectsText { get; private set; }

            [UiTag("AddLocalProjectButton")]
            public MgButton AddLocalProjectButton { get; private set; }

            [UiTag("RefreshProjectButton")]
            public MgButton RefreshProjectsButton { get; private set; }

            [UiTag("LessonsPanel")]
            public MgMonoControl LessonsPanel { get; private set; }

            [UiTag("LessonOneButtonPanel")]
            public MgMonoControl LessonOneButtonPanel { get; private set; }

            [UiTag("LessonTwoButtonPanel")]
            public MgMonoControl LessonTwoButtonPanel { get; private set; }

            [UiTag("NoLessonsText")]
            public MgText NoLessonsText { get; private set; }

            [UiTag("LessonList")]
            public MgList LessonList { get; private set; }

            [UiTag("DeleteProjectButtonCenter")]
            public MgButton DeleteProjectButtonCenter { get; private set; }

            [UiTag("DeleteProjectButtonLeft")]
            public MgButton DeleteProjectButtonLeft { get; private set; }

            [UiTag("NewLessonButton")]
            public MgButton NewLessonButton { get; private set; }

            [UiTag("SearchField")]
            public MgInputField SearchField { get; private set; }

            [UiTag("FilterDropdown")]
            public MgDropdown FilterDropdown { get; private set; }

            [UiTag("SortDropdown")]
            public MgDropdown SortDropdown { get; private set; }
        }

        /// <summary>
        /// Zenject factory; the RectTransform it takes is the parent that Construct builds the
        /// screen under.
        /// </summary>
        public class Factory : PlaceholderFactory<RectTransform, ProjectSelector>
        {
        }

        private readonly IUiFactory _projectScreenFactory;
        private readonly AsyncProcessor _asyncProcessor;
        private readonly TickableManager _tickableManager;
        private readonly FileManifestCache _fileManifestCache;
        private readonly PortalHelper _portalHelper;
        private readonly ICommonPopupHandler _popupHandler;
        private readonly EntryPointPopupHelper _entryPointPopupHelper;

        /// <summary>
        /// The PlayerPrefs key under which the recent-project list is serialized; all reads and
        /// writes of that list go through it.
        /// </summary>
        private readonly string _recentProjectsPrefsKey;
        /// <summary>
        /// The start folder for both the folder picker and new projects. When it does not exist,
        /// both fall back to the parent of Application.dataPath.
        /// </summary>
        private readonly string _defaultProjectsDirectory;

        private readonly SignalBus _signalBus;
        private View _view;
        /// <summary>
        /// Either null or one of the models currently held by a project row, because
        /// ChangeSelectedProject assigns it only from the list rows.
        /// </summary>
        private ProjectModel _selectedProject;
        private LessonModel _selectedLesson;
        private string _userId;
        private bool _canCreateProjects;
        private bool _canCreateLessons;
        private bool _canAddLocalProjects;
        private bool _canRefreshProjects;
        private bool _canUpdateSelectedProject;

        /// <summary>
        /// Outputs for the owning screen. Clicking a project publishes it here but does not select
        /// it; selection happens only through SelectedProject.
        /// </summary>
        public readonly Subject<ProjectModel> SelectedProjectSubject = new Subject<ProjectModel>();
        public readonly Subject<string> SelectedLessonSubject = new Subject<string>();
        public readonly Subject SelectedOpenProjectSubject = new Subject();
        public readonly Subject<ProjectModel> SyncProjectSubject = new Subject<ProjectModel>();
        public readonly Subject<ProjectModel> DownloadProjectsSubject = new Subject<ProjectModel>();
        public readonly Subject CreateProjectSubject = new Subject();

        /// <summary>
        /// The setter does not store its argument directly. It finds the displayed row whose model
        /// Equals the value, so an equal model from elsewhere selects the row's own instance.
        /// </summary>
        public ProjectModel SelectedProject
        {
            get { return _selectedProject; }
            set { ChangeSelectedProject(value); }
        }

        public bool IsMultiplayer { get; set; }

        public bool IsLoggedIn { get; set; }

        /// <summary>
        /// Only stored; no widget changes when this is set.
        /// </summary>
        public bool CanCreateProjects { get { return _canCreateProjects; } set { _canCreateProjects = value; } }
        /// <summary>
        /// Setting this also swaps which lesson button panel is shown.
        /// </summary>
        public bool CanCreateLessons { get { return _canCreateLessons; } set { _canCreateLessons = value; UpdateLessonsPanelButtons();}}

        /// <summary>
        /// Both this setter and CanRefreshProjects refresh the project panel buttons, so they may
        /// only be set once _view exists.
        /// </summary>
        public bool CanAddLocalProjects { get{return _canAddLocalProjects;} set { _canAddLocalProjects = value; UpdateProjectsPanelButtons();}}

        public bool CanRefreshProjects { get{return _canRefreshProjects;} set { _canRefreshProjects = value; UpdateProjectsPanelButtons();}}

        /// <summary>
        /// Fired by the refresh button after the selection is cleared. The owner is expected to
        /// answer by calling UpdateOnlineProjectList.
        /// </summary>
        public readonly Subject RefreshProjectList = new Subject();

        /// <summary>
        /// The raw online list from UpdateOnlineProjectList and the raw saved folders from
        /// GetRecentFiles; UpdateCombinedProjects derives the two collections below from them.
        /// </summary>
        private List<PortalHelper.Project> _onlineProjects = new List<PortalHelper.Project>();
        private List<RecentProjectItem> _localProjects = new List<RecentProjectItem>();

        /// <summary>
        /// Local-only models plus online models that have a valid local copy; the online
        /// dictionary, keyed by OnlineId, keeps the online models without one. Each model is in
        /// exactly one of the two.
        /// </summary>
        private List<ProjectModel> _combinedLocalProjects = new List<ProjectModel>();
        private Dictionary<string, ProjectModel> _combinedOnlineProjects = new Dictionary<string, ProjectModel>();

        private UiObjectRegistry _uiRegistry;

        /// <summary>
        /// Only stores the dependencies. The optional FileManifestCache and PortalHelper may be
        /// null. _fileManifestCache is dereferenced only on the product check used in
        /// AddPathToSavedProjects and UpdateCombinedProjects.
        /// </summary>
        public ProjectSelector(
            AsyncProcessor asyncProcessor,
            TickableManager tickableManager,
            IUiFactory projectScreenFactory,
            [InjectOptional]FileManifestCache fileManifestCache, 
            [InjectOptional]PortalHelper portalHelper,
            ICommonPopupHandler popupHandler,
            EntryPointPopupHelper entryPointPopupHelper,
            SignalBus signalBus,
            [Inject(Id="RecentProjectsKey")] string recentProjectsPrefsKey,
            [Inject(Id="DefaultProjectsDirectory")] string defaultProjectsDirectory)
        {
            _projectScreenFactory = projectScreenFactory;
            _asyncProcessor = asyncProcessor;
            _tickableManager = tickableManager;
            _fileManifestCache = fileManifestCache;
            _portalHelper = portalHelper;
            _popupHandler = popupHandler;
            _entryPointPopupHelper = entryPointPopupHelper;
            _signalBus = signalBus;

            _recentProjectsPrefsKey = recentProjectsPrefsKey;
            _defaultProjectsDirectory = defaultProjectsDirectory;
        }

        /// <summary>
        /// Builds the UI and wires it up. PopulateDropdown runs before UpdateLocalProjectList
        /// because listing reads the sort and filter options' Tags. Setting the Can* properties
        /// needs _view to exist. The final SelectedProject = null hides the lessons panel until
        /// something is selected.
        /// </summary>
        [Inject]
        public void Construct(RectTransform root)
        {
            _uiRegistry = _projectScreenFactory.Create(root);
            _view = _uiRegistry.CreateView<View>();
            _view.Root.RectTransform.FillToParent();
            // The lesson list is laid out with a fixed count of six rows.
            _view.LessonList.FixedRowCount = 6;

            _view.AddLocalProjectButton.MouseClickStream.Use().Subscribe(_ => SelectProjectPath()).AddTo(this);
            _view.RefreshProjectsButton.MouseClickStream.Use().Subscribe(_ => RefreshProjectsButtonPressed()).AddTo(this);
            // The delete buttons run an async confirmation through the AsyncProcessor; the
            // left-button check happens inside the handler.
            _view.DeleteProjectButtonCenter.MouseClickStream.Subscribe(args => _asyncProcessor.Process(OpenDialogToRemoveProjectPath(args))).AddTo(this);
            _view.DeleteProjectButtonLeft.MouseClickStream.Subscribe(args => _asyncProcessor.Process(OpenDialogToRemoveProjectPath(args))).AddTo(this);
            _view.NewLessonButton.MouseClickStream.Use().Subscribe(NewLessonPressed).AddTo(this);

            PopulateDropdown();
            _view.SearchField.ValueChangeStream.Subscribe(_ => ApplyProjectFilters()).AddTo(this);
            _view.FilterDropdown.SelectedItemChangeStream.Subscribe(_ => ApplyProjectFilters()).AddTo(this);
            _view.SortDropdown.SelectedItemChangeStream.Subscribe(_ => UpdateDisplayedProjectList()).AddTo(this);

            var modestSettings = ProductSceneSettings.GetSceneSettings();

            //Setup project panel buttons.
            CanAddLocalProjects = true;
            // In player builds, adding local folders is turned off only on the WSA player build.
            if(modestSettings.IsPlayer)
            {
                CanAddLocalProjects = !(UnityPlatformHelper.CurrentBuild == UnityPlatformHelper.Build.WSA_Player);
            }

            CanRefreshProjects = false;
            // Refreshing is offered only when the scene settings mark this both as a player and as
            // IsXplorer. Because UpdateProjectsPanelButtons lets refresh win, such builds never
            // show the add button.
            if(modestSettings.IsXplorer && modestSettings.IsPlayer)
            {
                CanRefreshProjects = true;
            }
            
            CanCreateProjects = modestSettings.IsEditor;

            // Loads the saved folders and builds the first version of the list. The online side
            // stays empty until UpdateOnlineProjectList is called.
            UpdateLocalProjectList();

            SelectedProject = null;
        }

        public void Show()
        {
            // Fails the assertion if Construct has not run yet.
            Assert.IsNotNull(_view);
            _view.Root.gameObject.SetActive(true);
        }

        public void Hide()
        {
            _view.Root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Destroys the screen's root object first, then lets the base class dispose everything
        /// that was added with AddTo(this).
        /// </summary>
        public override void Dispose()
        {
            if (_view != null && _view.Root != null)
            {
                UnityEngine.Object.Destroy(_view.Root.gameObject);
            }

            base.Dispose();
        }

        /// <summary>
        /// Each option carries its enum value as a Tag. ApplyProjectFilters and
        /// UpdateDisplayedProjectList cast SelectedOption.Tag back, so every option must carry a
        /// Tag of the matching enum.
        /// </summary>
        private void PopulateDropdown()
        {
            _view.FilterDropdown.options.Add(new MgDropdown.OptionData("All", null, FilterMethod.All));
            _view.FilterDropdown.options.Add(new MgDropdown.OptionData("Downloaded", null, FilterMethod.Downloaded));
            _view.FilterDropdown.options.Add(new MgDropdown.OptionData("Shared With Me", null, FilterMethod.SharedWithMe));
            _view.FilterDropdown.options.Add(new MgDropdown.OptionData("Local Only", null, FilterMethod.LocalOnly));

            _view.SortDropdown.options.Add(new MgDropdown.OptionData("Date", null, SortMethod.Date));
            _view.SortDropdown.options.Add(new MgDropdown.OptionData("Alphabetical", null, SortMethod.Alphabetical));
            _view.SortDropdown.options.Add(new MgDropdown.OptionData("Author", null, SortMethod.Author));
        }

        /// <summary>
        /// Ignores buttons other than the left one. On Android, iOS and WSA, where the folder
        /// picker is not used, it shows a status message naming the user-storage folder where
        /// lessons can be placed.
        /// </summary>
        private void AddLocalProjectButtonPressed(MgMouseClickArgs args)
        {
            if (args.Button != MouseButtons.Left)
            {
                return;
            }

            if (UnityPlatformHelper.IsAndroid || UnityPlatformHelper.IsIos || UnityPlatformHelper.IsWSA)
            {
                SetStatusText(
                    "Download a project from the list of online projects or " +
                    "add a lesson to the directory '{0}'".Fmt(Path.GetFullPath(PathUtil.GetFullUserStoragePath("ExplorerLesson"))));
                return;
            }

            SelectProjectPath();
        }

        /// <summary>
        /// Opens a native single-folder picker starting at the default directory. The chosen folder
        /// is saved at the front of the recent list, and then the list is rebuilt so it appears.
        /// </summary>
        private void SelectProjectPath()
        {
            var startingDir = _defaultProjectsDirectory;

            if (!Directory.Exists(startingDir))
            {
                Log.Warn("Default project directory '{0}' does not exist - using Application.dataPath instead", startingDir);
                startingDir = PathUtil.Combine(Application.dataPath, "..");
            }

            // The last argument turns off multiple selection, so at most one path comes back.
            var paths = StandaloneFileBrowser.OpenFolderPanel("Please Select Project Folder", startingDir, false);

            //User Hit Cancel...
            if(paths.Length == 0)
            {
                return;
            }

            var chosenDir = paths[0];
            AddPathToSavedProjects(chosenDir);
            UpdateLocalProjectList();
        }

        /// <summary>
        /// The selection is cleared first, because the refreshed list will contain new model
        /// instances.
        /// </summary>
        private void RefreshProjectsButtonPressed()
        {
            SelectedProject = null;
            RefreshProjectList.OnNext(Unit.Default);
        }

        /// <summary>
        /// Repeats a name prompt until a folder exists or the user cancels, and returns the full
        /// path, or null on cancel. An empty name asks again. An existing folder returns its path
        /// only when the user picks the first choice, "New Lesson"; otherwise it asks again.
        /// Creation errors show a message and ask again. The folder is not added to the saved list
        /// here.
        /// </summary>
        public async Task<string> CreateProjectFolder()
        {
            var startingDirectory = _defaultProjectsDirectory;

            if (!Directory.Exists(startingDirectory))
            {
                Log.Warn("Default project directory '{0}' does not exist - using Application.dataPath instead", startingDirectory);
                startingDirectory = PathUtil.Combine(Application.dataPath, "..");
            }
            while (true)
            {
                var projectPath = await _popupHandler.PromptForInputAsync("New Project Name", "Enter name here", "Create", "Cancel");

                // A null answer means the prompt was cancelled; an empty string means it was
                // confirmed with no name.
                if (projectPath == null)
                {
                    return null;
                }
                if (projectPath == string.Empty)
                {
                    await _popupHandler.DisplayMessageAsync("Error Creating Directory", "Enter a name for the project");
                    continue;
                }

                projectPath = PathUtil.Combine(startingDirectory, projectPath);

                if (Directory.Exists(projectPath))
                {
                    var shortcut = (await _popupHandler.GetChoiceAsync("Project Already Exists", "The folder at '{0}' already exists. Would you like to add the project and start a new lesson?".Fmt(projectPath), new string[] { "New Lesson", "Cancel"}));
                    if(shortcut == 0)
                        return projectPath;
                    else
                        continue;
                }
                try
                {
                    Directory.CreateDirectory(projectPath);
                    return projectPath;
                }
                catch (DirectoryNotFoundException)
                {
                    var error = "Failed to create folder '{0}' - Directory not found".Fmt(Path.GetDirectoryName(projectPath));
                    Log.Error(error);
                    // The message is shown without awaiting, so the next prompt may open while it
                    // is still visible.
                    _popupHandler.DisplayMessage("Error Creating Directory", error);
                    continue;
                }
                catch (UnauthorizedAccessException)
                {
                    var error = "Failed to create folder '{0}' - Unathorized access".Fmt(Path.GetDirectoryName(projectPath));
                    Log.Error(error);
                    _popupHandler.DisplayMessage("Error Creating Directory", error);
                    continue;
                }
                catch (Exception e)
                {
                    var error = "Failed to create folder '{0}' - {1}".Fmt(Path.GetDirectoryName(projectPath), e.Message ?? e.GetType().FullName);
                    Log.Error(error);
                    _popupHandler.DisplayMessage("Error Creating Directory", error);
                    continue;
                }
            }
        }

        /// <summary>
        /// For the product value compared here, a path is saved only when the file manifest cache
        /// has an entry for it. This does not rebuild the displayed list; callers such as
        /// SelectProjectPath call UpdateLocalProjectList afterwards.
        /// </summary>
        public void AddPathToSavedProjects(string projectPath)
        {
            if(ProductSceneSettings.GetSceneSettings().ProductInfo.Product == MelleVoProduct.ModestPlayerMultiplayer)
            {
                if((_fileManifestCache.Lookup(projectPath) == null))
                {
                    SetStatusText("Did not add the project - Cannot find the file manifest at '{0}'".Fmt(projectPath), isError: true);
                    return;
                }
            }

            // The display name is the path made relative to its own parent directory, and OnlineId
            // stays null, so the folder starts out as a local-only project.
            var projectRow = new RecentProjectItem()
                {
                    FullPath = projectPath,
                    DisplayName = PathUtil.GetRelativePath(projectPath, Path.GetDirectoryName(projectPath)),
                    OnlineId = null
                };
            AddToPublishedProjectsList(projectRow);
        }

        /// <summary>
        /// Deletes the contents of path depth first but not path itself, and returns true only if
        /// everything inside was removed. A subfolder is removed only when its own contents were
        /// fully deleted. Attributes are reset to Normal so read-only files can be deleted. Only
        /// the first failure in each call is reported, and it names the selected project's path
        /// rather than the file that failed.
        /// </summary>
        private bool DeleteFilesRecursive(string path)
        {
            bool allDeleted = true;
            foreach (string d in Directory.EnumerateDirectories(path))
            {
                if(DeleteFilesRecursive(d))
                {
                    Directory.Delete(d);
                }
                else {
                    allDeleted = false;
                }
            }

            foreach (string f in Directory.EnumerateFiles(path))
            {
                FileInfo file = new FileInfo(f);
                file.Attributes = FileAttributes.Normal;
                try
                {
                    file.Delete();
                }
                catch(UnauthorizedAccessException)
                {
                    if(allDeleted)
                    {
                        Log.Error("Failed to delete '{0}' - Unathorized access", _selectedProject.LocalPath.Value);
                        SetStatusText("Failed to delete '{0}'".Fmt(_selectedProject.LocalPath.Value),true);
                    }
                    allDeleted = false;
                }
                catch(Exception e)
                {
                    if(allDeleted)
                    {
                        Log.Error("Failed to delete '{0}' - {1}", _selectedProject.LocalPath.Value, e.Message ?? e.GetType().FullName);
                        SetStatusText("Failed to delete '{0}'".Fmt(_selectedProject.LocalPath.Value), true);
                    }
                    allDeleted = false;
                }
            }
            return allDeleted;
        }
        /// <summary>
        /// Left-click only. It asks for confirmation, and the left action is Delete. The folder
        /// itself is removed only when it exists and all its contents were deleted, but the entry
        /// is removed from the saved list either way. The list is then rebuilt and the selection
        /// cleared. For an online-only project the empty path matches no saved entry.
        /// </summary>
        private async Task OpenDialogToRemoveProjectPath(MgMouseClickArgs args)
        {
            if (args.Button != MouseButtons.Left)
            {
                return;
            }

            if(_selectedProject==null)
            {
                SetStatusText("Select the project to be removed", true);
                return;
            }

            var answer =
                await _entryPointPopupHelper.GetChoiceAsync("Delete Selected Project", "Are you sure you want to delete",
                    "{0}?".Fmt(_selectedProject.Name.Value),
                    "Delete", "Cancel");

            if (answer == ProjectPromptTwoButtonPopup.SelectedActions.Left)
            {
                if(_selectedProject.HasValidLocalPath && DeleteFilesRecursive(_selectedProject.LocalPath.Value))
                {
                    Directory.Delete(_selectedProject.LocalPath.Value);
                }
                RemoveSavedProject(_selectedProject.LocalPath.Value);
                UpdateLocalProjectList();
                SelectedProject = null;
            }
        }

        /// <summary>
        /// Reloads the saved folders, which drops any whose directory no longer exists, and
        /// rebuilds the merged list.
        /// </summary>
        public void UpdateLocalProjectList()
        {
            _localProjects.Clear();
            _localProjects = GetRecentFiles();
            UpdateCombinedProjects();
        }

        /// <summary>
        /// A null list is treated as empty, so a failed fetch shows only the local projects.
        /// </summary>
        public void UpdateOnlineProjectList(List<PortalHelper.Project> projects)
        {
            if(projects == null)
            {
                projects = new List<PortalHelper.Project>();
            }
            _onlineProjects.Clear();
            _onlineProjects = projects;
            UpdateCombinedProjects();
        }

        /// <summary>
        /// Recreates every model from the two raw lists. Online projects go into the dictionary
        /// first; Dictionary.Add throws if two of them share an Id. Each saved folder then either
        /// joins the online model with its OnlineId or becomes a new local-only model. For example,
        /// online A (id1) and B (id2) with saved folder X (id1) and Y (no id) give local models A
        /// (with path X) and Y, and the online model B.
        /// </summary>
        public void UpdateCombinedProjects()
        {
            _combinedLocalProjects.Clear();
            _combinedOnlineProjects.Clear();

            foreach(var onlineProject in _onlineProjects)
            {
                var projectModel = new ProjectModel();
                projectModel.Name.Value = onlineProject.Name;
                projectModel.OnlineId.Value = onlineProject.Id;
                projectModel.OnlineHeadCommit.Value = onlineProject.HeadCommit;
                projectModel.LastModifiedTime.Value = onlineProject.LastModifiedDate;
                projectModel.Author.Value = onlineProject.OrganizationName;
                _combinedOnlineProjects.Add(projectModel.OnlineId.Value, projectModel);
            }
            foreach(var localProject in _localProjects)
            {
                ProjectModel projectModel;
                var addedModel = false;
                // A saved folder whose OnlineId is not in the current online list becomes a
                // local-only model, and its OnlineId is not copied, so it is treated as local
                // only.
                if ((!String.IsNullOrEmpty(localProject.OnlineId)) && _combinedOnlineProjects.ContainsKey(localProject.OnlineId))
                {
                    projectModel = _combinedOnlineProjects[localProject.OnlineId];
                    addedModel = true;
                }
                else
                {
                    projectModel = new ProjectModel();
                    projectModel.Name.Value = localProject.DisplayName;
                    // For the product value compared here, the date comes from the folder's file
                    // manifest and stays at default when no manifest is found. Other products use
                    // the folder's UTC write time, and an access error leaves the date at default.
                    if(ProductSceneSettings.GetSceneSettings().ProductInfo.Product == MelleVoProduct.ModestPlayerMultiplayer)
                    {
                        var fileManifest = _fileManifestCache.Lookup(localProject.FullPath);
                        if(fileManifest != null)
                        {
                            projectModel.LastModifiedTime.Value = fileManifest.GetLastModifiedTime();
                        }
                    }
                    else
                    {
                        try
                        {
                            projectModel.LastModifiedTime.Value = Directory.GetLastWriteTimeUtc(localProject.FullPath);
                        }
                        catch (UnauthorizedAccessException)
                        {
                            Log.Error("Failed to access '{0}' - Unathorized access".Fmt(localProject.FullPath));
                        }
                    }
                    _combinedLocalProjects.Add(projectModel);
                }
                projectModel.LocalPath.Value = localProject.FullPath;
                projectModel.LocalHeadCommit.Value = localProject.HeadCommit;
                // A merged model moves from the online dictionary to the local list only if its
                // folder exists. Since GetRecentFiles already drops missing folders, this normally
                // holds.
                if(addedModel && projectModel.IsOnline && projectModel.HasValidLocalPath)
                {
                    _combinedLocalProjects.Add(projectModel);
                    _combinedOnlineProjects.Remove(projectModel.OnlineId.Value);
                }
            }

            UpdateDisplayedProjectList();
        }

        /// <summary>
        /// Rebuilds every row: local models first, then online-only ones, each group sorted on its
        /// own. Filters are reapplied because the new rows start visible. The empty-list text
        /// depends on the row count, so it stays hidden even when the filters hide every row.
        /// </summary>
        public void UpdateDisplayedProjectList()
        {
            _view.ProjectList.ClearRows();

            var sortMethod = (SortMethod)_view.SortDropdown.SelectedOption.Tag;

            AddProjectsToListAfterSorting(_combinedLocalProjects, sortMethod);
            AddProjectsToListAfterSorting(_combinedOnlineProjects.Values, sortMethod);

            ApplyProjectFilters();

            _view.NoProjectsText.gameObject.SetActive(_view.ProjectList.Rows.Count == 0);
        }

        /// <summary>
        /// Date puts the newest first; because Reverse runs after a stable OrderBy, rows with equal
        /// dates also come out in reverse order. Alphabetical uses the default string comparer.
        /// Author puts rows without an author last and sorts the rest by author. Each row's
        /// subscriptions are tied to the row, so clearing the rows ends them.
        /// </summary>
        private void AddProjectsToListAfterSorting(IEnumerable<ProjectModel> projects, SortMethod sortMethod)
        {
            switch (sortMethod)
            {
                case SortMethod.Date:
                {
                    projects = projects.OrderBy(project => project.LastModifiedTime.Value).Reverse();
                    break;
                }
                case SortMethod.Alphabetical:
                {
                    projects = projects.OrderBy(project => project.Name.Value);
                    break;
                }
                case SortMethod.Author:
                {
                    projects = projects.OrderBy(project => String.IsNullOrEmpty(project.Author.Value)).ThenBy(project => project.Author.Value);
                    break;
                }
            }

            foreach (var project in projects)
            {
                var row = _view.ProjectList.AddRow(project);
                row.ViewAttachedStream.Subscribe(() => project.HookupView(row)).AddTo(row);
                row.MouseClickStream.Use().Subscribe(args => SelectProject(args, project)).AddTo(row);
                // The subscription sits on the model's own Subject but is added to the row, so
                // rebuilt rows do not keep old handlers alive.
                project.ProjectStatusButtonPressed.Subscribe(_ => ProjectStatusButtonPressed(project)).AddTo(row);
            }
        }

        /// <summary>
        /// Sets each row's visibility. A non-empty search must appear, ignoring case, in the name
        /// or the author; then the filter applies. Downloaded needs an OnlineId and an existing
        /// local folder. SharedWithMe needs only an OnlineId. LocalOnly needs no OnlineId. All
        /// keeps every row that passed the search.
        /// </summary>
        private void ApplyProjectFilters()
        {

            var searchText = _view.SearchField.text;
            var filterMethod = (FilterMethod)_view.FilterDropdown.SelectedOption.Tag;

            foreach (var projectRow in _view.ProjectList.Rows)
            {
                // MainTag is the model that AddProjectsToListAfterSorting passed to AddRow.
                var project = projectRow.MainTag as ProjectModel;

                if (!String.IsNullOrEmpty(searchText))
                {
                    var textContainsSearch = (project.Name.Value != null && project.Name.Value.CaseInsensitiveContains(searchText));
                    var authorContainsSearch = (project.Author.Value != null && project.Author.Value.CaseInsensitiveContains(searchText));

                    if(!textContainsSearch && !authorContainsSearch)
                    {
                        projectRow.IsVisible = false;
                        continue;
                    }
                }

                switch (filterMethod)
                {
                    case FilterMethod.Downloaded:
                    {
                        if (!project.IsOnline || !project.HasValidLocalPath)
                        {
                            projectRow.IsVisible = false;
                            continue;
                        }
                        break;
                    }
                    case FilterMethod.SharedWithMe:
                    {
                        if (!project.IsOnline)
                        {
                            projectRow.IsVisible = false;
                            continue;
                        }
                        break;
                    }
                    case FilterMethod.LocalOnly:
                    {
                        if (project.IsOnline)
                        {
                            projectRow.IsVisible = false;
                            continue;
                        }
                        break;
                    }
                }

                projectRow.IsVisible = true;
            }
        }

        /// <summary>
        /// Replaces every lesson row with one per path. The label is the file name without its
        /// extension, taken after path normalization, so a path ending in Intro.lesson shows as
        /// Intro. The empty text shows when the list has no paths.
        /// </summary>
        public void UpdateLessonList(List<string> lessonList)
        {
            _view.LessonList.ClearRows();
            _view.LessonList.SetScroll(1f);

            foreach (var lessonPath in lessonList)
            {
                var lessonModel = new LessonModel();
                lessonModel.Path.Value = lessonPath;
                lessonModel.Name.Value = Path.GetFileNameWithoutExtension(PathUtil.NormalizePath(lessonPath));

                var row = _view.LessonList.AddRow(lessonModel);
                row.ViewAttachedStream.Subscribe(() => lessonModel.HookupView(row)).AddTo(row);
                row.MouseClickStream.Use().Subscribe(args => SelectLesson(args, lessonModel)).AddTo(row);
            }

            _view.NoLessonsText.gameObject.SetActive(_view.LessonList.Rows.Count == 0);
        }

        /// <summary>
        /// Keeps a single selected lesson: the previous one is cleared before the new one is
        /// marked. The lesson's path is then published. Only left clicks on a non-null model count.
        /// </summary>
        private void SelectLesson(MgMouseClickArgs args, LessonModel lessonModel)
        {
            if (args.Button == MouseButtons.Left && lessonModel != null)
            {
                if (_selectedLesson != null)
                {
                    _selectedLesson.IsSelected.Value = false;
                }
                lessonModel.IsSelected.Value = true;
                _selectedLesson = lessonModel;

                SelectedLessonSubject.OnNext(lessonModel.Path.Value);
            }
        }

        /// <summary>
        /// Maps the row's current icon to an action; None does nothing, so a hidden or blank button
        /// publishes nothing.
        /// </summary>
        private void ProjectStatusButtonPressed(ProjectModel project)
        {
            switch (project.StatusButtonState.Value)
            {
                case ProjectModel.StatusButtonIcon.Update:
                {
                    SyncProjectSubject.OnNext(project);
                    break;
                }
                case ProjectModel.StatusButtonIcon.Download:
                {
                    DownloadProjectsSubject.OnNext(project);
                    break;
                }
            }
        }

        /// <summary>
        /// Accepts left and right clicks. In the Windows player and the Windows editor, a right
        /// click only opens the project's existing folder through the shell and does not publish.
        /// On other platforms, a right click selects just like a left click. Publishing does not
        /// change SelectedProject.
        /// </summary>
        private void SelectProject(MgMouseClickArgs args, ProjectModel projectModel)
        {

            if (args.Button != MouseButtons.Left && args.Button != MouseButtons.Right)
            {
                return;
            }

            var isWinStandAlone = Application.platform == RuntimePlatform.WindowsPlayer ||
                      Application.platform == RuntimePlatform.WindowsEditor;

            if (isWinStandAlone)
            {
                if (args.Button == MouseButtons.Right)
                {
                    if (!String.IsNullOrEmpty(projectModel.LocalPath.Value)
                        && Directory.Exists(projectModel.LocalPath.Value))
                    {
                        Process.Start(projectModel.LocalPath.Value);
                    }
                    return;
                }
            }
            
            SelectedProjectSubject.OnNext(projectModel);
        }

        /// <summary>
        /// Clears the old selection, then selects the first displayed row whose model Equals the
        /// argument. A null argument, or a project no longer in the list, leaves nothing selected,
        /// and the lessons panel is hidden in that case.
        /// </summary>
        private void ChangeSelectedProject(ProjectModel projectToSelect)
        {
            if (_selectedProject != null)
            {
                _selectedProject.IsSelected.Value = false;
            }

            _selectedProject = null;

            foreach (var projectRow in _view.ProjectList.Rows)
            {
                var model = projectRow.MainTag as ProjectModel;
                if (model.Equals(projectToSelect))
                {
                    _selectedProject = model;
                    _selectedProject.IsSelected.Value = true;
                    break;
                }
            }

            //Disable lessons panel buttons when no project is selected
            _view.LessonsPanel.gameObject.SetActive(_selectedProject != null);
        }

        /// <summary>
        /// Ignored without a selected project, without lesson creation rights, or for a click other
        /// than the left button. Otherwise it publishes that the selected project should be opened.
        /// </summary>
        private void NewLessonPressed(MgMouseClickArgs args)
        {
            if(SelectedProject == null || CanCreateLessons==false || args.Button != MouseButtons.Left)
            {
                return;
            }
            SelectedOpenProjectSubject.OnNext(Unit.Default);
        }

        /// <summary>
        /// Both buttons are hidden first, then at most one is shown, with refresh taking priority
        /// over add.
        /// </summary>
        private void UpdateProjectsPanelButtons()
        {
             _view.RefreshProjectsButton.gameObject.SetActive(false);
             _view.AddLocalProjectButton.gameObject.SetActive(false);

            if(CanRefreshProjects)
            {
                _view.RefreshProjectsButton.gameObject.SetActive(true);
                return;
            }

            if(CanAddLocalProjects)
            {
                _view.AddLocalProjectButton.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Exactly one of the two lesson button panels is active: the two-button panel when lessons
        /// can be created, the one-button panel otherwise.
        /// </summary>
        private void UpdateLessonsPanelButtons()
        {
             _view.LessonOneButtonPanel.gameObject.SetActive(!CanCreateLessons);
             _view.LessonTwoButtonPanel.gameObject.SetActive(CanCreateLessons);
        }

        /// <summary>
        /// Status text is not shown here; it is sent as a FrontendStatusMessageSignal on the
        /// SignalBus.
        /// </summary>
        private void SetStatusText(string message = "", bool isError = false)
        {
            _signalBus.Fire(new FrontendStatusMessageSignal(message, isError, false));
        }

        /// <summary>
        /// Returns the first row model whose LocalPath equals filepath exactly, including rows
        /// hidden by filters, or null when none matches.
        /// </summary>
        public ProjectModel GetProjectFromFilepath(string filepath)
        {
            foreach(var projectRow in _view.ProjectList.Rows)
            {
                var model = projectRow.MainTag as ProjectModel;
                if(model!=null)
                {
                    if(model.LocalPath.Value == filepath)
                    {
                        return model;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Saves a model as a recent item. The stored head commit is the local one, so the next
        /// merge compares it with the online head.
        /// </summary>
        public void AddToPublishedProjectsList(ProjectModel projectModel)
        {
            var recentProject = new RecentProjectItem()
                {
                    FullPath = projectModel.LocalPath.Value,
                    DisplayName = projectModel.Name.Value,
                    OnlineId = projectModel.OnlineId.Value,
                    HeadCommit = projectModel.LocalHeadCommit.Value
                };
            AddToPublishedProjectsList(recentProject);
        }
        public void AddToPublishedProjectsList(List<RecentProjectItem> projects)
        {
            foreach (var recentProject in projects)
            {
                AddToPublishedProjectsList(recentProject);
            }
        }

        /// <summary>
        /// Puts the item at the front of the saved list, after removing any entry with the exact
        /// same FullPath, then saves. Because it starts from GetRecentFiles, entries whose folders
        /// are missing are also dropped from storage. The displayed list is not rebuilt here.
        /// </summary>
        public void AddToPublishedProjectsList(RecentProjectItem newProject)
        {
            var newRecents = GetRecentFiles();
            newRecents.RemoveAll(proj => proj.FullPath == newProject.FullPath);
            newRecents.Insert(0, newProject);
            Save(newRecents);
        }

        /// <summary>
        /// Returns the saved folders whose directories still exist. A missing key yields an empty
        /// list, and data that fails to deserialize is logged as a warning and also yields an empty
        /// list.
        /// </summary>
        public List<RecentProjectItem> GetRecentFiles()
        {
            var recentFiles = new List<RecentProjectItem>();

            if (PlayerPrefs.HasKey(_recentProjectsPrefsKey))
            {
                try
                {
                    recentFiles = PlayerPrefsSerializer.Get<List<RecentProjectItem>>(_recentProjectsPrefsKey);
                }
                catch (Exception e)
                {
                    Log.WarnException("Failed to retrieve recent folder list", e);
                }
            }

            var result = new List<RecentProjectItem>();

            // Let's make sure any files we found are still there
            foreach (var projectItem in recentFiles)
            {
                if (Directory.Exists(projectItem.FullPath))
                {
                    result.Add(projectItem);
                }
                else
                {
                    Log.Warn("Failed to find the saved directory at '{0}'", projectItem.FullPath);
                }
            }

            return result;
        }

        /// <summary>
        /// Overwrites the whole stored list under the prefs key.
        /// </summary>
        private void Save(List<RecentProjectItem> recentFiles)
        {
           PlayerPrefsSerializer.Set<List<RecentProjectItem>>(_recentProjectsPrefsKey, recentFiles);
        }

        // Add to front of list
        public void MoveToTop(string projectPath)
        {
            // Does nothing when the path is not saved. Otherwise it removes the entry and
            // reinserts the same item, which AddToPublishedProjectsList puts at index 0.
            var recentFiles = GetRecentFiles();
            var projectToMove = recentFiles.Where(item => (item.FullPath == projectPath)).FirstOrDefault();
            if (projectToMove != null && RemoveSavedProject(projectToMove.FullPath))
            {
                AddToPublishedProjectsList(projectToMove);
            }
        }

        /// <summary>
        /// Removes the first saved entry with exactly this FullPath and saves, returning true.
        /// Returns false without saving when nothing matches, including for a null path.
        /// </summary>
        public bool RemoveSavedProject(string projectPath)
        {
            var recentFiles = GetRecentFiles();
            var projectToRemove = recentFiles.Where(project => project.FullPath.Equals(projectPath)).FirstOrDefault();
            if (projectToRemove != null && recentFiles.Remove(projectToRemove))
            {
                Save(recentFiles);
                return true;
            }
            return false;
        }
    }
}
