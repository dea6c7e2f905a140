using Zenject;

namespace ModestTree.Util
{
    /// <summary>
    /// Holds the camera's one active navigation state (orbit, pan, free look...) and runs it each
    /// frame; input handlers change or clear it as drags start and end.
    /// </summary>
    public class MtCameraStateManager : StateMachine, ITickable
    {
        public bool HasState()
        {
            return CurrentState != null;
        }

        public void Tick()
        {
            Update();
        }
    }
}
