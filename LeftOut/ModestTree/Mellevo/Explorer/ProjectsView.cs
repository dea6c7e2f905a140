/*
 * Builds the project and lesson browser panel: Construct asks the UI factory for a registry under
 * the given root transform and binds the tagged controls into a View that is stretched over its
 * parent. It then sets the starting state of buttons, colours and the filter and sort dropdowns,
 * hides the panel and registers with the controller. Show and Hide then toggle the root, and
 * Dispose unregisters and destroys the built UI. ProjectRowView binds one list row holding two
 * project slots, and Factory lets callers build a view for a given RectTransform.
 */
using ModestTree.Util;
using Zenject;
using ModestTree;
using ModestTree.Dalrelor;
using UnityEngine;
using UnityEngine.UI;

namespace ModestTree.Mellevo.Explorer
{
    public class ProjectsView : DisposableCollectorBase
    {
        /// <summary>
        /// Receives RegisterView at the end of Construct and UnregisterView at the start of
        /// Dispose.
        /// </summary>
        private readonly ProjectsController _controller;
        private readonly RectTransform _rootTransform;
        private readonly IUiFactory _uiFactory;

        /// <summary>
        /// Null until Construct runs; Show and Hide dereference it without a check, so they must
        /// not be called before injection completes, while Dispose does check for null.
        /// </summary>
        public ProjectsView.View Panel;

        /// <summary>
        /// Each member's integer value is written to FilterDropdown.Value, so the member order has
        /// to match the order in which Construct adds the options.
        /// </summary>
        public enum FilterMethod
        {
            All,
            Downloaded,
            SharedWithMe,
            LocalOnly
        }

        /// <summary>
        /// Same rule as FilterMethod: Date, Alphabetical and Author are 0, 1 and 2, matching the
        /// order of the SortDropdown options.
        /// </summary>
        public enum SortMethod
        {
            Date,
            Alphabetical,
            Author
        }

        /// <summary>
        /// Only stores the dependencies; the UI is built in Construct, which Zenject calls after
        /// construction because it is marked [Inject].
        /// </summary>
        public ProjectsView(ProjectsController controller, RectTransform rootTransform, IUiFactory uiFactory)
        {
            _controller = controller;
            _rootTransform = rootTransform;
            _uiFactory = uiFactory;
        }

        [Inject]
        public void Construct()
        {
            // CreateView fills the View's tagged members from the registry created under the root
            // transform, and FillToParent then stretches the root across that transform.
            Panel = _uiFactory.Create(_rootTransform.transform).CreateView<ProjectsView.View>();
            Panel.Root.RectTransform.FillToParent();

            Panel.LessonsHeaderText.Text = "SELECT LESSON";
            Panel.LessonList.FixedRowCount = 6;

            // The large add button starts hidden, while the small add button and the refresh
            // button are left clickable, with the normal grey on their text and icons.
            Panel.AddLocalProjectButton.gameObject.SetActive(false);

            Panel.RefreshProjectsButton.interactable = true;
            Panel.AddLocalProjectSmallButton.interactable = true;
            
            Panel.RefreshProjectsText.Color = ProjectsView.View.NormalButtonColor;
            Panel.RefreshProjectsIcon.Color = ProjectsView.View.NormalButtonColor;
            Panel.AddLocalProjectTextSmall.Color = ProjectsView.View.NormalButtonColor;
            Panel.AddLocalProjectIconSmall.Color = ProjectsView.View.NormalButtonColor;

            Panel.LessonOneButtonPanel.gameObject.SetActive(true);
            Panel.LessonTwoButtonPanel.gameObject.SetActive(false);
            Panel.NewLessonButtonCenter.gameObject.SetActive(false);
            Panel.DeleteProjectButtonCenter.gameObject.SetActive(true);

            // Options are added in FilterMethod declaration order, so setting Value to
            // (int)FilterMethod.All, which is 0, lands on the first option, All; LocalOnly would
            // be 3, the fourth option. This relies on the dropdown indexing options in the order
            // they were added.
            Panel.FilterDropdown.AddOption("All", null, FilterMethod.All);
            Panel.FilterDropdown.AddOption("Downloaded", null, FilterMethod.Downloaded);
            Panel.FilterDropdown.AddOption("Shared With Me", null, FilterMethod.SharedWithMe);
            Panel.FilterDropdown.AddOption("Local Only", null, FilterMethod.LocalOnly);
            Panel.FilterDropdown.Value = (int) FilterMethod.All;

            Panel.SortDropdown.AddOption("Date", null, SortMethod.Date);
            Panel.SortDropdown.AddOption("Alphabetical", null, SortMethod.Alphabetical);
            Panel.SortDropdown.AddOption("Author", null, SortMethod.Author);
            Panel.SortDropdown.Value = (int) SortMethod.Date;

            // Hidden before registering, so the controller first sees a view whose root and
            // lessons panel are both inactive.
            Hide();

            _controller.RegisterView(this);
        }

