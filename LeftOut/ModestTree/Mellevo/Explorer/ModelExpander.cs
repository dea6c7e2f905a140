/*
 * Computes exploded-view poses for a scene hierarchy. Reinitialize must run first. It walks the
 * root view tree and records each node's starting position, rotation and renderer center, keyed by
 * Pid, along with the bounds of the whole hierarchy. GetTransformSnapshot then looks up a node and
 * a root. A node that lies strictly below the root is pushed from its starting position along a
 * direction chosen by the expansion method, optionally normalized, masked per axis, and scaled by
 * percent × MaxDistance. Every other node gets its starting pose back, and rotation never changes.
 */
using System.Collections.Generic;
using Galmelia.Util;
using ModestTree.Util;
using ModestTree;
using Zenject;
using UnityEngine;
using System;

namespace ModestTree.Mellevo.Explorer
{
    public class ModelExpander
    {
        readonly SceneManager _sceneManager;
        readonly Settings _settings;

        /// <summary>
        /// Filled only by Reinitialize. Add throws on a repeated Id, so Ids must be unique across
        /// the tree.
        /// </summary>
        readonly Dictionary<Pid, TransformData> _transforms = new Dictionary<Pid, TransformData>();
        /// <summary>
        /// Bounds of the whole hierarchy, captured at Reinitialize; the equidistant methods expand
        /// away from its center.
        /// </summary>
        Bounds _initialBounds;

        [Inject]
        public ModelExpander(
            SceneManager sceneManager,
            Settings settings)
        {
            _sceneManager = sceneManager;
            _settings = settings;
        }

        public void Reinitialize()
        {
            // Clearing first is needed because Add would throw on the Ids recorded by the previous
            // build.
            _transforms.Clear();
            GenerateTransformDataRecursivly(_sceneManager.RootView.Value, null);

            _initialBounds = _sceneManager.RootView.Value.GameObject.GetHierarchyBounds();
        }

        void GenerateTransformDataRecursivly(SceneObjectView view, TransformData parentData)
        {
            // The view's current Position and Rotation become the starting pose. Recursion links
            // each node to its parent's data, so the Parent chain mirrors the Children tree, and
            // the root gets a null parent.
            var transformData = new TransformData(view.Transform, parentData, view.Position, view.Rotation);    
            _transforms.Add(view.Id, transformData);
            
            for (int i = 0; i < view.Children.Count; ++i)
            {
                GenerateTransformDataRecursivly(view.Children[i], transformData);
            }
        }

        public void GetTransformSnapshot(
            Pid transformId,
            Pid rootTransformId, 
            ExpandData.ExpansionMethods method,
            float percent,
            Vector3 axisCull,
            Vector3 expandPoint,
            out Vector3 position,
            out Quaternion rotation)
        {
            // Both Ids must have been recorded at the last Reinitialize, otherwise the dictionary
            // indexer throws.
            var rootData = _transforms[rootTransformId];
            var currentData = _transforms[transformId];
            
            GetTransformSnapshotInternal(currentData, rootData, method, percent, axisCull, expandPoint, out position, out rotation);
        }

        void GetTransformSnapshotInternal(
            TransformData currentData, 
            TransformData rootData, 
            ExpandData.ExpansionMethods method,
            float percent,
            Vector3 axisCull,
            Vector3 expandPoint,
            out Vector3 position,
            out Quaternion rotation)
        {
            // Ancestry is strict, because the walk starts at Parent. The chosen root is therefore
            // not its own ancestor and stays in place; only its descendants move.
            if (currentData.HasAsParent(rootData))
            {
                var expandDirection = GetExpandDirection(currentData, rootData, method, expandPoint);

                // Without normalization, nodes farther from the reference point move farther. For
                // example, direction (2,0,0) with percent 0.5 and MaxDistance 4 gives an offset of
                // (4,0,0); normalized it gives (2,0,0).
                if (_settings.NormalizeExpansion)
                {
                    expandDirection.Normalize();
                }

                // Normalizing happens before the mask, so a culled direction can end up shorter
                // than 1. A mask of (1,0,1) keeps horizontal movement and drops vertical movement.
                expandDirection = CullAxis(expandDirection, axisCull);

                // At percent 0 the node stays at its starting position.
                position = currentData.InitialPosition + expandDirection * percent * _settings.MaxDistance;
                rotation = currentData.InitialRotation;
            }
            else
            {
                position = currentData.InitialPosition;
                rotation = currentData.InitialRotation;
            }
        }

