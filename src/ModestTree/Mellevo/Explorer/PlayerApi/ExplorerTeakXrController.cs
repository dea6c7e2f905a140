/*
 * Wraps a controller Transform as a read-only Teak transform. Every pose getter reads the live
 * Unity transform, and every setter, including SetWorld, throws NotSupportedException. Subclasses
 * only supply connection and trigger state.
 */
using UnityEngine;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
	public abstract class ExplorerTeakXrController : ITeakVrController, ITeakTransform
	{
		readonly Transform _vrController;

		protected ExplorerTeakXrController(Transform vrController)
		{
			_vrController = vrController;
		}

		public abstract bool IsConnected { get; }
		public abstract bool IsTriggerDown { get; }

		/// <summary>
		/// Gives the world position; LocalPosition returns the same value.
		/// </summary>
		public Vector3 Position
		{
			get => _vrController.transform.position;
			set => throw new System.NotSupportedException();
		}

		public Quaternion Rotation
		{
			get => _vrController.transform.rotation;
			set => throw new System.NotSupportedException();
		}

		public Transform UnityTransform => _vrController.transform;

		/// <summary>
		/// The parent is always the Teak scene, and both matrices below are identity, so local and
		/// global coordinates coincide.
		/// </summary>
		public ITeakTransform Parent => TeakStaticHelper.Instance.TeakScene;

		public Matrix4x4 LocalToGlobal => Matrix4x4.identity;

		public Matrix4x4 GlobalToLocal => Matrix4x4.identity;

		public Vector3 LocalPosition
		{
			get => _vrController.transform.position;
			set => throw new System.NotSupportedException();
		}

		public Quaternion LocalRotation
		{
			get => _vrController.transform.rotation;
			set => throw new System.NotSupportedException();
		}

		/// <summary>
		/// A controller never reports itself as selected.
		/// </summary>
		public bool IsSelected
		{
			get => false;
			set => throw new System.NotSupportedException();
		}

		public void SetWorld(
			[TeakAttribute("Position")]
			Vector3 position,
			[TeakAttribute("Rotation")]
			Quaternion rotation)
		{
			throw new System.NotSupportedException();
		}

		/// <summary>
		/// These are empty so that callers that submit changes or drive animation on any transform
		/// can include controllers without failing.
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
