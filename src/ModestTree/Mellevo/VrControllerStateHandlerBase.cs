/*
 * Base for components that act on a controller state. Awake finds the VrControllerHandler above
 * the object, Attach subscribes to its connection stream and shows the icon, and Detach hides the
 * icon and flushes the subscriptions. Awake must run before Attach, because Attach reads
 * _controller.
 */
using System;
using ModestTree;
using UnityEngine;
using Zenject;
using ModestTree.Mellevo;
using UniRx;

namespace ModestTree.Mellevo
{
	[Serializable]
	public class VrControllerStateGameObject
	{
		public string State;
		public VrControllerStateHandlerBase StateObject;
	}

	public abstract class VrControllerStateHandlerBase : MonoBehaviour, IVrControllerStateHandler
	{
		[SerializeField]protected GameObject Icon;

		protected readonly DisposeGroup _disposeGroup = new DisposeGroup();

		[Inject]protected VrControllerStateManager _controllerStateManager;

		protected VrControllerHandler _controller;

		protected virtual void Awake()
		{
			_controller = GetComponentInParent<VrControllerHandler>();
			Assert.IsNotNull(_controller, "Can't Find Vr Controller Handler");
		}

		public virtual void Update()
		{
		}

		public virtual void Attach()
		{
			_controller.IsConnectedStream.Subscribe(IsConnectedChanged).AddTo(_disposeGroup);
			ToggleIcon(true);
		}

		public virtual void Detach()
		{
			ToggleIcon(false);
			_disposeGroup.Flush();
		}

		protected virtual void ToggleIcon(bool active)
		{
			if(Icon != null)
			{
				Icon.SetActive(active);
			}
		}

		/// <summary>
		/// On connect the icon is moved to the controller's icon attach point; a disconnect leaves
		/// it where it is.
		/// </summary>
		private void IsConnectedChanged(bool newValue)
		{
			if (newValue)
			{
				var iconAttach = _controller.GetAttachTransform(VrControllerAttachPoint.Icon);
				if (Icon != null)
				{
					Icon.transform.position = iconAttach.position;
					Icon.transform.rotation = iconAttach.rotation;
				}
			}
		}
	}
}
