/*
 * Keeps the options given at construction and applies all of them to the language download panel
 * view in Show. SetVisible only switches the root and leaves the other settings as they were.
 */
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class DownloadLanguagesPanelBinding
    {
        readonly DownloadLanguagesPanelView _view;
        readonly SelectionMode _selectionMode;
        readonly string _title;
        readonly bool _canBeDismissed;
        readonly bool _showBackground;
        readonly bool _projectAlreadyDownloaded;

        public DownloadLanguagesPanelBinding(DownloadLanguagesPanelView view, SelectionMode selectionMode, string title, bool canBeDismissed, bool showBackground, bool projectAlreadyDownloaded)
        {
            _view = view;
            _selectionMode = selectionMode;
            _title = title;
            _canBeDismissed = canBeDismissed;
            _showBackground = showBackground;
            _projectAlreadyDownloaded = projectAlreadyDownloaded;
        }

        public void Show()
        {
            _view.Root.gameObject.SetActive(true);
            // With SelectionMode.None nothing can be confirmed, so the confirm button is hidden
            // and the cancel button reads "Close".
            _view.ConfirmButton.gameObject.SetActive(_selectionMode != SelectionMode.None);
            _view.CancelButton.gameObject.SetActive(_canBeDismissed);
            _view.CancelButtonText.Text = _selectionMode == SelectionMode.None ? "Close" : "Cancel";
            // An already downloaded project shows "Done" instead of "Download".
            _view.ConfirmButtonText.Text = _projectAlreadyDownloaded ? "Done" : "Download";
            // The select-all controls show only in Multiple mode.
            _view.SelectAllRoot.gameObject.SetActive(_selectionMode == SelectionMode.Multiple);
            _view.Background.enabled = _showBackground;
            _view.Title.Text = _title;
        }

        public void SetVisible(bool visible)
        {
            _view.Root.gameObject.SetActive(visible);
        }
    }
}
