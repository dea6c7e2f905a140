using UnityEngine;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// The scaler of the canvas it sits on: the scale it works out is the one the canvas draws
    /// with, so screen pixels divided by it are canvas units.
    /// </summary>
    [RequireComponent(typeof(Canvas))]
    public class MgCanvasScaler : MonoBehaviour
    {
        public float GetCalculatedScaleFactor()
        {
            return GetComponent<Canvas>().scaleFactor;
        }
    }
}
