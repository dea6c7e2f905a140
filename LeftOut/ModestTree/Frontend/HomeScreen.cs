/*
 * Builds a home menu from a UI factory under a given RectTransform and wires its three buttons so
 * each publishes a Choices value on ChangeScreenSubject. It also shows a badge with the number of
 * pending invites. Construct must run before Show, Hide or UpdateInviteCount, because all of them
 * read the view it creates. Only left clicks are forwarded to subscribers, and Dispose destroys
 * the view's root GameObject before calling the base disposal.
 */
using System;
using Zenject;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using ModestTree;
using ModestTree.Dalrelor;

namespace ModestTree.Frontend
{
    public class HomeScreen : DisposableCollectorBase
    {
        public enum Choices
        {
            Projects,
            Invites,
            Settings
        }

        private class View
        {
            [UiTagRoot]
            public MgMonoControl Root { get; private set; }

            [UiTag("ProjectsButton")]
            public MgButton ProjectsButton { get; private set; }

            [UiTag("InvitesButton")]
            public MgButton InvitesButton { get; private set; }

            [UiTag("SettingsButton")]
            public MgButton SettingsButton { get; private set; }

            [UiTag("InvitesNumberPanel")]
            public MgMonoControl InvitesNumberRoot { get; private set; }

            [UiTag("InvitesNumber")]
            public MgText InvitesNumber { get; private set; }
        }

        public class Factory : PlaceholderFactory<RectTransform, HomeScreen>
        {
        }

        readonly IUiFactory _homeScreenFactory;
        View _view;

        public readonly Subject<Choices> ChangeScreenSubject = new Subject<Choices>();

        public HomeScreen(
            IUiFactory homeScreenFactory)
        {
            _homeScreenFactory = homeScreenFactory;
        }

        [Inject]
        public void Construct(RectTransform root)
        {
            // The view's tagged properties are filled from the UI the factory creates under root.
            _view = _homeScreenFactory.Create(root).CreateView<View>();
            _view.Root.RectTransform.FillToParent();

            // Each button passes its own Choices value to SelectedChoice, so one handler serves
            // all three.
            _view.ProjectsButton.MouseClickStream.Use().Subscribe(
                args => SelectedChoice(args, Choices.Projects)).AddTo(this);

            _view.InvitesButton.MouseClickStream.Use().Subscribe(
                args => SelectedChoice(args, Choices.Invites)).AddTo(this);

            _view.SettingsButton.MouseClickStream.Use().Subscribe(
                args => SelectedChoice(args, Choices.Settings)).AddTo(this);

            _view.ProjectsButton.Tooltip = "Create Room";
            _view.InvitesButton.Tooltip = "Join Room";
            _view.SettingsButton.Tooltip = "Settings";

            // Starting at zero hides the invite badge until a positive count arrives.
            UpdateInviteCount(0);
        }

        public void Show()
        {
            Assert.IsNotNull(_view);
            _view.Root.gameObject.SetActive(true);
        }

        public void Hide()
        {
            _view.Root.gameObject.SetActive(false);
        }

        public override void Dispose()
        {
            // Guards against Dispose before Construct and against a root that is already
            // destroyed, since a destroyed Unity object compares equal to null.
            if (_view != null && _view.Root != null)
            {
                GameObject.Destroy(_view.Root.gameObject);
            }

            base.Dispose();
        }

        public void UpdateInviteCount(int inviteCount)
        {
            // If either badge element was not found in the UI, the count is skipped.
            if (_view.InvitesNumberRoot == null || _view.InvitesNumber == null)
            {
                return;
            }

            // A count of 3 shows the badge with "3"; a count of 0 or below hides it but still
            // writes the text.
            _view.InvitesNumberRoot.gameObject.SetActive(inviteCount > 0);
            _view.InvitesNumber.text = inviteCount.ToString();
        }

        void SelectedChoice(MgMouseClickArgs args, Choices choice)
        {
            // A click with any button other than Left is ignored.
            if (args.Button != MouseButtons.Left)
            {
                return;
            }

            ChangeScreenSubject.OnNext(choice);
        }
    }
}
