/*
 * Holds the invites screen, which is created by its factory under a given RectTransform. After the
 * constructor, injection calls Construct, which builds the tagged View, stretches it, hides two
 * bulk-action buttons, starts the screen hidden and registers it with the controller. Show and
 * Hide only toggle the root GameObject. Dispose reverses this: it unregisters from the controller,
 * then destroys the root if it still exists.
 */
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class InvitesView : DisposableCollectorBase
    {
        private readonly InvitesController _controller;
        private readonly UnityEngine.RectTransform _rootTransform;
        private readonly IUiFactory _uiFactory;

        /// <summary>
        /// Null until Construct runs; Show and Hide dereference it without a check.
        /// </summary>
        public View Panel { get; private set; }

        public InvitesView(
            InvitesController controller,
            RectTransform rootTransform,
            IUiFactory uiFactory)
        {
            _controller = controller;
            _rootTransform = rootTransform;
            _uiFactory = uiFactory;
        }

        [Inject]
        public void Construct()
        {
            // The registry is created under the parent passed to the factory, so the view's
            // controls end up as its children.
            Panel = _uiFactory.Create(_rootTransform.transform).CreateView<View>();
            Panel.Root.RectTransform.FillToParent();

            // Note: buttons are disabled
            Panel.ClearAllInvitesButton.gameObject.SetActive(false);
            Panel.CloseAllRoomsButton.gameObject.SetActive(false);

            Panel.Root.RectTransform.FillToParent();
            
            // Hidden before registration, so the controller first sees the screen inactive.
            Hide();
            _controller.RegisterView(this);
        }

        public override void Dispose()
        {
            _controller.UnregisterView(this);

            // Panel is checked for the case where Construct never ran; the cast to Object uses
            // Unity's equality, so a root that is already destroyed is skipped.
            if (Panel != null && (Panel.Root as Object) != null)
            {
                Object.Destroy(Panel.Root.gameObject);
            }

            base.Dispose();
        }

        public void Show()
        {
            Panel.Root.gameObject.SetActive(true);
        }

        public void Hide()
        {
            Panel.Root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Control set for one room entry, with two sub-labels at each side and three colours read
        /// from the UI data by tag.
        /// </summary>
        public class RoomView
        {
            [UiTagRoot]
            public IMgControl RootPanel { get; set; }

            [UiTagRegistry]
            public IUiRegistry Registry { get; private set; }

            // Main Text i.e. Room Name
            [UiTag("txt_label")]
            public IMgText Text { get; private set; }

            // Bottom Left Sub-Text i.e. Established Date
            [UiTag("LeftBottomSubLabel")]
            public IMgText SubText { get; private set; }

            // Top Right Sub-Text i.e. Remaining Time
            [UiTag("RightTopSubLabel")]
            public IMgText MajorTime { get; private set; }

            // Bottom Right Sub-Text i.e. Remaining Participants
            // additional i.e. hosted rooms only
            [UiTag("RightBottomSubLabel")]
            public IMgText MinorTime { get; private set; }

            // Colors
            [UiTag("SingleProjectColor")]
            public Color SingleProjectColor { get; private set; }
            [UiTag("MultipleProjectsColor")]
            public Color MultipleProjectsColor { get; private set; }
            [UiTag("SecondaryTextColor")]
            public Color SecondaryTextColor { get; private set; }
        }

        /// <summary>
        /// Holds hosted rooms and received invites in separate lists, each with its own panel,
        /// empty-state text and bulk button.
        /// </summary>
        public class View
        {
            [UiTagRootAttribute]
            public IMgControl Root { get; private set; }

            [UiTag("NoHostedRoomsText")]
            public IMgText NoHostedRoomsText { get; private set; }

            [UiTag("HostedRoomsList")]
            public IMgList HostedRoomsList { get; private set; }

            [UiTag("HostedRoomsPanel")]
            public IMgControl HostedRoomsPanel { get; private set; }

            [UiTag("CloseAllRoomsButton")]
            public IMgButton CloseAllRoomsButton { get; private set; }

            [UiTag("NoInvitesText")]
            public IMgText NoInvitesText { get; private set; }

            [UiTag("InvitedRoomsList")]
            public IMgList InvitedRoomsList { get; private set; }

            [UiTag("InvitedRoomsPanel")]
            public IMgControl InvitedRoomsPanel { get; private set; }

            [UiTag("ClearAllInvitesButton")]
            public IMgButton ClearAllInvitesButton { get; private set; }
        }

        /// <summary>
        /// The RectTransform given to Create fills the constructor's RectTransform parameter, which
        /// becomes the parent.
        /// </summary>
        public class Factory : PlaceholderFactory<UnityEngine.RectTransform, InvitesView>
        {

        }
    }
}
