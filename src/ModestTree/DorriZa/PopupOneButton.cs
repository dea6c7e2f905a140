/*
 * Shows a message in an input field with a single button, built on the window behaviour inherited
 * from its base. Pressing the button, or pressing a submit or cancel key, raises the same three
 * notifications in the same order: the ButtonClicked event, ButtonClickStream and ResultStream
 * carrying Choices.Button. InitializeApearance builds the view, wires the mouse and key streams,
 * makes the message read-only, and sizes the window to the panel plus the title bar.
 */
using System;
using UnityEngine;
using ModestTree.Util;
using ModestTree.Dalrelor;
using Zenject;
using UniRx;

namespace ModestTree.DorriZa
{
    public partial class PopupOneButton : PopupNButtons
    {
        private View _view;

        /// <summary>
        /// Each press emits on both subjects, and neither subject is ever completed.
        /// </summary>
        readonly Subject _buttonClickStream = new Subject();
        readonly Subject<Result> _resultStream = new Subject<Result>();

        public event Action<PopupOneButton> ButtonClicked = delegate { };

        public IObservableRx<Unit> ButtonClickStream
        {
            get { return _buttonClickStream; }
        }

        public IObservableRx<Result> ResultStream
        {
            get { return _resultStream; }
        }

        public enum Choices
        {
            Button,
        }

        public override string Message
        {
            get
            {
                return _view.Message.text;
            }
            set
            {
                _view.Message.text = value;
            }
        }

        public string ButtonLabel
        {
            get
            {
                return _view.OkayLabel.text;
            }
            set
            {
                _view.OkayLabel.text = value;
            }
        }

        public override MgMonoControl PopupBody
        {
            get
            {
                return _view.PopupPanel;
            }
        }

        /// <summary>
        /// Editing and focusability are switched together, so a read-only message cannot take focus
        /// either.
        /// </summary>
        public bool CanEditMessage
        {
            get
            {
                return _view.Message.interactable;
            }
            set
            {
                _view.Message.interactable = value;
                _view.Message.IsFocusable = value;
            }
        }

        public void SetPlaceHolderText(string placeHolderText)
        {
            // Expects the field's placeholder to be an MgText and sets it to italic as well as
            // setting the text.
            MgText placeholderText = _view.Message.placeholder as MgText;
            placeholderText.fontStyle = FontStyle.Italic;
            placeholderText.text = placeHolderText;
        }

        [Inject]
        public virtual void InitializeApearance([Inject(Id="PopupAppearance")] IUiFactory uiFactory)
        {
            _view = uiFactory.Create(null).CreateView<PopupOneButton.View>();
            _view.OkayButton.MouseClickStream
                .Subscribe(args => ButtonMouseClick(args))
                .AddTo(this);
            _view.Message.Events.KeyPress
                .Subscribe(OnInputKeyPress)
                .AddTo(this);
            // Enter inserts a newline instead of submitting, messages are capped at 1024
            // characters, and the message starts out read-only.
            _view.Message.lineType = MgInputField.LineType.MultiLineNewline;
            CanEditMessage = false;
            _view.Message.characterLimit = 1024;

            var size = _view.PopupPanel.RectTransform.rect.size;
            // The window must hold the title bar as well as the body. For example, a 300×200 panel
            // under a 30-high title bar gives a 300×230 window.
            size.y += GetPopupBaseView().TitleBackground.RectTransform.rect.size.y;
            WindowSize = size;
        }

        protected override void OnKeyPress(IMgKeyPressArgs args)
        {
            // The button logic runs before the base call marks the key as used. Reversing the
            // order would make OnInputKeyPress return early on every key.
            OnInputKeyPress(args);
            base.OnKeyPress(args);
        }

        protected void OnInputKeyPress(IMgKeyPressArgs args)
        {
            // Skips keys already handled elsewhere. Otherwise, submit and cancel both count as
            // pressing the single button.
            if (args.IsUsed) { return; }
            if (args.IsCancelKey() || args.IsSubmitKey())
            {
                ButtonClicked(this);
                _buttonClickStream.OnNext(Unit.Default);
                _resultStream.OnNext(new Result(Choices.Button));
            }
        }

        void ButtonMouseClick(MgMouseClickArgs args)
        {
            // The click is marked used before notifying, so other handlers see it as consumed.
            args.Use();
            ButtonClicked(this);
            _buttonClickStream.OnNext(Unit.Default);
            _resultStream.OnNext(new Result(Choices.Button));
        }

        private class View
        {
            [UiTagRoot]
            public MgMonoControl PopupPanel
            {
                get; private set;
            }

            [UiTag("OkayButton")]
            public MgButton OkayButton
            {
                get; private set;
            }

            [UiTag("OkeyLabel")]
            public MgText OkayLabel
            {
                get; private set;
            }

            [UiTag("DialogContent", ("Content"))]
            public MgInputField Message
            {
                get; private set;
            }

        }

        /// <summary>
        /// Carries which choice ended the popup. Button is the only member of Choices.
        /// </summary>
        public class Result
        {
            public Result(Choices choice)
            {
                Choice = choice;
            }
            public Choices Choice { get; private set; }
        }

        public class Factory : PlaceholderFactory<PopupOneButton> { }
    }
}
