/*
 * Displays a text asset as a scrolling list of word-wrapped lines that ends with an inline close
 * button. The injected appearance factory builds the view, and the close button and the list's
 * row-attach stream are subscribed for the popup's lifetime. SetText measures each character with
 * a sample text control, breaks the text into line rows, then appends one button row. As rows
 * attach, PopulateTextLineList tells the two kinds of row apart by their view factory. The text
 * rows get their string and the button row gets the close handler.
 */
using ModestTree.DorriZa;
using ModestTree.Dalrelor;
using ModestTree.Util;
using Zenject;
using UnityEngine;
using System.Text;
using UniRx;

namespace ModestTree.Frontend
{
    public class PrivacyPolicyPopup : PopupBase
    {
        private View _view;

        /// <summary>
        /// Its identity marks the final row as the button row, which PopulateTextLineList compares
        /// by reference.
        /// </summary>
        private UiFactoryListRowFactory _inLineButtonRowFactory;

        private bool _showLoadingPanel;

        public override MgMonoControl PopupBody => _view.PopupPanel;

        public bool ShowLoadingPanel { 
            get => _showLoadingPanel;
            // Shows either the loading panel or the text list, never both, and needs _view, which
            // exists only after InitializeApearance has been injected.
            set
            {
                _showLoadingPanel = value;
                _view.LoadingPanel.gameObject.SetActive(_showLoadingPanel);
                _view.TextLineList.gameObject.SetActive(!_showLoadingPanel);

            }
        }

        public PrivacyPolicyPopup([Inject(Id = "InLineButtonFactory")] IUiFactory inLineButtonRowFactory)
        {
            _inLineButtonRowFactory = new UiFactoryListRowFactory(inLineButtonRowFactory);
        }

        [Inject]
        public virtual void InitializeApearance([Inject(Id = "PopupAppearance")] IUiFactory uiFactory)
        {
            // Runs after the constructor because it is an injected method, so _view is still null
            // inside the constructor.
            _view = uiFactory.Create().CreateView<View>();

            _view.CloseButton.MouseClickStream.Use().Subscribe(CloseButtonClicked).AddTo(this);
            _view.TextLineList.ViewAttachedStream.Subscribe(PopulateTextLineList).AddTo(this);

            // The sample line is used only as a measuring control through
            // PreferredWidthForGivenText.
            _view.SampleTextLine.text = "";

        }

        /// <summary>
        /// Each row is added as soon as its line is done, so calling this twice appends a second
        /// copy of the text and a second button row.
        /// </summary>
        public void SetText(TextAsset textAsset)
        {
            float scrollRectTargetWidth = WindowWidth - 40;
            StringBuilder wordBuffer = new StringBuilder();
            StringBuilder lineBuffer = new StringBuilder();

            float wordWidth = 0;
            float lineWidth = 0;
            string text = textAsset.text;
            for (int i = 0; i < text.Length; i++)
            {
                char character = text[i];
                // A newline forces a row even when the line is empty, so blank lines in the asset
                // stay as empty rows; the newline itself is never added to a row.
                if (character == '\n')
                {
                    lineBuffer.Append(wordBuffer);
                    lineWidth += wordWidth;
                    wordBuffer.Clear();
                    wordWidth = 0;

                    _view.TextLineList.AddRow(lineBuffer.ToString());
                    lineBuffer.Clear();
                    lineWidth = 0;
                    continue;
                }

                // The check runs before the current character is added, so wordWidth covers only
                // the word so far. For example, with a target of 1160, a line at 1100 and a
                // pending word at 80, a next letter ends the line, and the word moves to the next
                // row.
                if (lineWidth + wordWidth > scrollRectTargetWidth)
                {
                    // With an empty line, a word wider than the row is never split; it goes into
                    // the line once a whitespace follows.
                    if (lineBuffer.Length == 0)
                    {
                        if (char.IsWhiteSpace(character))
                        {
                            lineBuffer.Append(wordBuffer);
                            lineWidth += wordWidth;
                            wordBuffer.Clear();
                            wordWidth = 0;
                        }
                    }
                    else if(!char.IsWhiteSpace(character))
                    {
                        _view.TextLineList.AddRow(lineBuffer.ToString());
                        lineBuffer.Clear();
                        lineWidth = 0;

                    }
                }

                wordBuffer.Append(character);
                wordWidth += _view.SampleTextLine.PreferredWidthForGivenText(character.ToString());

                // A whitespace or punctuation character ends the word, including that character,
                // and moves the word into the line.
                if (char.IsWhiteSpace(character) || char.IsPunctuation(character))
                {
                    lineBuffer.Append(wordBuffer);
                    lineWidth += wordWidth;
                    wordBuffer.Clear();
                    wordWidth = 0;
                }
            }

            if (wordBuffer.Length > 0)
            {
                lineBuffer.Append(wordBuffer);
            }

            if (lineBuffer.Length > 0)
            {
                _view.TextLineList.AddRow(lineBuffer.ToString());
            }

            // A row with no text whose view comes from the inline button factory places the close
            // button after the last line.
            _view.TextLineList.AddRow().ViewFactory = _inLineButtonRowFactory;

        }

        void PopulateTextLineList(MgList.RowModel rowModel)
        {
            var rowController = rowModel.GetRow();
            MgButton button;

            if (rowModel.ViewFactory == _inLineButtonRowFactory) 
            {
                button = rowController.View.Registry.Get<MgButton>("Button");
                rowModel.AddViewDisposable(button.MouseClickStream.Use().Subscribe(CloseButtonClicked));

            }
            else
            {
                // Text rows carry their line as the row's MainTag string.
                string text = (string)(rowModel.MainTag);
                rowController.View.Label.text = text;

            }
        }

        private void CloseButtonClicked(MgMouseClickArgs args)
        {
            // Only a left click closes the popup; other mouse buttons are ignored.
            if (args.Button != MouseButtons.LeftButton)
            {
                return;
            }

            Close(true);
        }

        private class View
        {
            [UiTagRoot]
            public MgMonoControl PopupPanel { get; private set; }

            [UiTag("TextLineList")]
            public MgList TextLineList { get; private set; }

            [UiTag("LoadingText")]
            public MgText LoadingText { get; private set; }

            [UiTag("LoadingPanel")]
            public MgMonoControl LoadingPanel { get; private set; }

            [UiTag("CloseButton")]
            public MgButton CloseButton { get; private set; }

            [UiTag("SampleTextPanel")]
            public MgMonoControl SampleTextPanel { get; private set; }

            [UiTag("SampleTextLine")]
            public MgText SampleTextLine { get; private set; }
        }

        public class Factory : PlaceholderFactory<PrivacyPolicyPopup>
        {
        }
    }
}
