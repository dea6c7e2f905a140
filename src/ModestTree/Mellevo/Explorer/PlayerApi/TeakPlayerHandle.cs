using ModestTree.Teak.Engine;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
    /// <summary>
    /// Marks a GameObject of the scene as the view of a script object, so that a pointer hit on
    /// it leads back to that object. The script object destroys its handles when it is disposed.
    /// </summary>
    public class TeakPlayerHandle : MonoBehaviour
    {
        public ITeakPlayerObject PlayerObject { get; private set; }

        /// <summary>
        /// Null when there is no GameObject, or when it already carries the handle of another
        /// script object, which keeps it.
        /// </summary>
        public static TeakPlayerHandle TryAttach(GameObject gameObject, ITeakPlayerObject playerObject)
        {
            if (gameObject == null || gameObject.GetComponent<TeakPlayerHandle>() != null)
            {
                return null;
            }

            var handle = gameObject.AddComponent<TeakPlayerHandle>();
            handle.PlayerObject = playerObject;
            return handle;
        }
    }
}
