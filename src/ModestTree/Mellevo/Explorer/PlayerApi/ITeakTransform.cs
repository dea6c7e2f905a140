/*
 * Declares the transform surface that scripts see: ITeakTransform wraps a Unity Transform with a
 * parent, local and global matrices, world and local pose, and a SetWorld call decorated for
 * gizmos. TeakSpaces names the six frames that TeakUtil.GetLocalToWorld resolves. TeakEventType
 * lists click and state enter/exit events, and ITeakVrController adds connection and trigger
 * state.
 */
using ModestTree.Dalrelor;
using UnityEngine;
using UnityEngine.UI;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
    public enum TeakEventType
    {
        OnClick,
        OnStateEnter,
        OnStateExit,
    }

    public interface ITeakTransform
    {
        [TeakIgnore]
        Transform UnityTransform { get; }

        [TeakIgnore]
        bool IsSelected { get; set; }

        ITeakTransform Parent { get; }
        Matrix4x4 LocalToGlobal { get; }
        Matrix4x4 GlobalToLocal { get; }

        Vector3 Position { get; set; }
        Quaternion Rotation { get; set; }
        Vector3 LocalPosition { get; set; }
        Quaternion LocalRotation { get; set; }

        [TeakAttribute("Decorator", "Gizmos")]
        void SetWorld(
            [TeakAttribute("Position")]Vector3 position,
            [TeakAttribute("Rotation")]Quaternion rotation);

        [TeakIgnore]
        void SubmitChange();
        void StartAnimation();
        void StopAnimation();
    }

    /// <summary>
    /// Absolute uses the bare frame, Delta adds the target's position only, and Relative adds
    /// position and rotation; Global versus Local picks the world or the parent frame.
    /// </summary>
    public enum TeakSpaces
    {
        GlobalAbsolute,
        GlobalDelta,
        GlobalRelative,
        LocalAbsolute,
        LocalDelta,
        LocalRelative,
    }

    public interface ITeakVrController : ITeakTransform
    {
        bool IsConnected { get; }
        bool IsTriggerDown { get; }
    }
}