        public override void Dispose()
        {
            // Unregisters first, so the controller drops the view before its UI is destroyed.
            _controller.UnregisterView(this);

            // The cast to UnityEngine.Object makes the comparison use Unity's overloaded equality,
            // which also treats an already destroyed object as null. Destroy is therefore skipped
            // if the UI went away with its parent first.
            if (Panel != null && (Panel.Root as Object) != null)
            {
                GameObject.Destroy(Panel.Root.gameObject);
            }

            base.Dispose();
        }

        public void Show()
        {
            // Every Show clears the search text and returns filter and sort to All and Date, so a
            // reopened panel does not keep the previous search criteria.
            Panel.SearchField.Text = string.Empty;
            Panel.FilterDropdown.Value = (int) FilterMethod.All;
            Panel.SortDropdown.Value = (int) SortMethod.Date;

            Panel.Root.gameObject.SetActive(true);
        }

        public void Hide()
        {
            // The lessons panel is closed as well, and Show does not reopen it, so the next Show
            // starts with it hidden even if it was open when hidden.
            Panel.Root.gameObject.SetActive(false);
            Panel.LessonsPanel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Binds one row of the project list, which shows two project slots tagged with the
        /// suffixes 1 and 2. Each slot has its own name, date, author, status, expand and outline
        /// controls.
        /// </summary>
        public class ProjectRowView
        {
            /// <summary>
            /// Root and Registry are filled by the UI binding; unlike the other properties,
            /// RootPanel has a public setter.
            /// </summary>
            [UiTagRoot] public IMgControl RootPanel { get; set; }
            [UiTagRegistry] public IUiRegistry Registry { get; private set; }

            [UiTag("ProjectRow")] public IMgButton ProjectButton { get; private set; }

            [UiTag("Project1")] public IMgButton Project1 { get; private set; }
            /// <summary>
            /// The first slot's name uses the unsuffixed tag txt_label, while the second slot uses
            /// txt_label2.
            /// </summary>
            [UiTag("txt_label")] public IMgText ProjectName1 { get; private set; }
            [UiTag("TitlePanel1")] public IMgControl ProjectNamePanel1 { get; private set; }
            [UiTag("Date1")] public IMgText LastModifiedDate1 { get; private set; }
            [UiTag("Author1")] public IMgText ProjectAuthor1 { get; private set; }
            [UiTag("StatusButton1")] public IMgButton StatusButton1 { get; private set; }
            [UiTag("StatusImage1")] public IMgImage StatusImage1 { get; private set; }

            [UiTag("ExpandButton1")] public IMgButton ExpandButton1 { get; private set; }
            [UiTag("ExpandImage1")] public IMgImage ExpandImage1 { get; private set; }
            [UiTag("Outline1")] public IMgImage SelectedBorder1 { get; private set; }

            [UiTag("Project2")] public IMgButton Project2 { get; private set; }
            [UiTag("txt_label2")] public IMgText ProjectName2 { get; private set; }
            [UiTag("TitlePanel2")] public IMgControl ProjectNamePanel2 { get; private set; }
            [UiTag("Date2")] public IMgText LastModifiedDate2 { get; private set; }
            [UiTag("Author2")] public IMgText ProjectAuthor2 { get; private set; }
            [UiTag("StatusButton2")] public IMgButton StatusButton2 { get; private set; }
            [UiTag("StatusImage2")] public IMgImage StatusImage2 { get; private set; }

            [UiTag("ExpandButton2")] public IMgButton ExpandButton2 { get; private set; }
            [UiTag("ExpandImage2")] public IMgImage ExpandImage2 { get; private set; }
            [UiTag("Outline2")] public IMgImage SelectedBorder2 { get; private set; }

            /// <summary>
            /// Sprites, colour blocks and text colours are assets read from the registry by tag
            /// rather than controls. The tag RefreshIcon binds a Sprite here, while View binds the
            /// same tag name to an IMgImage.
            /// </summary>
            [UiTag("RefreshIcon")] public Sprite SyncIcon { get; private set; }
            [UiTag("DownloadIcon")] public Sprite DownloadIcon { get; private set; }
            [UiTag("ExpandedSprite")] public Sprite ExpandedIcon { get; private set; }
            [UiTag("CollapsedSprite")] public Sprite CollapsedIcon { get; private set; }

            [UiTag("UnselectedColors")] public ColorBlock UnselectedColors { get; private set; }
            [UiTag("SelectedColors")] public ColorBlock SelectedColors { get; private set; }
            [UiTag("DisabledColors")] public ColorBlock DisabledColors { get; private set; }
            [UiTag("UnselectedPrimaryTextColor")] public Color UnselectedPrimaryColor { get; private set; }
            [UiTag("SelectedPrimaryTextColor")] public Color SelectedPrimaryColor { get; private set; }
            [UiTag("UnselectedSecondaryTextColor")] public Color UnselectedSecondaryColor { get; private set; }
            [UiTag("SelectedSecondaryTextColor")] public Color SelectedSecondaryColor { get; private set; }
            [UiTag("DisabledTextColor")] public Color DisabledColor { get; private set; }
        }
        
        public class View
        {
            /// <summary>
            /// Static and shared by every view: an opaque light grey (0.84) for enabled buttons,
            /// and a slightly darker grey at 0.3 alpha for disabled ones.
            /// </summary>
            public static Color NormalButtonColor = new Color(0.84f, 0.84f, 0.84f, 1);
            public static Color DisabledButtonColor = new Color(0.8f, 0.8f, 0.8f, 0.3f);
            
            /// <summary>
            /// Set by CreateView during Construct; the private setters leave these references
            /// read-only to other code.
            /// </summary>
            [UiTagRoot] public IMgControl Root { get; private set; }
            [UiTag("ProjectsPanel")] public IMgControl ProjectsPanel { get; private set; }
            [UiTag("ProjectList")] public IMgList ProjectList { get; private set; }
            [UiTag("NoProjectsText")] public IMgText NoProjectsText { get; private set; }
            [UiTag("AddLocalProjectButton")] public IMgButton AddLocalProjectButton { get; private set; }
            [UiTag("AddLocalProjectText")] public IMgText AddLocalProjectText { get; private set; }
            [UiTag("AddProjectIcon")] public IMgImage AddLocalProjectIcon { get; private set; }
            [UiTag("AddLocalProjectSmallButton")] public IMgButton AddLocalProjectSmallButton { get; private set; }
            [UiTag("AddLocalProjectTextSmall")] public IMgText AddLocalProjectTextSmall { get; private set; }
            [UiTag("AddProjectIconSmall")] public IMgImage AddLocalProjectIconSmall { get; private set; }

            [UiTag("RefreshProjectButton")] public IMgButton RefreshProjectsButton { get; private set; }
            [UiTag("RefreshText")] public IMgText RefreshProjectsText { get; private set; }
            [UiTag("RefreshIcon")] public IMgImage RefreshProjectsIcon { get; private set; }

            [UiTag("LessonsPanel")] public IMgControl LessonsPanel { get; private set; }
            [UiTag("LessonOneButtonPanel")] public IMgControl LessonOneButtonPanel { get; private set; }
            [UiTag("LessonTwoButtonPanel")] public IMgControl LessonTwoButtonPanel { get; private set; }
            [UiTag("NoLessonsText")] public IMgText NoLessonsText { get; private set; }
            [UiTag("LessonList")] public IMgList LessonList { get; private set; }
            [UiTag("DeleteProjectButtonCenter")] public IMgButton DeleteProjectButtonCenter { get; private set; }
            [UiTag("DeleteProjectButtonLeft")] public IMgButton DeleteProjectButtonLeft{ get; private set; }
            [UiTag("NewLessonButtonCenter")] public IMgButton NewLessonButtonCenter { get; private set; }
            [UiTag("CloseLessonsWindowButton")] public IMgButton CloseLessonsWindowButton{ get; private set; }
            [UiTag("LessonsClickBlocker")] public IMgButton LessonsClickBlocker { get; private set; }
            
            [UiTag("SearchField")] public IMgInputField SearchField { get; private set; }
            [UiTag("FilterDropdown")] public IMgDropdown FilterDropdown { get; private set; }
            [UiTag("SortDropdown")] public IMgDropdown SortDropdown { get; private set; }
            /// <summary>
            /// Unlike the other members this is a public field rather than a property; Construct
            /// sets its text to SELECT LESSON.
            /// </summary>
            [UiTag("LessonsHeaderText")] public IMgText LessonsHeaderText;
        }

        /// <summary>
        /// Zenject placeholder factory: Create supplies the RectTransform for the constructor,
        /// while the controller and UI factory come from the container.
        /// </summary>
        public class Factory : PlaceholderFactory<RectTransform, ProjectsView>
        {

        }
    }
}
