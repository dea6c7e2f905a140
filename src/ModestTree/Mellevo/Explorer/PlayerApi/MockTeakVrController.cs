/*
 * Implements ITeakVrController with fixed, inert values. It reports disconnected, trigger up and
 * not selected, sits at the origin with identity rotation and identity matrices, and has no Unity
 * transform. Every setter, and SetWorld, throws NotSupportedException, while SubmitChange,
 * StartAnimation and StopAnimation do nothing. Callers can read it freely but cannot move or
 * select it.
 */
using System;
using UnityEngine;
using ModestTree;
using ModestTree.Mellevo;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
    /// <summary>
    /// Stand-in for a Vive Teak controller object. Keeps the same interface as a Vive Teak controller object but does
    /// nothing/has no members with actual values.
    /// </summary>
    public class MockTeakVrController : ITeakVrController
    {
        public bool IsConnected
        {
            get
            {
                return false;
            }
        }

        public bool IsTriggerDown
        {
            get
            {
                return false;
            }
        }

        public bool IsSelected
        {
            get
            {
                return false;
            }
            set
            {
                throw new System.NotSupportedException();
            }
        }

        // Inherits from ITeakTransform
        public Transform UnityTransform
        {
            get
            {
                // There is no Unity transform here, so code reaching through UnityTransform must
                // handle null.
                return null;
            }
        }

        public ITeakTransform Parent
        {
            get
            {
                // The parent is the shared scene from TeakStaticHelper.Instance, so reading Parent
                // needs that instance to be set up.
                return TeakStaticHelper.Instance.TeakScene;
            }
        }

        public Matrix4x4 LocalToGlobal
        {
            get
            {
                // Identity matrices in both directions mean local and global coordinates coincide,
                // matching the zero position and identity rotation.
                return Matrix4x4.identity;
            }
        }

        public Matrix4x4 GlobalToLocal
        {
            get
            {
                return Matrix4x4.identity;
            }
        }

        public Vector3 Position
        {
            get
            {
                return Vector3.zero;
            }
            set
            {
                throw new System.NotSupportedException();
            }
        }

        public Quaternion Rotation
        {
            get
            {
                return Quaternion.identity;
            }
            set
            {
                throw new System.NotSupportedException();
            }
        }

        public Vector3 LocalPosition
        {
            get
            {
                return Vector3.zero;
            }
            set
            {
                throw new System.NotSupportedException();
            }
        }

        public Quaternion LocalRotation
        {
            get
            {
                return Quaternion.identity;
            }
            set
            {
                throw new System.NotSupportedException();
            }
        }

        public void SetWorld([TeakAttribute("Position")] Vector3 position, [TeakAttribute("Rotation")] Quaternion rotation)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Does nothing, since no state on this object can change.
        /// </summary>
        public void SubmitChange()
        {
        }

        public void StartAnimation()
        {
        }

        public void StopAnimation()
        {
        }
    }
}
