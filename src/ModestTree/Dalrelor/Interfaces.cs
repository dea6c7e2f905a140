/*
 * Declares the contracts for a scrollable list control and the row models it holds. Each row model
 * knows its owning list, index, tags and layout rectangle, and carries visible, selected and
 * interactable flags. It gets its view from a row view factory, with streams reporting selection
 * changes and view attach and detach. The list adds, inserts and removes rows, optionally by tag,
 * and arranges them by layout and fixed row or column counts. It also scrolls and publishes
 * streams for row, view, scroll and layout changes.
 */
using System.Collections.Generic;
using ModestTree.Util;
using UnityEngine;
using UniRx;

namespace ModestTree.Dalrelor
{
	public interface IMgListRowModel : IDisposableCollector
	{
		IMgList Owner { get; }
		IMgListRowView View { get; }
		public IMgControlEvents Events { get; }
		MgTags Tags { get; }
		int Index { get; }
		bool IsVisible { get; set; }
		bool IsSelected { get; set; }
		bool IsInteractable { get; set; }
		/// <summary>
		/// Nullable, so this value can be left unset.
		/// </summary>
		float? OverrideLayoutHeight { get; set; }
		Rect Layout { get; }
		IObservableRx<bool> IsSelectedChangedStream { get; }
		IObservableRx<IMgListRowModel> ViewAttachedStream { get; }
		IObservableRx<IMgListRowModel> ViewDetachedStream { get; }
		IMgListRowViewFactory ViewFactory { get; set; }
		CompositeDisposable ViewDisposables { get; }
		MgListClippedStates IsClipped { get; }

		void ScrollToCenter();
	}

	public interface IMgList : IMgControl
	{
		IReadOnlyList<IMgListRowModel> Rows { get; }
		IEnumerable<IMgListRowModel> ActiveRows { get; }
		IEnumerable<IMgListRowModel> VisibleRows { get; }
		bool Scrollable { get; set; }
		IMgScrollbar VerticalScrollbar { get; set; }
		IMgScrollbar HorizontalScrollbar { get; set; }
		bool AutoHideVerticalScrollbar { get; set; }
		bool AutoHideHorizontalScrollbar { get; set; }
		bool HideVerticalScrollbar { get; set; }
		bool HideHorizontalScrollbar { get; set; }
		IMgControl ContentPanel { get; set; }
		MgListLayout ListLayout { get; set; }
		float LayoutTotalWidth { get; }
		float LayoutTotalHeight { get; }
		int FixedRowCount { get; set; }
		int FixedColumnCount { get; set; }
		/// <summary>
		/// Write-only: there is no getter to read the speed back.
		/// </summary>
		float ScrollSpeed { set; }
		/// <summary>
		/// A standard comparison delegate, returning negative, zero or positive to order two rows.
		/// </summary>
		System.Comparison<IMgListRowModel> SortFunction { get; set; }
		IMgListRowViewFactory RowViewFactory { get; set; }
		IMgListRowModel AddRow();
		IMgListRowModel AddRow<T>(T tag);
		void AddRows<T>(IEnumerable<T> tags);
		IMgListRowModel InsertRow<T>(int row, T tag);
		int RemoveRow<T>(T tag);
		void RemoveRows<T>(IEnumerable<T> tags);
		void ClearRows();
		void SetScroll(float value);
		void FocusListOnRow(IMgListRowModel givenRow);
		void FocusListOnRow(int givenRowIndex);
		/// <summary>
		/// Returns an IEnumerator&lt;bool&gt;, so the focus runs step by step as the caller
		/// advances it, for example as a coroutine.
		/// </summary>
		IEnumerator<bool> FocusRowOnIndex(IMgListRowModel givenRow, int indexOffset);
		IObservableRx<IMgListRowModel> ViewAttachedStream { get; }
		IObservableRx<IMgListRowModel> ViewDetachedStream { get; }
		IObservableRx<IMgListRowModel> RowAddedStream { get; }
		IObservableRx<IMgListRowModel> RowRemovedStream { get; }
		IObservableRx<float> ScrollValueStream { get; }
		/// <summary>
		/// A reactive property rather than a plain stream, so it also holds a current value.
		/// </summary>
		IReadOnlyReactiveProperty<bool> ModifiedStream { get; }
		IObservableRx<Unit> VerticalLayoutUpdatedStream { get; }
		IObservableRx<Unit> HorizontalLayoutUpdatedStream { get; }
	}
}
