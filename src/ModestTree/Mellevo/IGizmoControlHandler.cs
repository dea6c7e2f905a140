/*
 * Minimal gizmo control handler contract with per-frame Update and Despawn.
 */
namespace ModestTree.Mellevo
{
    public interface IGizmoControlHandler
    {
        void Despawn();
        void Update();
    }
}