        Vector3 GetExpandDirection(TransformData data, TransformData rootData, ExpandData.ExpansionMethods method, Vector3 expandPoint)
        {
            // Pivot and Bounds measure from the immediate parent. The equidistant methods measure
            // from the hierarchy bounds center, the relative methods from the root's starting
            // position, and the point methods from expandPoint. Pivot variants use starting
            // positions, while Bounds variants use renderer centers.
            switch (method)
            {
                case ExpandData.ExpansionMethods.Pivot:
                {
                    if (data.Parent == null)
                    {
                        return Vector3.zero;
                    }

                    return data.InitialPosition - data.Parent.InitialPosition;
                }
                case ExpandData.ExpansionMethods.Bounds:
                {
                    if (data.Parent == null)
                    {
                        return Vector3.zero;
                    }

                    return data.RendererCenter - data.Parent.RendererCenter;
                }
                case ExpandData.ExpansionMethods.BoundsEquidistant:
                {
                    return data.RendererCenter - _initialBounds.center;
                }
                case ExpandData.ExpansionMethods.PivotEquidistant:
                {
                    return data.InitialPosition - _initialBounds.center;
                }
                case ExpandData.ExpansionMethods.BoundsRelative:
                {
                    return data.RendererCenter - rootData.InitialPosition;
                }
                case ExpandData.ExpansionMethods.PivotRelative:
                {
                    return data.InitialPosition - rootData.InitialPosition;
                }
                case ExpandData.ExpansionMethods.BoundsPoint:
                {
                    return data.RendererCenter - expandPoint;
                }
                case ExpandData.ExpansionMethods.PivotPoint:
                {
                    return data.InitialPosition - expandPoint;
                }
                default:
                {
                    throw Assert.CreateException("Unexpected expand method '{0}'", method);
                }
            }
        }

        Vector3 CullAxis(Vector3 expandDirection, Vector3 axisCull)
        {
            // Vector3.Scale multiplies each component separately, so each component of axisCull
            // acts as a per-axis weight.
            expandDirection = Vector3.Scale(expandDirection, axisCull);
                
            return expandDirection;
        }

        public class TransformData
        {
            public Transform Transform { get; private set; }
            public TransformData Parent { get; private set; }
            public Vector3 InitialPosition { get; private set; }
            public Quaternion InitialRotation { get; private set; }
            public Vector3 RendererCenter { get; private set; }

            public TransformData(Transform transform, TransformData parent, Vector3 position, Quaternion rotation)
            {
                Transform = transform;
                Parent = parent;
                InitialPosition = position;
                InitialRotation = rotation;

                // The renderer center is read once, at construction. A node without a Renderer
                // falls back to its starting position, so Bounds methods act like Pivot methods
                // for that node.
                var renderer = Transform.GetComponent<Renderer>();
                
                RendererCenter = renderer != null ? renderer.bounds.center : InitialPosition;
            }

            public bool HasAsParent(TransformData data)
            {
                // A null ancestor counts as matching every node.
                if (data == null)
                {
                    return true;
                }
                
                TransformData currentParent = Parent;

                while(currentParent != null)
                {
                    if (currentParent == data)
                    {
                        return true;
                    }

                    currentParent = currentParent.Parent;
                }

                return false;
            }

            /// <summary>
            /// Yields the parent, then the grandparent, and so on up to the top through nested
            /// iterators; the top node yields nothing.
            /// </summary>
            public IEnumerable<TransformData> Parents
            {
                get
                {
                    if (Parent == null)
                    {
                        yield break;
                    }

                    yield return Parent;

                    foreach(var transform in Parent.Parents)
                    {
                        yield return transform;
                    }
                }
            }
        }

        [Serializable]
        public class Settings
        {
            /// <summary>
            /// This is the offset length at percent 1 when the direction has unit length.
            /// </summary>
            public float MaxDistance;
            public bool NormalizeExpansion;
        }
    }
}
