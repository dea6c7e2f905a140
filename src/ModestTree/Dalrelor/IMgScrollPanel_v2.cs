/*
 * A zoomable, pannable panel contract that stands apart from IMgScrollPanel and IMgControl.
 */
namespace ModestTree.Dalrelor
{
    public interface IMgScrollPanel_v2
    {
        float ZoomScale { get; set; }

        void SetPan(UnityEngine.Vector2 newValue);

        UnityEngine.RectTransform RectTransform
        {
            get;
        }
    }
}
