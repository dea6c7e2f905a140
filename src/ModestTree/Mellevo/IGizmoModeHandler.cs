namespace ModestTree.Mellevo
{
    // Exists for each Gizmo3dMode
    // These track continuous updates for the current mode, like update size with camera FOV
    public interface IGizmoModeHandler
    {
        void Update();
        void Despawn();
    }
}
