/*
 * Moves one transform along a straight line for an exploded view of a model. The endpoints are
 * fixed once by SetTransformCache, from the chosen expansion method, the optional normalization,
 * the axis mask and the maximum distance. After that, GetValue and GetTransformData only
 * interpolate between them. Rotation stays at the initial local rotation.
 */
using ModestTree.Util;
using System;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
	public class ModelExpander
	{
		private Vector3 _minExpanded;
		private Vector3 _maxExpanded;
		private Vector3 _expandPoint;
		private Vector3 _expandCullAxis;
		private Bounds _initialBounds;
		private ExpandData.ExpansionMethods _method;
		private ModelExpanderController.Settings _settings;
		private ModelExpanderController.TransformData _rootData;
		private ModelExpanderController.TransformData _transformData;
		
		public ModelExpander(ModelExpanderController.TransformData transformData, ModelExpanderController.TransformData rootData,
			ModelExpanderController.Settings settings, Vector3 expandPoint, Vector3 expandCullAxis, ExpandData.ExpansionMethods method, Bounds initialBounds)
		{
			_transformData = transformData;
			_rootData = rootData;
			_settings = settings;
			_expandPoint = expandPoint;
			_expandCullAxis = expandCullAxis;
			_method = method;
			_initialBounds = initialBounds;
		}

		/// <summary>
		/// Must run before GetValue, or both endpoints stay at their default of zero. Example: the
		/// direction is (2,0,0), normalized to (1,0,0), masked by (1,0,1) to (1,0,0), then scaled
		/// by MaxDistance 5 to a world offset of (5,0,0). That offset is turned into local space
		/// and added to the initial local position.
		/// </summary>
		public void SetTransformCache()
		{
			// HasAsParent checks ancestors only, so the root itself and transforms outside the
			// root's subtree keep both endpoints at their start and never move.
			if (_transformData.HasAsParent(_rootData))
			{
				var direction = GetExpandDirection(_transformData, _rootData, _method, _expandPoint);
			
				if(_settings.NormalizeExpansion)
				{
					// Normalizing a near-zero direction yields zero, so a part sitting on the
					// reference point stays still.
					direction.Normalize();
				}

				direction = CullAxis(direction, _expandCullAxis);

				// The position is local; only the world-space offset is turned into local space.
				_minExpanded = _transformData.InitialPosition;
				_maxExpanded = _transformData.InitialPosition + _transformData.InitialGlobalToLocalMatrix.MultiplyVector(direction * _settings.MaxDistance);
			}
			else
			{
				_minExpanded = _transformData.InitialPosition;
				_maxExpanded = _transformData.InitialPosition;
			}
		}

		private Vector3 GetExpandDirection(ModelExpanderController.TransformData data, 
			ModelExpanderController.TransformData rootData, 
			ExpandData.ExpansionMethods method, 
			Vector3 expandPoint)
		{
			switch (method)
			{
				case ExpandData.ExpansionMethods.TransformToParentTransform:
				{
					// A transform with no parent has nothing to move away from, so it gets no
					// direction.
					if(data.Parent == null)
					{
						return Vector3.zero;
                    }
					return data.InitialPosition - data.Parent.InitialPosition;
				}
                case ExpandData.ExpansionMethods.RendererToParentRenderer:
				{
					if (data.Parent == null)
					{
						return Vector3.zero;
                    }
					return data.RendererCenter - data.Parent.RendererCenter;
				}
				case ExpandData.ExpansionMethods.RendererToCenterOfModel:
				{
					// The center of the whole model's bounds is captured once when the controller
					// was reinitialized.
					return data.RendererCenter - _initialBounds.center;
				}
				case ExpandData.ExpansionMethods.TransformToCenterOfModel:
				{
					return data.InitialPosition - _initialBounds.center;
				}
				case ExpandData.ExpansionMethods.RendererToRootTransform:
				{
					return data.RendererCenter - rootData.InitialPosition;
				}
				case ExpandData.ExpansionMethods.TransformToRootTransform:
				{
					return data.InitialPosition - rootData.InitialPosition;
				}
				case ExpandData.ExpansionMethods.RendererToPoint:
				{
					return data.RendererCenter - expandPoint;
				}
				case ExpandData.ExpansionMethods.TransformToPoint:
				{
					return data.InitialPosition - expandPoint;
				}
                
			}

			// Reached only for an enum value that no case above handles.
			throw Assert.CreateException("Unexpected expand method '{0}'", method);
		}

		private Vector3 CullAxis(Vector3 expandDirection, Vector3 axisCull)
		{
			// Multiplies each component separately: a zero in the mask removes motion along that
			// axis, and a one keeps it.
			expandDirection = Vector3.Scale(expandDirection, axisCull);
			return expandDirection;
		}

		public void GetTransformData(float percent, out Vector3 position, out Quaternion rotation)
		{
			position = GetValue(percent);
			rotation = _transformData.InitialLocalRotation;
		}

		public Vector3 GetValue(float percent)
		{
			// The value is not clamped, so 0 gives the start, 1 the full offset, 0.5 halfway, and
			// 2 twice the offset.
			return Vector3.LerpUnclamped(_minExpanded, _maxExpanded, percent);
		}
	}
}
