/*
 * Draws progress by scaling the first child's RectTransform along one axis. SetProgress stores a
 * clamped value, and Update applies it every frame while keeping the other two scale components.
 */
namespace ModestTree.Mellevo
{
    using UnityEngine;

    public class ProgressBar : MonoBehaviour
    {
        public bool Horizontal;

        private float _progress;
        private RectTransform _barTransform;

        private void Awake()
        {
            // The bar must be the first child and carry a RectTransform.
            _barTransform = transform.GetChild(0).GetComponent<RectTransform>();
        }

        private void Update()
        {
            if (Horizontal)
            {
                _barTransform.localScale = new Vector3(_progress, _barTransform.localScale.y, _barTransform.localScale.z);
            } else
            {
                _barTransform.localScale = new Vector3(_barTransform.localScale.x, _progress, _barTransform.localScale.z);
            }
        }

        public void SetProgress(float progress)
        {
            // Out-of-range values are clamped: 1.4 becomes 1 and -0.2 becomes 0.
            _progress = Mathf.Clamp01(progress);
        }
    }
}
