/*
 * A two-button popup that can also collect text: its left and right buttons, the cancel and submit
 * keys, the message field's submit and closing the popup all lead to one Choose call.
 * InitializeApearance builds the view and hooks the button clicks, key presses and field submit.
 * It makes the field multi-line but read-only and sizes the window from the panel plus title bar.
 * Choose records the choice, raises the matching event and stream, then sends a Result holding the
 * choice and the message text at that moment. If the popup closes with no choice made,
 * EscapeChoice is chosen, and it must be set.
 */
using System;
using ModestTree.Util;
using ModestTree.Dalrelor;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.DorriZa
{
    public partial class PopupTwoButtons : PopupNButtons
    {
        #region IObservables
        public IObservableRx<Unit> RightButtonClickStream
        {
            get { return _rightButtonClicked; }
        }
        public IObservableRx<Unit> LeftButtonClickStream
        {
            get { return _leftButtonClicked; }
        }
        public IObservableRx<Result> ResultStream
        {
            get { return _resultStream; }
        }
        #endregion

        /// <summary>
        /// Choice made by the submit key or by submitting the message field; when null, submit does
        /// nothing.
        /// </summary>
        public Buttons? SubmitChoice { get; set; }
        /// <summary>
        /// Choice for the cancel key and for closing without a choice; the close handler asserts it
        /// is set.
        /// </summary>
        public Buttons? EscapeChoice { get; set; }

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

        public MgInputField MessageField
        {
            get { return _view.Message; }
        }

        private readonly Subject _rightButtonClicked = new Subject();
        private readonly Subject _leftButtonClicked = new Subject();

        private readonly Subject<Result> _resultStream = new Subject<Result>();

        /// <summary>
        /// The left button is the view's DeleteButton and DeleteLabel; the right one is
        /// CancelButton and CancelLabel.
        /// </summary>
        public string LeftButtonLabel
        {
            get
            {
                return _view.DeleteLabel.text;
            }
            set
            {
                _view.DeleteLabel.text = value;
            }
        }

        public string RightButtonLabel
        {
            get
            {
                return _view.CancelLabel.text;
            }
            set
            {
                _view.CancelLabel.text = value;
            }
        }

        /// <summary>
        /// The setter uses SetActive but the getter reads activeInHierarchy, so it can return false
        /// after setting true when a parent object is inactive.
        /// </summary>
        public bool LeftButtonVisible
        {
            get
            {
                return _view.DeleteButton.gameObject.activeInHierarchy;
            }
            set
            {
                _view.DeleteButton.gameObject.SetActive(value);
            }
        }

        public bool RightButtonVisible
        {
            get
            {
                return _view.CancelButton.gameObject.activeInHierarchy;
            }
            set
            {
                _view.CancelButton.gameObject.SetActive(value);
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
        /// Changes both editability and focusability; turning it on also moves input focus to the
        /// message field.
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

                if (value)
                {
                    _inputManager.SetFocus(_view.Message);
                }
            }
        }

        /// <summary>
        /// Left and right button identities used for SubmitChoice, EscapeChoice and Result.
        /// </summary>
        public enum Buttons
        {
            LeftButton,
            RightButton
        }

        private View _view;

        /// <summary>
        /// Shows the given text in italics in the field's placeholder, which must be an MgText.
        /// </summary>
        public void SetPlaceHolderText(string placeHolderText) {
            var placeholder = _view.Message.placeholder as MgText;
            placeholder.fontStyle = FontStyle.Italic;
            placeholder.text = placeHolderText;
        }

        /// <summary>
        /// True only for MultiLineSubmit; setting false switches the field to SingleLine.
        /// </summary>
        public bool IsMultiLine
        {
            get
            {
                return _view.Message.lineType == MgInputField.LineType.MultiLineSubmit;
            }
            set
            {
                _view.Message.lineType = value ? MgInputField.LineType.MultiLineSubmit : MgInputField.LineType.SingleLine;
            }
        }

        /// <summary>
        /// Null until the first Choose call; OnPopupClosed uses it to detect a close without any
        /// choice.
        /// </summary>
        Buttons? _choice;

        /// <summary>
        /// Events start with an empty delegate, so Choose can raise them with no subscribers.
        /// </summary>
        public event Action<PopupTwoButtons> RightButtonClicked = delegate { };
        public event Action<PopupTwoButtons> LeftButtonClicked = delegate { };

        [Inject]
        public virtual void InitializeApearance([Inject(Id = "PopupAppearance")] IUiFactory uiFactory)
        {
            _view = uiFactory.Create().CreateView<View>();

            _view.DeleteButton.MouseClickStream
                .Subscribe(args => LeftButtonMouseClick(args))
                .AddTo(this);

            _view.CancelButton.MouseClickStream
                .Subscribe(args => RightButtonMouseClick(args))
                .AddTo(this);

            _view.Message.Events.KeyPress
                .Subscribe(OnInputKeyPress)
                .AddTo(this);

            // Submitting the field goes through OnInputFieldSubmit and picks SubmitChoice when one
            // is set.
            _view.Message.SubmitStream
                .Subscribe(_ => OnInputFieldSubmit())
                .AddTo(this);

            IsMultiLine = true;
            // Editing is set off here, so the focus call inside CanEditMessage does not run during
            // setup.
            CanEditMessage = false;

            _view.Message.characterLimit = 1024;

            ClosedStream.Subscribe(_ => OnPopupClosed()).AddTo(this);

            // E.g. a 400 by 200 panel under a 30 high title bar makes the window 400 by 230.
            var bodyHeight = _view.PopupPanel.RectTransform.rect.size;
            bodyHeight.y += GetPopupBaseView().TitleBackground.RectTransform.rect.size.y;
            WindowSize = bodyHeight;
        }

        void OnPopupClosed()
        {
            // If we didn't choose anything so far
            // then it means the user must have clicked
            // the 'x' button
            if (!_choice.HasValue)
            {
                Assert.That(EscapeChoice.HasValue,
                    "Popup has no escape choice set. All popups must have an escape choice!");

                Choose(EscapeChoice.Value);
            }
        }

        /// <summary>
        /// Handles cancel and submit here before passing the key to the base class.
        /// </summary>
        protected override void OnKeyPress(IMgKeyPressArgs args)
        {
            OnInputKeyPress(args);
            base.OnKeyPress(args);
        }

        /// <summary>
        /// Ignores keys already used; cancel with an escape choice picks it and returns, otherwise
        /// control falls through to the submit check.
        /// </summary>
        protected void OnInputKeyPress(IMgKeyPressArgs args)
        {
            if (args.IsUsed)
            {
                return;
            }

            if (args.IsCancelKey())
            {
                if (EscapeChoice != null)
                {
                    Choose(EscapeChoice.Value);
                    return;
                }
            }

            if (args.IsSubmitKey())
            {
                if (SubmitChoice != null)
                {
                    Choose(SubmitChoice.Value);
                }
            }
        }

        protected void OnInputFieldSubmit()
        {
            if (SubmitChoice != null)
            {
                Choose(SubmitChoice.Value);
            }
        }


        private void RightButtonMouseClick(MgMouseClickArgs args)
        {
            args.Use();
            Choose(Buttons.RightButton);
        }

        private void LeftButtonMouseClick(MgMouseClickArgs args)
        {
            args.Use();
            Choose(Buttons.LeftButton);
        }


        /// <summary>
        /// Sets _choice first, then raises the event, the per-button stream and a Result carrying
        /// the current message text, in that order; the else branch asserts the choice is
        /// RightButton.
        /// </summary>
        void Choose(Buttons choice)
        {
            _choice = choice;

            if (choice == Buttons.LeftButton)
            {
                LeftButtonClicked(this);
                _leftButtonClicked.OnNext(Unit.Default);
                _resultStream.OnNext(new Result(Buttons.LeftButton, _view.Message.text));
            }
            else
            {
                Assert.IsEqual(choice, Buttons.RightButton);

                RightButtonClicked(this);
                _rightButtonClicked.OnNext(Unit.Default);
                _resultStream.OnNext(new Result(Buttons.RightButton, _view.Message.text));
            }
        }

        /// <summary>
        /// Controls found by UI tag when CreateView builds the view; DeleteButton is the left
        /// button and CancelButton the right.
        /// </summary>
        private class View
        {
            [UiTagRoot]
            public MgMonoControl PopupPanel { get; private set; }

            [UiTag("DeleteButton")]
            public MgButton DeleteButton { get; private set; }

            [UiTag("DeleteLabel")]
            public MgText DeleteLabel { get; private set; }

            [UiTag("CancelButton")]
            public MgButton CancelButton { get; private set; }

            [UiTag("CancelLabel")]
            public MgText CancelLabel { get; private set; }

            [UiTag("DialogContent", "Content")]
            public MgInputField Message { get; private set; }
        }

        /// <summary>
        /// Pairs the chosen button with the message text taken when the choice was made.
        /// </summary>
        public class Result
        {
            public Result(Buttons choice, string input)
            {
                Choice = choice;
                Input = input;
            }
            public Buttons Choice
            {
                get;
                private set;
            }
            public string Input
            {
                get;
                private set;
            }
        }

        public class Factory : PlaceholderFactory<PopupTwoButtons>
        {
        }
    }
}
