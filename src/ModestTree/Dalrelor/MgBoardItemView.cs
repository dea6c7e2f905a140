/*
 * View a board spawns for each item, with its control root marked by UiTagRoot.
 */
using ModestTree.Util;
using ModestTree.Util.Debugging;
using UniRx;
using UnityEngine;

namespace ModestTree.Dalrelor
{
	public class MgBoardItemView : UiView
	{
		[UiTagRoot]
		public MgControl Root;
	}
}
