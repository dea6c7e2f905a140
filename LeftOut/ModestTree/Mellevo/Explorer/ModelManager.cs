/*
 * Prepares a freshly loaded model and builds a lookup of its interactive transforms by path id.
 * Reinitialize drops earlier state, runs SetupModel on the root, which checks for negative scales,
 * keeps skinned meshes updating offscreen, removes Animator components, adds an Animation
 * component if none exists and renames duplicate siblings, then builds the hierarchy.
 * InitializeHierarchy walks down from the root and follows only children listed as interactive, so
 * a non-interactive child cuts off its whole subtree. Names are made unique before the hierarchy
 * is built, since the keys come from those names and Dictionary.Add throws on a repeated key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree.Mellevo;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    // Manages loaded 3D models - validates their transforms and prepares them for use.
    // Also sets up a hierarchy of the interactive transforms that can be looked up by their path id.
    public class ModelManager : IDisposable
    {
        /// <summary>
        /// One entry per node created by InitializeHierarchy; emptied on Dispose and on each
        /// Reinitialize.
        /// </summary>
        private readonly Dictionary<Pid, PidHierarchyObject> _hierarchy = new Dictionary<Pid, PidHierarchyObject>();
        /// <summary>
        /// The first node added, which is the model's root transform with an empty path.
        /// </summary>
        private PidHierarchyObject _root;

        public void Dispose()
        {
            _hierarchy.Clear();
            _root = null;
        }

        public void Reinitialize(ModelLoadResult loadResult)
        {
            _hierarchy.Clear();
            _root = null;

            SetupModel(loadResult.RootObject);
            InitializeHierarchy(loadResult, "", loadResult.RootObject.transform, null);
        }

        public PidHierarchyObject GetHierarchyObject(Pid id)
        {
            return _hierarchy.TryGetValue(id);
        }

        public PidHierarchyObject GetRootObject()
        {
            return _root;
        }

        private void SetupModel(GameObject root)
        {
            // Validation
            if (ValidateTransforms(root.transform))
            {
                Log.Error("Loaded model has negative scales. Colliders and other things may not work correctly! Please only use models with proper scales");
            }

            // Modifications
            SkinnedMeshRenderer[] updateMeshRenderers = root.GetComponentsInChildren<SkinnedMeshRenderer>();

            foreach (SkinnedMeshRenderer skinMesh in updateMeshRenderers)
            {
                // Keeps skinned mesh bounds updated while the mesh is off screen.
                skinMesh.updateWhenOffscreen = true;
            }

            // Remove Animator components
            var animators = root.GetComponentsInChildren<Animator>();
            foreach (Animator animator in animators)
            {
                UnityEngine.Object.Destroy(animator);
            }

            // Add an Animation component to the root if the model has none
            if (root.GetComponentsInChildrenBottomUp(false).OfType<Animation>().FirstOrDefault() == null)
            {
                var rootAnimation = root.AddComponent<Animation>();
                rootAnimation.playAutomatically = false;
            }

            MakeChildrenNamesUnique(root.transform);
        }

        /// <summary>
        /// Paths join transform names with "/", leaving out the root: the root is "", its child
        /// "Arm" is "Arm", and a grandchild "Hand" is "Arm/Hand".
        /// </summary>
        private void InitializeHierarchy(ModelLoadResult loaderResult, string parentPath, Transform transform, PidHierarchyObject parent)
        {
            var ownPath =
                parent == null
                ? ""
                : (string.IsNullOrEmpty(parentPath) ? transform.name : parentPath + "/" + transform.name);

            var transformChildren = transform.GetChildren();

            PidHierarchyObject obj = new PidHierarchyObject(
                new Pid(0, ownPath),
                transform,
                parent);

            _hierarchy.Add(obj.Id, obj);

            if (_root == null)
            {
                _root = obj;
            }

            foreach (Transform child in transformChildren)
            {
                // A child that is not interactive is skipped together with all its descendants.
                if (loaderResult.InteractiveTransforms.Contains(child))
                {
                    InitializeHierarchy(loaderResult, ownPath, child, obj);
                }
            }
        }

        // A node in our object graph
        public class PidHierarchyObject
        {
            public Pid Id;
            public Transform Transform;
            public PidHierarchyObject Parent;
            public List<PidHierarchyObject> Children;

            public PidHierarchyObject(Pid id, Transform transform, PidHierarchyObject parent)
            {
                Id = id;
                Transform = transform;
                Parent = parent;

                if (Parent != null)
                {
                    Parent.AddChild(this);
                }
            }

            public void AddChild(PidHierarchyObject child)
            {
                if (Children == null)
                {
                    Children = new List<PidHierarchyObject>();
                }

                Children.Add(child);
            }

            /// <summary>
            /// Walks up the parent chain comparing ids, so it is true when other is this node or
            /// any of its ancestors.
            /// </summary>
            public bool IsParentOrSelf(Pid other)
            {
                if (Id == other)
                {
                    return true;
                }
                return Parent != null && Parent.IsParentOrSelf(other);
            }
        }

        /// <summary>
        /// Depth-first search that returns true at the first transform with any negative scale
        /// component.
        /// </summary>
        private bool ValidateTransforms(Transform transform)
        {
            if (transform.localScale.x < 0
                || transform.localScale.y < 0
                || transform.localScale.z < 0)
            {
                return true;
            }

            foreach (var child in transform.GetChildren())
            {
                if (ValidateTransforms(child))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Walks the children from last to first; a name shared by n siblings is renamed to its
        /// name plus n-1, raised until unused. Three "Leg" children become "Leg", "Leg1", "Leg2":
        /// the last gets suffix 2, the middle 1, and the first keeps its name since it is then
        /// unique.
        /// </summary>
        private void MakeChildrenNamesUnique(Transform current)
        {
            List<Transform> children = current.GetChildren().ToList();
            int duplicates = 0;

            for (int i = children.Count - 1; i >= 0; i--)
            {
                duplicates = children.Count(x => x.name == children[i].name);

                if (duplicates > 1)
                {
                    int suffix = duplicates - 1;
                    string baseName = children[i].name;
                    while (children.Any(x => x.name == baseName + suffix))
                    {
                        suffix++;
                    }
                    children[i].name = baseName + suffix;
                }

                // Recurses so names are made unique at every level of the model.
                MakeChildrenNamesUnique(children[i]);
            }
        }
    }

}
