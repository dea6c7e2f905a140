/*
 * Gizmo display contract: show and hide, plus pre-cull and post-render hooks.
 */
namespace ModestTree.Mellevo
{
    public interface IDisplayGizmo
    {
        void ShowGizmo();
        void HideGizmo();

        void PreCull();
        void PostRender();
    }
}
