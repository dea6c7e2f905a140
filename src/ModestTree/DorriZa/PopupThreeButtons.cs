/*
 * A three-button popup whose left, middle and right buttons, plus the cancel and submit keys and
 * closing the popup, all end in one Choose call that records the choice and announces it.
 * InitializeApearance must run first: it builds the view, hooks the button click streams and the
 * message field's key presses, builds the merged index stream and sizes the window. Choose raises
 * the matching C# event, then the matching per-button stream, then a Result on the result stream.
 * If the popup closes before any choice, the escape choice is picked, so EscapeChoice has to be
 * set for closing to work.
 */
using System;
using ModestTree.Util;
using ModestTree.Dalrelor;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.DorriZa
{
    public partial class PopupThreeButtons : PopupNButtons
    {
        #region IObservables
        /// <summary>
        /// Emits 0, 1 or 2 for left, middle or right; it stays null until InitializeApearance
        /// builds it.
        /// </summary>
        public IObservableRx<int> ButtonClickedStream
        {
            get { return _buttonClickedStream; }
        }
        public IObservableRx<Unit> RightButtonClickStream
        {
            get { return _rightButtonClickStream; }
        }
        public IObservableRx<Unit> MiddleButtonClickStream
        {
            get { return _middleButtonClickStream; }
        }
        public IObservableRx<Unit> LeftButtonClickStream
        {
            get { return _leftButtonClickStream; }
        }
        public IObservableRx<Result> ResultStream
        {
            get { return _resultStream; }
        }
        #endregion

        /// <summary>
        /// Choice made by the submit key; when null, submit does nothing.
        /// </summary>
        public Choices? SubmitChoice { get; set; }
        /// <summary>
        /// Choice made by the cancel key and used when the popup closes without a choice; the close
        /// handler asserts it is set.
        /// </summary>
        public Choices? EscapeChoice { get; set; }

        IObservableRx<int> _buttonClickedStream;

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

        private readonly Subject _rightButtonClickStream = new Subject();
        private readonly Subject _middleButtonClickStream = new Subject();
        private readonly Subject _leftButtonClickStream = new Subject();

        private readonly Subject<Result> _resultStream = new Subject<Result>();

        /// <summary>
        /// The left button uses the view's YesLabel; middle maps to NoLabel and right to
        /// CancelLabel.
        /// </summary>
        public string LeftButtonLabel
        {
            get
            {
                return _view.YesLabel.text;
            }
            set
            {
                _view.YesLabel.text = value;
            }
        }

        public string MiddleButtonLabel
        {
            get
            {
                return _view.NoLabel.text;
            }
            set
            {
                _view.NoLabel.text = value;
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

        public override MgMonoControl PopupBody
        {
            get
            {
                return _view.PopupPanel;
            }
        }

        /// <summary>
        /// Setting this changes both whether the text can be edited and whether the field can take
        /// focus.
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

        private View _view;

        /// <summary>
        /// Shows the given text in italics in the message field's placeholder, which must be an
        /// MgText.
        /// </summary>
        public void SetPlaceHolderText(string placeHolderText)
        {
            var placeholder = _view.Message.placeholder as MgText;
            placeholder.fontStyle = FontStyle.Italic;
            placeholder.text = placeHolderText;
        }

        /// <summary>
        /// Null until the first Choose call; OnPopupClosed reads it to tell a close without any
        /// choice.
        /// </summary>
        Choices? _choice;

        /// <summary>
        /// Each event starts with an empty delegate, so Choose can invoke it without a null check
        /// even with no subscribers.
        /// </summary>
        public event Action<PopupThreeButtons> RightButtonClicked = delegate { };
        public event Action<PopupThreeButtons> MiddleButtonClicked = delegate { };
        public event Action<PopupThreeButtons> LeftButtonClicked = delegate { };

        [Inject]
        public virtual void InitializeApearance([Inject(Id = "PopupAppearance")] IUiFactory uiFactory)
        {
            _view = uiFactory.Create().CreateView<View>();

            _view.YesButton.MouseClickStream
                .Subscribe(args => LeftButtonMouseClick(args))
                .AddTo(this);

            _view.NoButton.MouseClickStream
                .Subscribe(args => MiddleButtonMouseClick(args))
                .AddTo(this);

            _view.CancelButton.MouseClickStream
                .Subscribe(args => RightButtonMouseClick(args))
                .AddTo(this);

            _view.Message.Events.KeyPress
                .Subscribe(OnInputKeyPress)
                .AddTo(this);

            // Maps each button's stream to its index, e.g. a middle choice, by mouse or key, emits
            // 1.
            _buttonClickedStream = Observable.Merge(
                _leftButtonClickStream.Select(_ => 0),
                _middleButtonClickStream.Select(_ => 1),
                _rightButtonClickStream.Select(_ => 2));

            _view.Message.lineType = MgInputField.LineType.MultiLineSubmit;
            CanEditMessage = false;

            _view.Message.characterLimit = 1024;

            // Closing the popup goes through OnPopupClosed, which supplies the escape choice if
            // none was made.
            ClosedStream.Subscribe(_ => OnPopupClosed()).AddTo(this);

            // Window size is the panel size with the title bar height added, e.g. a 400 by 200
            // panel under a 30 high title gives 400 by 230.
            var bodyHeight = _view.PopupPanel.RectTransform.rect.size;
            bodyHeight.y += GetPopupBaseView().TitleBackground.RectTransform.rect.size.y;
            WindowSize = bodyHeight;
        }

        /// <summary>
        /// Runs the popup's own cancel and submit handling before the base class sees the key.
        /// </summary>
        protected override void OnKeyPress(IMgKeyPressArgs args)
        {
            OnInputKeyPress(args);
            base.OnKeyPress(args);
        }

        /// <summary>
        /// Skips keys already used. Cancel with an escape choice picks it and stops; cancel without
        /// one falls through to the submit check, and submit picks SubmitChoice when set.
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
        /// Records the choice first, then fires the event, the per-button stream and the result
        /// stream in that order; any value that is not left or middle goes to the right branch.
        /// </summary>
        void Choose(Choices choice)
        {
            _choice = choice;

            if (choice == Choices.LeftButton)
            {
                LeftButtonClicked(this);
                _leftButtonClickStream.OnNext(Unit.Default);
                _resultStream.OnNext(new Result(Choices.LeftButton));
            }
            else if (choice == Choices.MiddleButton)
            {
                MiddleButtonClicked(this);
                _middleButtonClickStream.OnNext(Unit.Default);
                _resultStream.OnNext(new Result(Choices.MiddleButton));
            }
            else
            {
                RightButtonClicked(this);
                _rightButtonClickStream.OnNext(Unit.Default);
                _resultStream.OnNext(new Result(Choices.RightButton));
            }
        }

        /// <summary>
        /// Marks the click as used before choosing, so later handlers of the same click can see
        /// through IsUsed that it is handled.
        /// </summary>
        private void RightButtonMouseClick(MgMouseClickArgs args)
        {
            args.Use();
            Choose(Choices.RightButton);
        }

        private void MiddleButtonMouseClick(MgMouseClickArgs args)
        {
            args.Use();
            Choose(Choices.MiddleButton);
        }

        private void LeftButtonMouseClick(MgMouseClickArgs args)
        {
            args.Use();
            Choose(Choices.LeftButton);
        }

        /// <summary>
        /// Controls found by their UI tags when CreateView builds the view; Yes, No and Cancel are
        /// the left, middle and right buttons.
        /// </summary>
        private class View
        {
            [UiTagRoot]
            public MgMonoControl PopupPanel { get; private set; }

            [UiTag("YesButton")]
            public MgButton YesButton { get; private set; }

            [UiTag("YesLabel")]
            public MgText YesLabel { get; private set; }

            [UiTag("NoButton")]
            public MgButton NoButton { get; private set; }

            [UiTag("NoLabel")]
            public MgText NoLabel { get; private set; }

            [UiTag("CancelButton")]
            public MgButton CancelButton { get; private set; }

            [UiTag("CancelLabel")]
            public MgText CancelLabel { get; private set; }

            [UiTag("DialogContent", "Content")]
            public MgInputField Message { get; private set; }
        }

        /// <summary>
        /// Carries the choice that was made, as sent on ResultStream.
        /// </summary>
        public class Result
        {
            public Result(Choices choice)
            {
                Choice = choice;
            }
            public Choices Choice
            {
                get;
                private set;
            }
        }
        public class Factory : PlaceholderFactory<PopupThreeButtons>
        {
        }

        /// <summary>
        /// Left, middle and right map to indexes 0, 1 and 2 in ButtonClickedStream.
        /// </summary>
        public enum Choices
        {
            LeftButton,
            MiddleButton,
            RightButton
        }
    }
}
