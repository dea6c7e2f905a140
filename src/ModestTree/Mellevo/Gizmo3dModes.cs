namespace ModestTree.Mellevo
{
    // This is the only server for gizmo modes
    // You can still be in no mode, which is what will happen with the exception of when
    // you are in focus mode (dragging the mouse on the 3dview to focus on a specific
    // mesh)
    public enum Gizmo3dModes
    {
        None,
        Collider,
        PivotPoint,
        Camera,
        Light,
        Translate,
        Rotate,
        Scale,
    }
}
