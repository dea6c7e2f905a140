using UnityEngine;

using ModestTree.Teak.Engine;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
	public static class TeakPivot
	{
		static ITeakTransform CreateGlobalPivot(
			ITeakTransform target, Vector3 position, Quaternion rotation)
		{
			// Each offset is stored in the pivot's frame so that Apply can rebuild it with the
			// current pivot rotation. For example, with the pivot at (1,0,0) turned 90° about Y
			// and a target at (1,0,1), the difference (0,0,1) becomes the offset (-1,0,0), and
			// Apply turns that back into (1,0,1).
			var inverse = Quaternion.Inverse(rotation);
			var item = new GlobalPivotImpl.Item
			{
				Target = target,
				OffsetPosition = inverse * (target.Position - position),
				OffsetRotation = inverse * target.Rotation,
			};

			return new GlobalPivotImpl(position, rotation, new[] { item });
		}

		[TeakAttribute("Decorator", "Gizmos")]
		[TeakHint(
			"LocalToWorld",
			"TeakUtil.GetLocalToWorld(target, space)")]
        public static ITeakTransform CreateSingle(

			ITeakTransform target,

			[TeakAttribute("GizmoRefreshRequired")]
			[TeakHint(
				"Default", 
				"TeakSpaces.GlobalRelative")]
			TeakSpaces space,

			[TeakAttribute("Position")]
			[TeakHint(
				"Default", 
				"TeakUtil.GetDefaultPosition(target, space)")]
			Vector3 position,

			[TeakAttribute("Rotation")]
			[TeakHint(
				"Default", 
				"TeakUtil.GetDefaultRotation(target, space)")]
			Quaternion rotation)
		{
			// extra rotation pivot for individual world transform
			var localToWorld = TeakUtil.GetLocalToWorld(target, space);

			// The position and rotation arrive in the space chosen by `space` and are turned into
			// world values here, because the pivot always works in global terms.
			position = localToWorld.MultiplyPoint(position);
			rotation = localToWorld.rotation * TeakUtil.ValidateQuaternion(rotation);

		    return CreateGlobalPivot(target, position, rotation);
        }

		[TeakAttribute("Decorator", "Gizmos")]
		public static ITeakTransform CreateGroup(

			ITeakTransform[] targets,

			[TeakAttribute("Position")]
			[TeakHint(
				"Default", 
				"TeakUtil.GetAverageGlobalPosition(targets)")]
			Vector3 position,

			[TeakAttribute("Rotation")]
			[TeakHint(
				"Default", 
				"Quaternion.identity")]
			Quaternion rotation)
		{
			// This uses the same offset rule as CreateGlobalPivot, applied to each target against
			// one shared pivot.
			var inverse = Quaternion.Inverse(rotation);
			var items = new GlobalPivotImpl.Item[targets.Length];
			for (int n = 0; n < targets.Length; n++)
			{
				var target = targets[n];
				items[n] = new GlobalPivotImpl.Item
				{
					Target = target,
					OffsetPosition = inverse * (target.Position - position),
					OffsetRotation = inverse * target.Rotation,
				};
			}

			return new GlobalPivotImpl(position, rotation, items);
		}

		[TeakIgnoreAttribute]
		public class GlobalPivotImpl: ITeakTransform, ITeakRestorable
		{
			public class Item
			{
				public ITeakTransform Target;
				public Vector3 OffsetPosition;
				public Quaternion OffsetRotation;
			}

			private Vector3 _position;
			private Quaternion _rotation;
			Item[] _items;

			public GlobalPivotImpl(Vector3 position, Quaternion rotation, Item[] items)
			{
				_position = position;
				_rotation = rotation;
				_items = items;
			}

			/// <summary>
			/// The pivot has no Unity object of its own, so it reports the first target's object.
			/// </summary>
			public Transform UnityTransform { get { return _items[0].Target.UnityTransform; } }
			public ITeakTransform Parent { get { return TeakStaticHelper.Instance.TeakScene; } }
			public Matrix4x4 LocalToGlobal { get { return Matrix4x4.TRS(_position, _rotation, Vector3.one); } }
			public Matrix4x4 GlobalToLocal { get { return LocalToGlobal.inverse; } }

			public Vector3 Position
			{
				get { return _position; }
				set
				{
					_position = value;
					Apply();
				}
			}

			public Quaternion Rotation
			{
				get { return _rotation; }
				set
				{
					_rotation = value;
					Apply();
				}
			}

			/// <summary>
			/// The local pose and the global pose are the same values here, and setting either one
			/// moves the targets through Apply.
			/// </summary>
			public Vector3 LocalPosition
			{
				get { return Position; }
				set { Position = value; }
			}

			public Quaternion LocalRotation
			{
				get { return Rotation; }
				set { Rotation = value; }
			}

			[TeakIgnore]
			public bool IsSelected
			{
				get
				{
					// This returns true if any target is selected, while the setter changes every
					// target.
					foreach (var item in _items)
					{
						if (item.Target.IsSelected) return true;
					}
					return false;
				}
				set
				{
					foreach (var item in _items)
					{
						item.Target.IsSelected = value;
					}
				}
			}

			/// <summary>
			/// Both values are set before one Apply, so the targets never pass through a
			/// half-updated pose.
			/// </summary>
			public void SetWorld(

				[TeakAttribute("Position")]
				Vector3 position,

				[TeakAttribute("Rotation")]
				Quaternion rotation)
			{
				_position = position;
				_rotation = rotation;
				Apply();
			}

			/// <summary>
			/// The offsets are fixed when the pivot is created, so a target moved by other code is
			/// snapped back into its layout on the next Apply.
			/// </summary>
			void Apply()
			{
				foreach (var item in _items)
				{
					item.Target.Position = _position + _rotation * item.OffsetPosition;
					item.Target.Rotation = _rotation * item.OffsetRotation;
				}
			}

			public void SaveState(TeakStateBuffer buffer)
			{
				buffer.Write(_position);
				buffer.Write(_rotation);
			}

			/// <summary>
			/// Only the pivot's own fields are restored, and Apply is not called, so the targets
			/// stay where they are until the next position or rotation change.
			/// </summary>
			public void RestoreState(TeakStateBuffer buffer)
			{
				_position = buffer.ReadVector3();
				_rotation = buffer.ReadQuaternion();
			}

			[TeakIgnore]
			public void SubmitChange()
			{
				foreach (var item in _items)
				{
					item.Target.SubmitChange();
				}
			}

			public void StartAnimation()
			{
				foreach (var item in _items)
				{
					item.Target.StartAnimation();
				}
			}

			public void StopAnimation()
			{
				foreach (var item in _items)
				{
					item.Target.StopAnimation();
				}
			}
		}
	}
}
