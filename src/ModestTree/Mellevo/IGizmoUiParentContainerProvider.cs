/*
 * Supplies the RectTransform that gizmo UI is parented under, if there is one.
 */
using UnityEngine;

namespace ModestTree.Mellevo
{
    public interface IGizmoUiParentContainerProvider
    {
        RectTransform TryGetGizmoUiParent();
    }
}
