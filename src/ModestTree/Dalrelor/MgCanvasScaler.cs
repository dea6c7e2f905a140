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
        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize,
        }

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;

        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);

        /// <summary>
        /// 0 scales by the width only, 1 by the height only; between, the two blend in log space.
        /// </summary>
        public float matchWidthOrHeight { get; set; }

        public float GetCalculatedScaleFactor()
        {
            return GetComponent<Canvas>().scaleFactor;
        }

        protected virtual void Update()
        {
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize)
            {
                return;
            }

            // E.g. 3840x1080 against 1920x1080 with 0.5 gives 2^(0.5*1 + 0.5*0) = 1.41.
            var widthLog = Mathf.Log(Screen.width / referenceResolution.x, 2);
            var heightLog = Mathf.Log(Screen.height / referenceResolution.y, 2);
            GetComponent<Canvas>().scaleFactor = Mathf.Pow(2, Mathf.Lerp(widthLog, heightLog, matchWidthOrHeight));
        }
    }
}
