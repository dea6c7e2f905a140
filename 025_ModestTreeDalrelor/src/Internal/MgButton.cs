using ModestTree.Dalrelor.Internal;
using System;
using ModestTree.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using ModestTree;
using ModestTree.Dalrelor.Unity;
using Zenject;

namespace ModestTree.Dalrelor
{
	[RequireComponent(typeof(RectTransform))]
	[RequireComponent(typeof(MgUnityInputDispatcher))]
	[AddComponentMenu("MGUI/Mg Button", 35)]
	public class MgButton
		: global::ModestTree.Dalrelor.Unity.Button
		, IMgButton
	{
		public MgButton()
		{
			HoverCursor = CursorManager.CursorTypes.Pointer;
		}

		/// <summary>
		/// Marking the event used stops the press from also being handled elsewhere as the same
		/// pointer event.
		/// </summary>
		public override void OnPointerDown(PointerEventData eventData)
		{
			base.OnPointerDown(eventData);
			eventData.Use();
		}

		MgMonoControl _monoControl;

		/// <summary>
		/// The control that the input manager raises this button's mouse and drag events on, and
		/// that keeps its tags: an MgMonoControl on the same object, added on first ask.
		/// </summary>
		public MgMonoControl MonoControl
			=> _monoControl != null ? _monoControl : (_monoControl = gameObject.GetOrAddComp<MgMonoControl>());

		public MgCanvas MgCanvas => GetComponentInParent<MgCanvas>();

		public void AddTag(object key, object value)
		{
			MonoControl.AddTag(key, value);
		}

		public void RemoveTag(object key)
		{
			MonoControl.RemoveTag(key);
		}

		// The mouse and drag events of the control beside it, which the input manager raises.
		public event Action<MgMouseClickArgs> MouseClick { add => MonoControl.MouseClick += value; remove => MonoControl.MouseClick -= value; }
		public event Action<MgMouseClickArgs> MouseDoubleClick { add => MonoControl.MouseDoubleClick += value; remove => MonoControl.MouseDoubleClick -= value; }
		public event Action<MgDragStartArgs> DragSourceStart { add => MonoControl.DragSourceStart += value; remove => MonoControl.DragSourceStart -= value; }
		public event Action<MgDragEndArgs> DragSourceEnd { add => MonoControl.DragSourceEnd += value; remove => MonoControl.DragSourceEnd -= value; }
		public event Action<MgDragEnterArgs> DragDestEnter { add => MonoControl.DragDestEnter += value; remove => MonoControl.DragDestEnter -= value; }
		public event Action<MgDragTickArgs> DragDestTick { add => MonoControl.DragDestTick += value; remove => MonoControl.DragDestTick -= value; }
		public event Action<MgDragExitArgs> DragDestExit { add => MonoControl.DragDestExit += value; remove => MonoControl.DragDestExit -= value; }
		public event Action<MgDragDropArgs> DragDestDrop { add => MonoControl.DragDestDrop += value; remove => MonoControl.DragDestDrop -= value; }
	}
	
	public static class MgButtonExtensions
	{
		/// <summary>
		/// Only left, right and middle are mapped; any other value throws.
		/// </summary>
		public static MouseButtons ToMgui(this PointerEventData.InputButton source)
		{
			switch (source)
			{
				case PointerEventData.InputButton.Left:
					return MouseButtons.Left;
				case PointerEventData.InputButton.Right:
					return MouseButtons.Right;
				case PointerEventData.InputButton.Middle:
					return MouseButtons.Middle;
				default:
					throw new ArgumentOutOfRangeException($"{nameof(source)} = {source}");
			}
		}
	}
}
