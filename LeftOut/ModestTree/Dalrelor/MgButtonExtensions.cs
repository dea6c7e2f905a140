/*
 * Converts a Unity pointer event button to the Zenject.MouseButtons value of the same name; left,
 * right and middle map one to one, and any other value throws ArgumentOutOfRangeException.
 */
using System;
using UnityEngine.EventSystems;

namespace ModestTree.Dalrelor
{
	public static class MgButtonExtensions
	{
		public static Zenject.MouseButtons ToMgui(
			this PointerEventData.InputButton source)
		{
			switch(source)
			{
				case PointerEventData.InputButton.Left:
				{
					return Zenject.MouseButtons.Left;
				}
				case PointerEventData.InputButton.Right:
				{
					return Zenject.MouseButtons.Right;
				}
				case PointerEventData.InputButton.Middle:
				{
					return Zenject.MouseButtons.Middle;
				}
				default:
				{
					throw new ArgumentOutOfRangeException($"{nameof(source)} = {source}");
				}
			}
		}
	}
}
