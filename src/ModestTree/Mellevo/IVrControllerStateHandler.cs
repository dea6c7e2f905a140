/*
 * Declares the Attach and Detach pair for VR controller state handlers.
 */
using ModestTree;
using Zenject;

namespace ModestTree.Mellevo
{
    public interface IVrControllerStateHandler
    {
        void Attach();
        void Detach();
    }
}
