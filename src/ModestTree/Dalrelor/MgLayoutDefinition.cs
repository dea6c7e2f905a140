using UnityEngine;

namespace ModestTree.Dalrelor
{
	/// <summary>
	/// Put on a child of a simple horizontal layout to give it its own size and the padding before
	/// it, in place of the layout's defaults.
	/// </summary>
	[DisallowMultipleComponent]
	public class MgLayoutDefinition : MonoBehaviour
	{
		public Vector2Int PaddingHorizontal = new Vector2Int(10, 10);
		public Vector2Int Size = new Vector2Int(100, 20);
	}
}
