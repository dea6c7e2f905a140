/*
 * Handles a quit request by offering to save unsaved changes first, then quitting unless the user
 * cancels. The _isQuitting flag makes a second Quit, arriving while that prompt is still pending,
 * quit at once without asking.
 */
using System;
using Zenject;
using UnityEngine;
using ModestTree;

namespace ModestTree.Mellevo
{
    public class FileQuitHandler
    {
        readonly ApplicationQuitOverrideHandler _quitHandler;
        readonly FileMenuOperationHandler _fileOpHandler;

        bool _isQuitting;

        public FileQuitHandler(
            FileMenuOperationHandler fileOpHandler,
            ApplicationQuitOverrideHandler quitHandler)
        {
            _quitHandler = quitHandler;
            _fileOpHandler = fileOpHandler;
        }

        /// <summary>
        /// Being async void, this cannot be awaited, so callers return as soon as the prompt
        /// starts.
        /// </summary>
        public async void Quit()
        {
            if (_isQuitting)
            {
                _quitHandler.ActualQuit();
                return;
            }

            _isQuitting = true;

            try
            {
                var result = await _fileOpHandler.SaveIfChangedAndUserWantsAsync();

                if (result != FileMenuOperationHandler.SaveResults.Cancelled)
                {
                    _quitHandler.ActualQuit();
                }
            }
            finally
            {
                // The flag is cleared on every exit, so a Quit after a cancelled prompt asks
                // again.
                _isQuitting = false;
            }
        }
    }
}
