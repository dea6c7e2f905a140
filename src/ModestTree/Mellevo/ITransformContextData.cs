using UnityEngine;
using UniRx;

namespace ModestTree.Mellevo
{
    // For working with position+rotation+scale values simultaneously, like in a Gizmo
    // Position is NOT 0,0,0 relative, but instead relative to its current parent's transform
    // This is to support complex parenting hierarchies
    public interface ITransformContextData
    {
        /// <summary>
        /// These setters apply to every object in the context at once.
        /// </summary>
        Vector3 Position { get; set; }
        Quaternion Rotation { get; set; }
        Vector3 Scale { get; set; }

        /// <summary>
        /// False when the selected objects have different values, so the single value shown is not
        /// shared by all of them.
        /// </summary>
        bool ArePositionsEqual { get; }
        bool AreRotationsEqual { get; }
        bool AreScalesEqual { get; }

        /// <summary>
        /// False when no value can be read, so the getter should not be relied on.
        /// </summary>
        bool CanGetPositionValue { get; }
        bool CanGetRotationValue { get; }
        bool CanGetScaleValue { get; }

        bool IsReadOnly { get; }

        IObservableRx<Unit> ValueChangeStream { get; }

        void Dispose();
        void Despawn();
        void RebuildGizmoData();
    }
}
