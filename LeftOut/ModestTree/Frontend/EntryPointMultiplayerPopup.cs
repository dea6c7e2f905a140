using ModestTree.Mellevo;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;
using System;

namespace ModestTree.Frontend
{
    /// <summary>
    /// Join popup whose decline or close-room choice needs a confirmation step before it asks to
    /// close.
    /// </summary>
    public class EntryPointMultiplayerPopup : LaunchPopupBase
    {

        public class Factory : PlaceholderFactory<EntryPointMultiplayerPopup>
        {
        }

        View _view;

        public bool IsHost { get; set; }


        public string DeclineInviteText
        {
            get => _view.DeclineInviteButtonText.text;
            set => _view.DeclineInviteButtonText.text = value;
        }


        string DeclinePopupBodyText
        {
            get => _view.DeclinePopupBody.text;
            set => _view.DeclinePopupBody.text = value;
        }

        bool DeclinePopupVisible
        {
            get => _view.DeclinePopupContent.gameObject.activeInHierarchy;
            set => _view.DeclinePopupContent.gameObject.SetActive(value);
        }


        /// <summary>
        /// Builds the view and wires the three buttons; each subscription is tied to this popup's
        /// lifetime through AddTo.
        /// </summary>
        protected override void InitializeApearance()
        {
            base.InitializeApearance();

            _view = CreateView<View>();

            // The body is a read-only multi-line input field used only to display the confirmation
            // text.
            _view.DeclinePopupBody.lineType = MgInputField.LineType.MultiLineNewline;
            _view.DeclinePopupBody.interactable = false;

            _view.DeclineInviteButton.MouseClickStream.Use()
                .Subscribe(_ => ShowDeclinePopup())
                .AddTo(this);

            _view.DeclinePopupCancelButton.MouseClickStream.Use()
                .Subscribe(_ => HideDeclinePopup())
                .AddTo(this);

            _view.DeclinePopupCloseButton.MouseClickStream.Use()
                .Subscribe(_ => DeclineInvite())
                .AddTo(this);


            // Starts in the join view with the confirmation hidden, so the title is "Join Room"
            // before the first click; this needs _view, so it must stay after CreateView.
            HideDeclinePopup();


        }

        public void DeclineInvite()
        {
            // Closing is reported by setting SelectedAction before signalling the subject, so
            // subscribers read Close when they react.
            SelectedAction = LaunchPopupBase.SelectedActions.Close;
            SelectedActionChosenSubject.OnNext(Unit.Default);
        }

        public void ShowDeclinePopup()
        {
            _view.JoinPopupWindow.gameObject.SetActive(false);
            _view.DeclinePopupContent.gameObject.SetActive(true);

            // IsHost is read each time the panel opens, so setting it before the click is enough;
            // title, body and button label always switch together.
            SetTitle(IsHost ? "Close Room" : "Decline Invite");
            DeclinePopupBodyText = IsHost ? "Are you sure you want to close this room?" : "Are you sure you want to decline this invite?";
            _view.DeclinePopupCloseButtonText.text = IsHost ? "Close Room" : "Decline";
        }

        public void HideDeclinePopup()
        {
            // The reverse of ShowDeclinePopup; cancelling returns to the join view without
            // reporting any action.
            _view.JoinPopupWindow.gameObject.SetActive(true);
            _view.DeclinePopupContent.gameObject.SetActive(false);
            SetTitle("Join Room");
        }

        public class View
        {
            [UiTag("JoinPopupContent")]
            public MgMonoControl JoinPopupWindow { get; private set; }

            [UiTag("DeclineInviteButton")]
            public MgButton DeclineInviteButton { get; private set; }
            [UiTag("DeclineInviteButtonText")]
            public MgText DeclineInviteButtonText { get; private set; }

            [UiTag("DeclinePopupContent")]
            public MgMonoControl DeclinePopupContent { get; private set; }
            [UiTag("DeclinePopupBody")]
            public MgInputField DeclinePopupBody { get; private set; }
            [UiTag("DeclinePopupCancelButton")]
            public MgButton DeclinePopupCancelButton { get; private set; }
            [UiTag("DeclinePopupCloseButton")]
            public MgButton DeclinePopupCloseButton { get; private set; }
            [UiTag("DeclinePopupCloseButtonText")]
            public MgText DeclinePopupCloseButtonText { get; private set; }
        }
    }
}
