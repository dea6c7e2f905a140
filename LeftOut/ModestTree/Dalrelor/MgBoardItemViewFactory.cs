/*
 * Adapts the generic item view factory to the board: views are spawned under the board's content
 * panel from a UI prefab factory, and each board call forwards to the matching row-view method of
 * the base class.
 */
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Dalrelor
{
	public class MgBoardItemViewFactory : MgItemViewFactory<MgBoardItemView>, IMgBoardItemViewFactory
	{
		public MgBoardItemViewFactory(IMgBoard list, IUiPrefabFactory uiFactory)
			: base(uiFactory, list.ContentPanel.transform)
		{
		}

		public MgBoardItemView SpawnItemView()
		{
			return SpawnRowView();
		}

		public void DespawnItemView(MgBoardItemView view)
		{
			DespawnRowView(view);
		}

		public float GetItemViewHeight()
		{
			return GetRowViewHeight();
		}

		public float GetItemViewWidth()
		{
			return GetRowViewWidth();
		}
	}
}
