/*
 * Binds one file entry to a pooled list row and keeps the row's icons, label and button colours in
 * step with the entry's selection state. A row can gain or lose its visual element at any time.
 * The controller therefore refills its view on attach, restores the saved colours on detach and
 * skips drawing while detached. Its attach and detach subscriptions end when it is disposed.
 */
using System;
using UnityEngine;
using ModestTree.Util;
using ModestTree.DorriZa;
using Zenject;
using ModestTree.Dalrelor;
using UniRx;

namespace ModestTree.Mellevo
{
    public partial class FileBrowserPopup
    {
        public class RowController : DisposableCollectorBase
        {
            /// <summary>
            /// One view object is reused across attach cycles. It is filled from the row's registry
            /// on attach and cleared on detach.
            /// </summary>
            private readonly RowView _view = new RowView();
            private IMgListRowModel _model;
            private FileBrowserEntry _fileEntry;
            private bool _isSelected;
            /// <summary>
            /// Captured at each attach. These colours draw the unselected state and are put back
            /// before the row is handed away.
            /// </summary>
            private MgColorBlock _initialColors;

            public RowController(IMgListRowModel model, FileBrowserEntry fileEntry)
            {
                _fileEntry = fileEntry;
                _model = model;
                model.ViewAttachedStream.Subscribe(_ => OnViewAttached()).AddTo(this);
                model.ViewDetachedStream.Subscribe(_ => OnViewDetached()).AddTo(this);

                // The row may already have a view when the controller is built, so the view is
                // filled now rather than only on a later attach event.
                if (model.View != null)
                {
                    OnViewAttached();
                }
            }

            public FileBrowserEntry FileEntry
            {
                get { return _fileEntry; }
            }

            public bool IsSelected
            {
                get
                {
                    return _isSelected;
                }
                set
                {
                    // Redraws only on a real change; setting the same value again does nothing.
                    if (_isSelected != value)
                    {
                        _isSelected = value;
                        ForceUpdateView();
                    }
                }
            }

            private void OnViewDetached()
            {
                // The colours are restored before clearing so the pooled button carries no
                // selection colour to the next entry that uses it.
                _view.Button.colors = _initialColors;
                _view.Registry.ClearView(_view);
            }

            private void OnViewAttached()
            {
                Assert.IsNotNull(_model.View);

                _model.View.Registry.PopulateView(_view);

                // Save this so we can use it later
                _initialColors = _view.Button.colors;

                ForceUpdateView();
            }

            public void ForceUpdateView()
            {
                if (_model.View == null)
                {
                    // Don't need to do anything here - we'll update the colors later when the view is attached
                    return;
                }

                if (_fileEntry.IsFolder)
                {
                    // A zero duration with time scale ignored swaps the icons at once.
                    _view.FileIcon.CrossFadeAlpha(0, 0.0f, true);
                    _view.FolderIcon.CrossFadeAlpha(1.0f, 0.0f, true);
                    _view.Label.text = _fileEntry.BaseName;
                }
                else
                {
                    _view.FileIcon.CrossFadeAlpha(1.0f, 0.0f, true);
                    _view.FolderIcon.CrossFadeAlpha(0.0f, 0.0f, true);
                    _view.Label.text = _fileEntry.FileName;
                }

                if (_isSelected)
                {
                    _view.Button.colors = _view.SelectedColors;
                }
                else
                {
                    _view.Button.colors = _initialColors;
                }
            }
        }
    }
}
