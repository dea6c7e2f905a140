/*
 * Supplies the MgMonoControl used as the 2D gizmo focus root, if there is one.
 */
using ModestTree.Dalrelor;

namespace ModestTree.Mellevo
{
    public interface IGizmoUiFocusRootProvider
    {
        // 2d only
        MgMonoControl TryGetGizmoFocusRoot();
    }
}
