/*
 * Builds and owns the loaded models' scene graph and a lookup of its nodes by Pid. Models are
 * parented under a model root, which sits under a scalar root whose local scale applies the
 * current scale mode to all models together. Reinitialize rebuilds the Pid tree in three steps. It
 * prepares each loaded root by renaming duplicate siblings and removing Animators, then parents
 * it. It then walks the root's interactive transforms, giving each node an Id from the load
 * result's index and a slash-joined path of names. Lookups and the PidTransformData export read
 * that tree until the next Reinitialize or Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree;
using ModestTree.Util;
using UnityEngine;
using Zenject;
using Object = UnityEngine.Object;

namespace ModestTree.Mellevo.Explorer
{
    public class ModelManager : IDisposable
    {
        /// <summary>
        /// Every node built by Reinitialize, including the synthetic root with index -1 and an
        /// empty path; keys must be unique, which is why sibling names are made unique first.
        /// </summary>
        readonly Dictionary<Pid, PidHierarchyObject> _hierarchy = new Dictionary<Pid, PidHierarchyObject>();

        readonly GameObject _scalarRoot;
        readonly GameObject _modelRoot;

        /// <summary>
        /// Only FreeScale and LockedAtOne change the scalar root's scale in this class; other modes
        /// leave it as it is.
        /// </summary>
        ModelManager.ScalarModes _scalarMode;

        float _scale = 1.0f;
        Vector3 _scaleXYZ = Vector3.one;

        public GameObject ModelRoot
        {
            get
            {
                return _modelRoot;
            }
        }

        public GameObject ScalarRoot
        {
            get
            {
                return _scalarRoot;
            }
        }

        public ModelManager.ScalarModes ScalarMode
        {
            get
            {
                return _scalarMode;
            }
            // Switching to LockedAtOne shows a scale of one but keeps _scale, so switching back to
            // FreeScale restores the earlier scale.
            set
            {
                _scalarMode = value;

                switch (_scalarMode)
                {
                    case ModelManager.ScalarModes.FreeScale:
                        _scalarRoot.transform.localScale = _scale * _scaleXYZ;
                        break;
                    case ModelManager.ScalarModes.LockedAtOne:
                        _scalarRoot.transform.localScale = 1.0f * _scaleXYZ;
                        break;
                }
            }
        }

        public float Scale
        {
            get
            {
                // Reports 1 in LockedAtOne whatever _scale holds, which also makes ScaleVector
                // equal _scaleXYZ there.
                if (_scalarMode == ScalarModes.LockedAtOne)
                {
                    return 1.0f;
                }
                return _scale;
            }
            set
            {
                // Values below Mathf.Epsilon, such as 0 or -2, are raised to it, so the scalar
                // root never collapses to zero or mirrors.
                if (value < Mathf.Epsilon)
                {
                    value = Mathf.Epsilon;
                }

                // Outside FreeScale the value is dropped, not stored for later.
                if (ScalarMode == ScalarModes.FreeScale)
                {
                    _scale = value;
                    _scalarRoot.transform.localScale = ScaleVector;
                }
            }
        }

        public Vector3 ScaleVector
        {
            get
            {
                return Scale * _scaleXYZ;
            }
        }

        /// <summary>
        /// First value the dictionary yields; First throws InvalidOperationException when the
        /// dictionary is empty, as before Reinitialize or after Dispose.
        /// </summary>
        public ModelManager.PidHierarchyObject Root
        {
            get
            {
                return _hierarchy.Values.First();
            }
        }

        public ModelManager(
            IInstantiator instantiator)
        {
            _modelRoot = instantiator.CreateEmptyGameObject("Model Root");
            _scalarRoot = instantiator.CreateEmptyGameObject("Scalar Root");

            // Models go under the model root, so scaling the scalar root scales all of them
            // together.
            _modelRoot.transform.SetParent(_scalarRoot.transform);
        }

        public void Dispose()
        {
            Object.Destroy(_modelRoot);
            Object.Destroy(_scalarRoot);

            _hierarchy.Clear();
        }

        /// <summary>
        /// Keys are load results and values their indices, which become the Index of every Pid in
        /// that model; light probes are re-tetrahedralized once all models are in place.
        /// </summary>
        public void Reinitialize(Dictionary<ModelLoadResult, int> loadResults)
        {
            _hierarchy.Clear();

            var hierarchyRoot = new PidHierarchyObject(-1, string.Empty, _modelRoot.name, _modelRoot.transform, null);
            _hierarchy.Add(hierarchyRoot.Id, hierarchyRoot);

            foreach (var loaderRoot in loadResults)
            {
                // SetupModel runs before the hierarchy is built because paths are made from names
                // it may rename.
                SetupModel(loaderRoot.Key.RootObject);
                loaderRoot.Key.RootObject.transform.SetParent(_modelRoot.transform);

                InitializeHierarchyRoot(loaderRoot.Key, loaderRoot.Value, loaderRoot.Key.RootObject.transform, hierarchyRoot);
            }

            LightProbes.Tetrahedralize();
        }

        public PidHierarchyObject GetHierarchyObject(Pid id)
        {
            return _hierarchy.TryGetValue(id);
        }

        public bool HasHierarchyObject(Pid id)
        {
            return _hierarchy.ContainsKey(id);
        }

        /// <summary>
        /// Appends one entry per node without clearing the list, including the synthetic root.
        /// </summary>
        public void PopulatePidTransformData(List<PidTransformData> list)
        {
            foreach(var transform in _hierarchy.Values)
            {
                list.Add(new PidTransformData()
                    {
                        Id = transform.Id,
                        FullPath = transform.Path
                    });
            }
        }

        /// <summary>
        /// Negative scales are logged but the model still loads; skinned renderers keep updating
        /// offscreen, Animators are destroyed, and an Animation with playAutomatically false is
        /// added when the helper finds none.
        /// </summary>
        void SetupModel(GameObject root)
        {
            if (ValidateTransforms(root.transform))
            {
                Log.Error("Loaded model has negative scales. Colliders and other things may not work correctly! Please only use models with proper scales");
            }

            var skinnedRenderers = root.GetComponentsInChildren<SkinnedMeshRenderer>();
            foreach (var skinnedRenderer in skinnedRenderers)
            {
                skinnedRenderer.updateWhenOffscreen = true;
            }

            var animators = root.GetComponentsInChildren<Animator>();
            foreach(var animator in animators)
            {
                UnityEngine.Object.Destroy(animator);
            }

            var animation = UnityUtil.GetComponentsInChildrenBottomUp(root, false).OfType<Animation>().FirstOrDefault();
            if (animation == null)
            {
                var anim = root.AddComponent<Animation>();
                anim.playAutomatically = false;
            }

            MakeChildrenNamesUnique(root.transform);
        }

        /// <summary>
        /// A model's root node gets an empty path and a display name trimmed by
        /// GenerateSceneObjectDisplayName; its children start their paths from their own names.
        /// </summary>
        void InitializeHierarchyRoot(ModelLoadResult loaderResult, int index, Transform transform, PidHierarchyObject parent)
        {
            var parentPath = "";
            var name = GenerateSceneObjectDisplayName(transform.name);

            var hierarchyObject = new PidHierarchyObject(index, parentPath, name, transform, parent);
            _hierarchy.Add(hierarchyObject.Id, hierarchyObject);

            foreach (var child in transform.GetChildren())
            {
                // Only create hierarchyObjects for things that we will actually display in our scene (which are all ModelTransforms
                // that use mesh renderers, skinned mesh renderers, lwo/lwox.  This reduces clutter in our hierarchy, and removes
                // undisplayables such as empty transforms and light probes.
                if (loaderResult.InteractiveTransforms.Contains(child))
                {
                    // A child not in InteractiveTransforms is skipped together with its whole
                    // subtree, even if some of its descendants are interactive.
                    InitializeHierarchyChildrenRecursivly(loaderResult, parentPath, child, hierarchyObject);
                }
            }
        }

        /// <summary>
        /// Paths join names with '/'; for example, children "Body" and then "Arm" under a model
        /// root give paths "Body" and "Body/Arm". Every node of a model shares its Index, so the
        /// path alone tells them apart.
        /// </summary>
        void InitializeHierarchyChildrenRecursivly(ModelLoadResult loaderResult, string parentPath, Transform transform, PidHierarchyObject parent)
        {
            var path = "";
            var name = transform.name;

            if (string.IsNullOrEmpty(parentPath))
            {
                path = name;
            }
            else
            {
                path = parentPath + "/" + name;
            }

            var hierarchyObject = new PidHierarchyObject(parent.Index, path, name, transform, parent);
            _hierarchy.Add(hierarchyObject.Id, hierarchyObject);

            foreach (var child in transform.GetChildren())
            {
                if (loaderResult.InteractiveTransforms.Contains(child))
                {
                    InitializeHierarchyChildrenRecursivly(loaderResult, path, child, hierarchyObject);
                }
            }
        }

        /// <summary>
        /// Returns true as soon as any transform in the subtree has a negative localScale
        /// component, checking each node before its children.
        /// </summary>
        bool ValidateTransforms(Transform transform)
        {
            for (int i = 0; i < 3; ++i)
            {
                if (transform.localScale[i] < 0)
                {
                    return true;
                }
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
        /// Walks children from last to first so the first occurrence keeps the plain name,
        /// recounting after each rename; for example, three "Leg" become "Leg", "Leg1", "Leg2". It
        /// then recurses, so names are unique among siblings at every level.
        /// </summary>
        void MakeChildrenNamesUnique(Transform current)
        {
            var children = current.GetChildren().ToList();
            var count = 0;
            for (int i = children.Count - 1; i >= 0; i--)
            {
                count = children.Count(x => x.name == children[i].name);
                if (count > 1)
                {
                    // A suffix that a sibling already carries is skipped, e.g. "Arm", "Arm", "Arm1"
                    // become "Arm", "Arm2", "Arm1".
                    var suffix = count - 1;
                    while (children.Any(x => x.name == children[i].name + suffix))
                    {
                        suffix++;
                    }
                    children[i].name = children[i].name + suffix.ToString();
                }
                MakeChildrenNamesUnique(children[i]);
            }
        }

        /// <summary>
        /// Given an incoming string like "rootPath/name.unity"
        /// This function will disregard the rootPath, and take the only thing meaningful
        /// which is the "name.unity", placed into the display path in the SceneObject Displayer
        /// i.e. "name"
        /// </summary>
        public string GenerateSceneObjectDisplayName(string name)
        {
            // Conditional logic to only find the last '/' if it exists in the path.
            // (some models dont have root in path).

            int lastSlash = name.LastIndexOf('/');

            return (lastSlash >= 0 ? name.Substring(lastSlash + 1) : name).RemoveFromEnd(".unity", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Node of the Pid tree; constructing one with a parent registers it in the parent's
        /// Children, which stays null for leaves.
        /// </summary>
        public class PidHierarchyObject
        {
            public Pid Id;

            public int Index;
            public string Path;
            public string DisplayName;

            public Transform Transform;

            public PidHierarchyObject Parent;
            public List<PidHierarchyObject> Children;

            public PidHierarchyObject(int index, string path, string displayName, Transform transform, PidHierarchyObject parent)
            {
                Id = new Pid(index, path);
                Index = index;
                Path = path;
                DisplayName = displayName;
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
            /// Walks up the parent chain, so it is true when other is this node or any ancestor,
            /// such as the synthetic root for every node below it.
            /// </summary>
            public bool IsParentOrSelf(Pid other)
            {
                if (Id == other)
                {
                    return true;
                }

                return Parent != null && Parent.IsParentOrSelf(other);
            }
        };

        public enum ScalarModes
        {
            FreeScale,
            Locked,
            LockedAtOne,
            Delta,
            Position,
        }
    }
}
