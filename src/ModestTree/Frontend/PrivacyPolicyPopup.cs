/*
 * Shows text in a popup as a list of single-line rows, wrapped by measured character width and
 * followed by a row that holds a close button. The constructor stores the inline button UI
 * factory, and the injected InitializeApearance then builds the view and the row factory and
 * subscribes to the close button and to row attachment. SetText adds the rows, and as each row's
 * view attaches, OnTextLineViewAttached either fills its label or wires its inline close button.
 */
using ModestTree.DorriZa;
using ModestTree.Dalrelor;
using ModestTree.Util;
using Zenject;
using ModestTree;
using UnityEngine;
using UniRx;
using System.Text;
using System;

namespace ModestTree.Frontend
{
    public class PrivacyPolicyPopup : PopupWithKeyActions
    {
        /// <summary>
        /// Null until InitializeApearance runs; PopupBody, ShowLoadingPanel and SetText all read
        /// it.
        /// </summary>
        View _view;
        IUiFactory _inLineButtonUiFactory;
        /// <summary>
        /// Marks the trailing close-button row, which is recognised later by reference comparison.
        /// </summary>
        IMgListRowViewFactory _inLineButtonRowFactory;
        bool _showLoadingPanel;

        public override IMgControl PopupBody
        {
            get { return _view.PopupPanel; }
        }


        public bool ShowLoadingPanel
        {
            get => _showLoadingPanel;
            // Toggling shows exactly one of the loading panel and the text list.
            set
            {
                _showLoadingPanel = value;
                _view.LoadingPanel.gameObject.SetActive(_showLoadingPanel);
                _view.TextLineList.gameObject.SetActive(!_showLoadingPanel);
            }
        }

        public PrivacyPolicyPopup([Inject(Id = "InLineButtonFactory")] IUiFactory inLineButtonUiFactory)
        {
            _inLineButtonUiFactory = inLineButtonUiFactory;
        }

        [Inject]
        public virtual void InitializeApearance([Inject(Id = "PopupAppearance")] IUiFactory uiFactory)
        {
            _view = uiFactory.Create().CreateView<View>();

            _inLineButtonRowFactory = new MgListRowViewFactory(_view.TextLineList, _inLineButtonUiFactory);

            _view.CloseButton.Events.ControlPress
                 .Subscribe(_ => OnCancel())
                 .AddTo(this);

            _view.TextLineList.ViewAttachedStream
                .Subscribe(OnTextLineViewAttached)
                .AddTo(this);

            // The sample line is only used here to measure character widths for SetText.
            _view.SampleTextLine.Text = "";
            _closeOnEscape = true;
        }

        /// <summary>
        /// Greedy wrapping: buffer holds the current word and wordWidth its width, and a whitespace
        /// or punctuation character ends the word and moves it into lineBuffer. Before each
        /// character, if line plus word exceeds maxWidth, the line becomes a row and the word
        /// carries over to the next one. With WindowWidth 1200, maxWidth is 1100.
        /// </summary>
        public void SetText(TextAsset textAsset)
        {
            //Offset to left and right of the rect transform
            var offset = 50f;
            var maxWidth = WindowWidth - offset * 2;
            var buffer = new StringBuilder();
            var lineBuffer = new StringBuilder();
            float wordWidth = 0;
            float lineWidth = 0;

            foreach(var c in textAsset.text)
            {
                // Each newline ends a row, so blank lines become empty rows; if the pending word
                // would overflow, the line before it is pushed out as a row first.
                if(c == '\n')
                {
                    if(lineBuffer.Length > 0 && lineWidth + wordWidth > maxWidth)
                    {
                        _view.TextLineList.AddRow(lineBuffer.ToString());
                        lineBuffer.Clear();
                    }
                    lineBuffer.Append(buffer);
                    lineWidth += wordWidth;
                    buffer.Clear();
                    wordWidth = 0;
                    _view.TextLineList.AddRow(lineBuffer.ToString());
                    lineBuffer.Clear();
                    lineWidth = 0;
                    continue;
                }

                var isWhiteSpace = char.IsWhiteSpace(c);
                if(lineWidth + wordWidth > maxWidth)
                {
                    // A word wider than a whole line keeps growing until a whitespace or
                    // punctuation character commits it, and the next character then flushes it as
                    // its own row.
                    if(lineBuffer.Length == 0)
                    {
                        if(isWhiteSpace)
                        {
                            lineBuffer.Append(buffer);
                            lineWidth += wordWidth;
                            buffer.Clear();
                            wordWidth = 0;
                        }
                    }
                    else
                    {
                        _view.TextLineList.AddRow(lineBuffer.ToString());
                        lineBuffer.Clear();
                        lineWidth = 0;
                    }
                }

                buffer.Append(c);
                wordWidth += _view.SampleTextLine.GetPreferredWidthForText(c.ToString());

                if(isWhiteSpace || char.IsPunctuation(c))
                {
                    lineBuffer.Append(buffer);
                    lineWidth += wordWidth;
                    buffer.Clear();
                    wordWidth = 0;
                }
            }

            // Flushes the last word and line when the text does not end in a newline.
            if(buffer.Length > 0)
            {
                lineBuffer.Append(buffer);
            }

            if(lineBuffer.Length > 0)
            {
                _view.TextLineList.AddRow(lineBuffer.ToString());
            }

            // Appended last, so the close-button row always follows the text.
            _view.TextLineList.AddRow().ViewFactory = this._inLineButtonRowFactory;
        }

        void OnTextLineViewAttached(IMgListRowModel rowModel)
        {
            // The close-button row is recognised by its factory instance.
            if(rowModel.ViewFactory == _inLineButtonRowFactory)
            {
                var rowView = rowModel.View.Root.GetComponent<MgListRowView>();
                var item = rowView.GetItem<IMgButton>(View.InlineRowCloseButton);
                item.Events.ControlPress
                    .Subscribe(_ => OnCancel())
                    .AddTo(rowModel);
                return;
            }

            // Text rows show their main tag; a tag that is not a string gives a null label.
            rowModel.View.Label.Text = rowModel.Tags.MainTag as string;
        }

        class View
        {
            public const string InlineRowCloseButton = "CloseButton";
            [UiTagRoot]
            public IMgControl PopupPanel { get; private set; }

            [UiTag("TextLineList")]
            public IMgList TextLineList {get; private set;}

            [UiTag("LoadingText")]
            public IMgText LoadingText {get; private set;}

            [UiTag("LoadingPanel")]
            public IMgControl LoadingPanel {get; private set;}

            [UiTag("CloseButton")]
            public IMgButton CloseButton { get; private set; }

            [UiTag("SampleTextPanel")]
            public IMgControl SampleTextPanel { get; private set; }

            [UiTag("SampleTextLine")]
            public IMgText SampleTextLine { get; private set; }
        }

        public class Factory : PlaceholderFactory<PrivacyPolicyPopup> { }
    }
}
