/*
 * A popup that shows a message and the current and available version strings, with two buttons
 * whose choice it reports. The injected InitializeApearance creates the UI registry and then calls
 * the protected virtual overload. That overload builds the view, wires both buttons and sets the
 * default labels "Update" on the left and "Cancel" on the right. A click records the side in
 * SelectedAction and then fires SelectedActionChosenSubject, so a caller subscribes to the subject
 * and reads the property.
 */
using ModestTree.DorriZa;
using ModestTree.Dalrelor;
using ModestTree.Util;
using Zenject;
using UnityEngine;
using UniRx;

namespace ModestTree.Frontend
{
    public class VersionPopup : PopupBase
    {
        protected UiObjectRegistry _uiRegistry;
        private View _view;

        public readonly Subject SelectedActionChosenSubject = new Subject();

        /// <summary>
        /// Right is 0, so before any click this reads as Right, which is the Cancel side by
        /// default.
        /// </summary>
        public SelectedActions SelectedAction { get; protected set; }
        public string Message
        {
            get => _view.Message.text;
            set => _view.Message.text = value;
        }
        public string LeftButtonLabel
        {
            get => _view.LeftButtonText.text;
            set => _view.LeftButtonText.text = value;
        }
        public string RightButtonLabel
        {
            get => _view.RightButtonText.text;
            set => _view.RightButtonText.text = value;
        }
        /// <summary>
        /// The version strings are shown as given; nothing here compares them.
        /// </summary>
        public string CurrentVersion
        {
            get => _view.CurrentVersion.text;
            set => _view.CurrentVersion.text = value;
        }
        public string AvailableVersion
        {
            get => _view.AvailableVersion.text;
            set => _view.AvailableVersion.text = value;
        }

        [Inject]
        public void InitializeApearance([Inject(Id = "PopupAppearance")] IUiFactory uiFactory)
        {
            _uiRegistry = uiFactory.Create();

            InitializeApearance();
        }

        /// <summary>
        /// An override that does not call the base version leaves _view unset and the default
        /// labels unapplied.
        /// </summary>
        protected virtual void InitializeApearance()
        {
            _view = _uiRegistry.CreateView<View>();
            _view.LeftButton.MouseClickStream.Use().Subscribe(() => { ButtonClicked(SelectedActions.Left); }).AddTo(this);
            _view.RightButton.MouseClickStream.Use().Subscribe(() => { ButtonClicked(SelectedActions.Right); }).AddTo(this);

            // These defaults are set after the view exists, and a caller can overwrite them later
            // through the label properties.
            LeftButtonLabel = "Update";
            RightButtonLabel = "Cancel";
        }

        public override MgMonoControl PopupBody => _view.Root;

        private void ButtonClicked(SelectedActions selectedAction)
        {
            SelectedAction = selectedAction;
            // SelectedAction is assigned first so that subscribers see the new choice when the
            // subject fires.
            this.SelectedActionChosenSubject.OnNext();
        }

        public enum SelectedActions
        {
            Right=0,
            Left = 1
        }

        private class View
        {
            [UiTagRoot] public MgMonoControl Root { get; protected set; }

            [UiTag("Message")] public MgText Message { get; protected set; }
            [UiTag("CurrentVersion")] public MgText CurrentVersion { get; protected set; }
            [UiTag("AvailableVersion")] public MgText AvailableVersion { get; protected set; }

            [UiTag("LeftButton")] public MgButton LeftButton { get; protected set; }
            [UiTag("LeftButtonText")] public MgText LeftButtonText { get; protected set; }

            [UiTag("RightButton")] public MgButton RightButton { get; protected set; }
            [UiTag("RightButtonText")] public MgText RightButtonText { get; protected set; }
        }

        public class Factory : PlaceholderFactory<VersionPopup>
        {
        }
    }
}
