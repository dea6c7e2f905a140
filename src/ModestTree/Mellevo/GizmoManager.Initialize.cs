using UniRx;

namespace ModestTree.Mellevo
{
    public partial class GizmoManager
    {
        /// <summary>
        /// Makes the context that holds the gizmo model (empty until ShowGizmo) and forwards its
        /// outside changes to GizmoChangeStream.
        /// </summary>
        public void Initialize()
        {
            _gizmoContext = new TypedContext<GizmoModel>(new ValueContext<GizmoModel>(null, false));
            _gizmoContext.ValueChangeStream
                .Subscribe(_ => GizmoContextValueChanged(_gizmoContext)).AddTo(this);
        }
    }
}
