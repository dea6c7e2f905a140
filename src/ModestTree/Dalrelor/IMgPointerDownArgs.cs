/*
 * Pointer-down arguments that can also mark the event as used for a drag.
 */
namespace ModestTree.Dalrelor
{
	public interface IMgPointerDownArgs : IMgPointerEventArgs, IMgEventUsage
	{
		void UseForDrag(object dragData);
	}
}
