/*
 * Snapshots a model hierarchy and hands out per-transform expanders for an exploded view.
 * Reinitialize walks the model manager's root tree, records each node's initial transform data
 * under its id, and captures the model's overall bounds. GetModelExpander then builds an expander
 * from those snapshots plus the current method and axis mask. The dirty flag is raised whenever
 * either of those changes or the snapshot is rebuilt, and callers clear it themselves.
 */
using System;
using System.Collections.Generic;
using ModestTree.Util;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using Zenject;
using Component = UnityEngine.Component;
using Object = System.Object;

namespace ModestTree.Mellevo.Explorer
{
	public class ModelExpanderController
	{
		private readonly ModelManager _modelManager;
		/// <summary>
		/// Filled only by Reinitialize; lookups in GetModelExpander depend on it.
		/// </summary>
		private readonly Dictionary<Pid, TransformData> _transforms = new Dictionary<Pid, TransformData>();
		private readonly Settings _settings;
		private ExpandData.ExpansionMethods _method;
		private Vector3 _expandCullAxis;
		/// <summary>
		/// Set on method, cull-axis or expand point changes and after Reinitialize. Only the flag is
		/// kept here; callers read and clear it.
		/// </summary>
		private bool _transformCacheDirty = true;
		private Bounds _initialBounds;

		public ExpandData.ExpansionMethods Method
		{
			get { return _method; }
			set
			{
				// Setting the same method again leaves the dirty flag untouched.
				if (value != _method)
				{
					_method = value;
					_transformCacheDirty = true;
				}
			}
		}

		public Vector3 ExpandCullAxis
		{
			get { return _expandCullAxis; }
			set
			{
				if (!value.Equals(_expandCullAxis))
				{
					_expandCullAxis = value;
					_transformCacheDirty = true;
				}
			}
		}

		public bool TransformCacheDirty
		{
			get { return _transformCacheDirty; }
			set
			{
				_transformCacheDirty = value;
			}
		}

		[Inject]
		public ModelExpanderController(ModelManager modelManager, Settings settings)
		{
			_modelManager = modelManager;
			_settings = settings;
		}
		
		/// <summary>
		/// Must run before GetModelExpander, and again whenever the hierarchy changes, since the
		/// snapshot is not refreshed otherwise.
		/// </summary>
		public void Reinitialize()
		{
			_transforms.Clear();
            var root = _modelManager.Root;
            // The root gets a null parent, so it becomes the top of the TransformData chain.
            GenerateTransformDataRecursivly(root, null);
            _initialBounds = root.Transform.gameObject.GetHierarchyBounds();
            _transformCacheDirty = true;
		}

        private void GenerateTransformDataRecursivly(ModelManager.PidHierarchyObject hierarchyObject, TransformData parentData)
        {
            var data = new TransformData(hierarchyObject.Transform, parentData);
			// A repeated id throws from Dictionary.Add, so every id in the hierarchy must be
			// unique.
			_transforms.Add(hierarchyObject.Id, data);
            if (hierarchyObject.Children != null)
            {
                for (int i = 0; i < hierarchyObject.Children.Count; i++)
                {
                    GenerateTransformDataRecursivly(hierarchyObject.Children[i], data);
                }
            }
        }

        /// <summary>
        /// Both ids must exist in the snapshot, or the indexer throws. The method and axis mask are
        /// copied at call time, so changing them later does not affect an expander already handed
        /// out.
        /// </summary>
        public ModelExpander GetModelExpander(Pid transformId, Pid rootTransformId, Vector3 expandPoint)
		{
            var rootData = _transforms[rootTransformId];

			var expander = new ModelExpander(_transforms[transformId], rootData, _settings, expandPoint, _expandCullAxis, _method, _initialBounds);
			expander.SetTransformCache();
			return expander;
		}

		/// <summary>
		/// Records a transform's state at construction, so expanders measure from where parts
		/// started, not from where they are now.
		/// </summary>
		public class TransformData
		{
			public Transform Transform { get; private set; }
			public TransformData Parent { get; private set; }
			public Vector3 InitialPosition { get; private set; }
			public Quaternion InitialLocalRotation { get; private set; }
            public Vector3 RendererCenter { get; private set; }
			public Matrix4x4 InitialGlobalToLocalMatrix { get; private set; }

			public TransformData(Transform transform, TransformData parent)
			{
				Transform = transform;

				Parent = parent;
				InitialPosition = Transform.localPosition;
				InitialLocalRotation = Transform.localRotation;
				if (parent != null)
				{
					// Converts world-space values into the parent's space, where the position lives.
					InitialGlobalToLocalMatrix = parent.Transform.worldToLocalMatrix;
				}
				else
				{
					// For the root, the transform's real scene parent is used when there is one;
					// otherwise identity is used.
					InitialGlobalToLocalMatrix = Transform.parent != null ? Transform.parent.worldToLocalMatrix : Matrix4x4.identity;
				}

				var renderer = Transform.GetComponent<Renderer>();
				// Without a renderer, the local position stands in for the center.
				RendererCenter = renderer != null ?
					renderer.bounds.center :
					InitialPosition;
			}

			/// <summary>
			/// A null argument counts as an ancestor. The node itself does not count, only its
			/// parents up the chain.
			/// </summary>
			public bool HasAsParent(TransformData data)
			{
				if (data == null)
				{
					return true;
				}
				var iter = Parent;
				while (iter != null)
				{
					if (iter == data)
					{
						return true;
					}
					iter = iter.Parent;
				}

				return false;
			}

			/// <summary>
			/// Yields the nearest parent first, then walks up recursively to the top.
			/// </summary>
			public IEnumerable<TransformData> Parents
			{
				get
				{
					if (Parent != null)
					{
						yield return Parent;
						foreach (var data in Parent.Parents)
						{
							yield return data;
						}
					}
				}
			}


		}

		[Serializable]
		public class Settings
		{
			public float MaxDistance;
			public bool NormalizeExpansion;
		}
	}
}
