using UnityEngine;
using ModestTree;

namespace ModestTree.Mellevo.VR
{
    /// <summary>
    /// Holds teleport point settings for the direction indicator.
    /// </summary>
    public class TeleportPointConfiguration : MonoBehaviour
    {
        // Define which game object shows the teleport pointer direction indicator
        public GameObject DirectionIndicator;
    }
}
