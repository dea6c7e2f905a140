/*
 * Runs New, Open, Save and Save As for a document through an IFileDialogImpl, asking about unsaved
 * changes before New and Open. Each file write or open goes through the AsyncProcessor with input
 * blocked and an overlay shown. The _isPopupActive flag marks a dialog or choice popup waiting on
 * the user. Every method that sets the flag first asserts it was clear, so these prompts must run
 * one after another. A finally block clears the flag on every exit, including exceptions.
 */
using System.Threading.Tasks;
using ModestTree.Util;
using ModestTree.DorriZa;
using ModestTree.Common;

namespace ModestTree.Mellevo
{
    public class FileMenuOperationHandler
    {
        readonly AsyncProcessor _asyncProcessor;
        readonly ICommonPopupHandler _popupHandler;
        readonly IFileDialogImpl _impl;

        /// <summary>
        /// True while a save, open or confirm prompt is awaiting the user.
        /// </summary>
        bool _isPopupActive;

        public FileMenuOperationHandler(
            IFileDialogImpl impl, ICommonPopupHandler popupHandler,
            AsyncProcessor asyncProcessor)
        {
            _asyncProcessor = asyncProcessor;
            _popupHandler = popupHandler;
            _impl = impl;
        }

        public bool IsPopupActive
        {
            get
            {
                return _isPopupActive;
            }
        }

        public void DisplayNewPopup()
        {
            // The Display methods hand their task to WrapErrors instead of awaiting it, so the
            // caller returns before the operation ends.
            NewAsync().WrapErrors();
        }

        public void DisplaySaveAsPopup()
        {
            SaveAsAsync().WrapErrors();
        }

        public void DisplaySavePopup()
        {
            SaveAsync().WrapErrors();
        }

        public void DisplayOpenPopup()
        {
            OpenAsync().WrapErrors();
        }

        public async Task NewAsync()
        {
            // Only Cancelled stops here. Discarded and Saved both go on to create the new
            // document.
            if (await SaveIfChangedAndUserWantsAsync() != SaveResults.Cancelled)
            {
                await _impl.NewAsync();
            }
        }

        Task DisplayLoading(Task task)
        {
            // In BlockInputAndDisplayOverlay mode, AsyncLoadingOverlayDisplayer shows its canvas
            // with the image off.
            return _asyncProcessor.ProcessAsync(task, AsyncBlockModes.BlockInputAndDisplayOverlay);
        }

        public async Task<SaveResults> SaveAsync()
        {
            // With a main file id, the document saves in place without any dialog. Without one, it
            // falls back to Save As, which may return Cancelled.
            if (_impl.MainFileId.HasValue)
            {
                await DisplayLoading(_impl.SaveAsync());
                return SaveResults.Saved;
            }
            else
            {
                return await SaveAsAsync();
            }
        }

        public async Task<SaveResults> SaveAsAsync()
        {
            try
            {
                Assert.That(!_isPopupActive);
                _isPopupActive = true;

                var path = await _impl.SelectSaveAsync();

                // A null or empty path means the user backed out of the dialog, and the method
                // returns Cancelled.
                if (!string.IsNullOrEmpty(path))
                {
                    // Only the path is lowercased before comparing. For example, with ".abc",
                    // "doc.ABC" is kept as is and "doc" becomes "doc.abc".
                    if (!path.ToLower().EndsWith(_impl.MainFileExtension))
                    {
                        path += _impl.MainFileExtension;
                    }

                    await DisplayLoading(_impl.SaveAsAsync(path));
                    return SaveResults.Saved;
                }

                return SaveResults.Cancelled;
            }
            finally
            {
                _isPopupActive = false;
            }
        }

        public async Task OpenAsync()
        {
            // The open dialog appears only after the confirm popup and any save have finished and
            // cleared the flag.
            if (await SaveIfChangedAndUserWantsAsync() == SaveResults.Cancelled)
            {
                return;
            }

            try
            {
                Assert.That(!_isPopupActive);
                _isPopupActive = true;

                var path = await _impl.SelectOpenAsync();

                // Only a null path skips opening; an empty string still reaches _impl.OpenAsync.
                if (path != null)
                {
                    await DisplayLoading(_impl.OpenAsync(path));
                }
            }
            finally
            {
                _isPopupActive = false;
            }
        }

        // Returns Cancelled only if user clicks cancel
        public async Task<SaveResults> SaveIfChangedAndUserWantsAsync()
        {
            var isChanged = _impl.CheckIsChanged();

            // An unchanged document returns Discarded without any popup, so callers go straight
            // on.
            if (!isChanged)
            {
                return SaveResults.Discarded;
            }

            var saveResult = await ConfirmForSaveAsync();

            // ConfirmForSaveAsync has already cleared _isPopupActive, so a Save As dialog started
            // from SaveAsync passes its assert. Backing out of that dialog turns the result into
            // Cancelled.
            if (saveResult == SaveResults.Saved)
            {
                // Make another popup to ask where to save
                saveResult = await SaveAsync();
            }

            return saveResult;
        }

        async Task<SaveResults> ConfirmForSaveAsync()
        {
            try
            {
                Assert.That(!_isPopupActive);
                _isPopupActive = true;

                var choice = await _popupHandler.GetChoiceAsync(
                    "Save Files",
                    "Do you want to save changes?",
                    0, 2,
                    "Save", "Don't Save", "Cancel");

                // The choice is read as the index of the button label: 0 is Save, 1 is Don't Save
                // and 2 is Cancel.
                switch (choice)
                {
                    case 0:
                    {
                        return SaveResults.Saved;
                    }
                    case 1:
                    {
                        return SaveResults.Discarded;
                    }
                    case 2:
                    {
                        return SaveResults.Cancelled;
                    }
                    default:
                    {
                        // Any other index is treated as a broken invariant and thrown. The finally
                        // still clears the flag.
                        throw Assert.CreateException();
                    }
                }
            }
            finally
            {
                _isPopupActive = false;
            }
        }

        /// <summary>
        /// Saved means a save finished or, from ConfirmForSaveAsync alone, that the user chose
        /// Save. Discarded means there was nothing to save or the user declined. Cancelled tells
        /// the caller to stop.
        /// </summary>
        public enum SaveResults
        {
            Saved,
            Discarded,
            Cancelled,
        }
    }
}
