using System.Collections.Generic;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// The input manager last made by the container, for the extensions that ask it about focus.
    /// </summary>
    public partial class MgInputManager
    {
        public static MgInputManager Instance { get; private set; }

        public IReadOnlyList<IMgControl> GetFocusedControls()
        {
            return FocusedControls;
        }
    }
}
