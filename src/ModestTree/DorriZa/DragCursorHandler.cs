/*
 * Keeps the cursor in step with input blocking and drag state. Initialize subscribes UpdateCursor
 * to changes of either the async block mode or the input drag status, and the subscription is
 * added to this collector for disposal. Each update rereads both values, so the cursor depends
 * only on their current state, not on which stream fired.
 */
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using Zenject;

namespace ModestTree.DorriZa
{
    public class DragCursorHandler : DisposableCollectorBase, IInitializable
    {
        readonly AsyncProcessor _asyncProcessor;
        readonly CursorManager _cursorManager;
        readonly MgInputManager _inputManager;
        /// <summary>
        /// Set by UpdateCursor just before GetCursorType reads it.
        /// </summary>
        bool _isBlocked;

        public DragCursorHandler(
            MgInputManager inputManager,
            CursorManager cursorManager,
            AsyncProcessor asyncProcessor)
        {
            _asyncProcessor = asyncProcessor;
            _cursorManager = cursorManager;
            _inputManager = inputManager;
        }

        public void Initialize()
        {
            _asyncProcessor.BlockMode
                .ParameterlessMerge<AsyncBlockModes, MgDragStatus>(_inputManager.DragStatusChangeStream)
                .Subscribe(UpdateCursor)
                .AddTo(this);
        }

        void UpdateCursor()
        {
            _isBlocked = _asyncProcessor.BlockMode.Value == AsyncBlockModes.BlockInput;
            _cursorManager.ActiveCursor = GetCursorType();
        }

        CursorManager.CursorTypes GetCursorType()
        {
            // Blocking wins over any drag state: while BlockMode is BlockInput the cursor is Wait
            // even mid-drag.
            if (_isBlocked)
            {
                return CursorManager.CursorTypes.Wait;
            }

            // AboutToDrag keeps the pointer cursor and only an active drag shows Grabbing; any
            // status outside these four throws.
            switch (_inputManager.DragStatus)
            {
                case MgDragStatus.Dragging:
                    return CursorManager.CursorTypes.Grabbing;
                case MgDragStatus.CancelDrag:
                    return CursorManager.CursorTypes.Default;
                case MgDragStatus.AboutToDrag:
                case MgDragStatus.NotDragging:
                    return CursorManager.CursorTypes.Pointer;
                default:
                    throw Assert.CreateException();
            }
        }
    }
}
