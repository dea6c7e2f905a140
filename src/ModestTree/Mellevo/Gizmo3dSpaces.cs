/*
 * The two coordinate spaces a 3D gizmo can use: global or local.
 */
namespace ModestTree.Mellevo
{
    public enum Gizmo3dSpaces
    {
        Global,
        Local,
    }
}
