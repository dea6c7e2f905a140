/*
 * Three choices of rotation centre for the 3D gizmo: pivot, center or bounds.
 */
namespace ModestTree.Mellevo
{
    public enum Gizmo3dRotateCenterTypes
    {
        Pivot,
        Center,
        Bounds,
    }
}
