using ModestTree.Util;

namespace ModestTree.Dalrelor
{
	public interface IMgListRowView
	{
		/// <summary>
		/// Internal, so only this assembly can redirect the view's control events.
		/// </summary>
		internal IMgControlEvents ForwardEventsTo { get; set; }
		[System.Obsolete("Use GetView<T> instead")]
		IUiRegistry Registry { get; }
		IMgControl Root { get; }
		/// <summary>
		/// The row's label text; null when the row has none.
		/// </summary>
		IMgText Label { get; }
		/// <summary>
		/// The setter is internal, so only this assembly attaches a model.
		/// </summary>
		IMgListRowModel Model { get; internal set; }
		T GetView<T>() where T : UiView;
	}
}
