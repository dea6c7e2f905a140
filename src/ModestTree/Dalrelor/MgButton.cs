/*
 * A pointer-cursor button that marks pointer-down events as used after the base button handles
 * them, plus a mapping from Unity input buttons to MouseButtons.
 */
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

		public override void OnPointerDown(PointerEventData eventData)
		{
			base.OnPointerDown(eventData);
			// Marking the event as used lets handlers that check the used flag skip it.
			eventData.Use();
		}

		/// <summary>
		/// Looked up on every access, not cached; it is null when no parent has an MgCanvas.
		/// </summary>
		public MgCanvas MgCanvas => GetComponentInParent<MgCanvas>();
	}
	
	public static class MgButtonExtensions
	{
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
					// Any value outside Left, Right and Middle throws.
					throw new ArgumentOutOfRangeException($"{nameof(source)} = {source}");
			}
		}
	}
}
