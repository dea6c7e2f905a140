/*
 * Groups drag event streams into two sets: those prefixed DragSource and those prefixed DragDest.
 * Both sets have a tick and a drop stream, and each pair uses the same argument types. Setup,
 * start and end exist only on the source side, and enter and exit only on the destination side.
 */
using UniRx;

namespace ModestTree.Dalrelor
{
    public interface IMgDragEvents
    {
        IObservableRx<IMgDragSetupArgs> DragSourceSetup
        {
            get;
        }

        IObservableRx<IMgDragStartArgs> DragSourceStart
        {
            get;
        }

        IObservableRx<IMgDragEndArgs> DragSourceEnd
        {
            get;
        }

        IObservableRx<IMgDragTickArgs> DragSourceTick
        {
            get;
        }

        IObservableRx<IMgDragDropArgs> DragSourceDrop
        {
            get;
        }

        IObservableRx<IMgDragEnterArgs> DragDestEnter
        {
            get;
        }

        IObservableRx<IMgDragExitArgs> DragDestExit
        {
            get;
        }

        IObservableRx<IMgDragTickArgs> DragDestTick
        {
            get;
        }

        IObservableRx<IMgDragDropArgs> DragDestDrop
        {
            get;
        }
    }
}
