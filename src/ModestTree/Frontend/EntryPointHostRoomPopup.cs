/*
 * Shows a host-room popup with a header, a selectable user list and a launch button, and reports
 * the user's choice through SelectedAction and SelectedActionChosenSubject. Zenject calls
 * InitializeAppearance with the "PopupAppearance" and "PopupCloseButton" UI factories. That method
 * builds the view, places a close button in the window and wires the launch and close buttons to
 * OnSubmit and OnCancel. Callers fill the list with SetUsers, read the ticked entries with
 * GetSelectedUsers, and subscribe to the subject to learn whether Join or Close was picked.
 */
using System;
using System.Collections.Generic;
using ModestTree.DorriZa;
using ModestTree.Util;
using UniRx;
using Zenject;
using Mgui = ModestTree.Dalrelor;
using ModestTree.Mellevo;

namespace ModestTree.Frontend
{
    public class EntryPointHostRoomPopup : PopupWithKeyActions
    {
        private EntrypointHostRoomView _view;
        private IUiRegistry _uiRegistry;
        private IUiRegistry _closeButtonUiRegistry;
        public enum SelectedActions
        {
            Join,
            Close
        }
        public SelectedActions SelectedAction { get; protected set; }

        public readonly Subject SelectedActionChosenSubject = new Subject();

        public override Mgui.IMgControl PopupBody
        {
            get { return _view.Root; }
        }
        public string HeaderText
        {
            set { _view.HeaderText.SetTextWithEllipsis(value); }
        }

        [Inject]
        private void InitializeAppearance([Inject(Id = "PopupAppearance")] IUiFactory uiFactory, [Inject(Id = "PopupCloseButton")] IUiFactory closeButtonUiFactory)
        {
            _uiRegistry = uiFactory.Create(parent: null);
            _closeButtonUiRegistry = closeButtonUiFactory.Create(parent: WindowTransform);
            _view = _uiRegistry.CreateView<EntrypointHostRoomView>();

            var closeButton = _closeButtonUiRegistry.GetRoot<Mgui.IMgButton>();
            // Anchors the close button at the top right. The value passed is minus the button's
            // own width minus 10, so a 40-wide button gives -50, and the top offset is 0.
            closeButton.RectTransform.SetRect(HorzAnchor.Right, HorzEdge.Left, -closeButton.RectTransform.rect.width - 10);
            closeButton.RectTransform.SetRect(VertAnchor.Top, VertEdge.Bottom, 0);

            _view.LaunchButton.Events.ControlPress.Subscribe(this.OnSubmit).AddTo(this);
            closeButton.Events.ControlPress.Subscribe(this.OnCancel).AddTo(this);

            // UserList carries no UiTag, so it is built here from tags in the same registry once
            // the view exists.
            _view.UserList = new FrontendPopupList<string>(_uiRegistry, "InviteUsersInputField", "SelectAllToggle", "NoUsersFoundText");

            _closeOnSubmit = true;
            _closeOnEscape = true;
        }

        public List<string> GetSelectedUsers()
        {
            return _view.UserList.GetSelectedItems();
        }

        public void SetUsers(List<string> userList)
        {
            // Clearing first makes each call replace the list. An empty list leaves it empty, and
            // a null list throws in the foreach.
            _view.UserList.Clear();

            foreach (var user in userList)
            {
                _view.UserList.Add(user, user, user);
            }
        }

        protected override void OnSubmit()
        {
            // SelectedAction is set before OnNext so that subscribers reading it see the new
            // value; OnCancel follows the same order.
            SelectedAction = SelectedActions.Join;
            SelectedActionChosenSubject.OnNext(Unit.Default);
        }

        protected override void OnCancel()
        {
            SelectedAction = SelectedActions.Close;
            SelectedActionChosenSubject.OnNext(Unit.Default);
        }

#pragma warning disable 0109
        private class EntrypointHostRoomView
        {
            [UiTagRoot]
            public new Mgui.IMgControl Root { get; protected set; }

            [UiTag("HeaderText")]
            public Mgui.IMgText HeaderText { get; protected set; }

            [UiTag("LaunchButton")]
            public Mgui.IMgButton LaunchButton { get; protected set; }

            public FrontendPopupList<string> UserList { get; set; }

            [UiTag("InviteUsersInputField")]
            public Mgui.IMgInputField InviteUsersInputField { get; private set; }

            [UiTag("SelectAllToggle")]
            public Mgui.IMgToggle SelectAllToggle { get; private set; }
        }
#pragma warning restore 0109

        public class Factory : PlaceholderFactory<EntryPointHostRoomPopup>
        {
        }
    }
}
