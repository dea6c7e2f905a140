/*
 * Contract for spawning and returning list row views and reporting their size.
 */
using System;

namespace ModestTree.Dalrelor
{
	public interface IMgListRowViewFactory : IDisposable
	{
		IMgListRowView SpawnRowView();
		void DespawnRowView(IMgListRowView view);
		float GetRowViewWidth();
		float GetRowViewHeight();
	}
}
