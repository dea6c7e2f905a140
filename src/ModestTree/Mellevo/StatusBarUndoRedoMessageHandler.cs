/*
 * Reports undo, redo and committed commands on the status bar. Initialize subscribes to the three
 * UndoManager streams, and Dispose ends all of those subscriptions together.
 */
using System;
using ModestTree.Util;
using UniRx;
using Zenject;

namespace ModestTree.Mellevo
{
    public class StatusBarUndoRedoMessageHandler : IInitializable, IDisposable
    {
        readonly StatusBar _statusBar;
        readonly UndoManager _undoManager;

        /// <summary>
        /// Collects the three stream subscriptions so Dispose can end them in one call.
        /// </summary>
        readonly CompositeDisposable _disposables = new CompositeDisposable();

        public StatusBarUndoRedoMessageHandler(
            UndoManager undoManager,
            StatusBar statusBar)
        {
            _statusBar = statusBar;
            _undoManager = undoManager;
        }

        public void Initialize()
        {
            // The description fills the quoted placeholder, so undoing a command described as Move
            // posts Undid 'Move'.
            _undoManager.UndoTriggeredStream.Subscribe(
                context => _statusBar.Post("Undid '{0}'", context.Description)).AddTo(_disposables);

            _undoManager.RedoTriggeredStream.Subscribe(
                context => _statusBar.Post("Redid '{0}'", context.Description)).AddTo(_disposables);
                
            // Committed commands post their description as is, with no prefix.
            _undoManager.CommandCommittedStream.Subscribe(
                context => _statusBar.Post(context.Description)).AddTo(_disposables);
            }

        public void Dispose()
        {
            _disposables.Dispose();
        }
    }
}
