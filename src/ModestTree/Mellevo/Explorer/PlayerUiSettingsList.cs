/*
 * A generic list panel that other settings panels fill with rows. Construct spawns a UI under the
 * parent, stretches its root to fill the parent, hooks row attachment and ties visibility to Show.
 * UpdateList replaces all rows with the given models; when the list attaches a view to a row,
 * ListPopulator casts the row's main tag back to ListRowModel and calls HookupView. A model keeps
 * its own label, selection and click stream, so it can be bound to any row view the list attaches
 * and unbound when that view detaches.
 */
using System;
using System.Collections.Generic;
using ModestTree;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer {
  public class PlayerUiSettingsList : DisposableCollectorBase {
    public class View {
      [UiTagRegistry]
      public IUiRegistry Registry { get; private set; }

      [UiTagRoot]
      public IMgControl Root { get; private set; }

      [UiTag("List")]
      public IMgList List { get; private set; }
    }
    
    /// <summary>
    /// Label and selection live in reactive properties, so values set before any view is bound
    /// still appear once HookupView subscribes. Data is an untyped payload that callers cast back
    /// themselves.
    /// </summary>
    public class ListRowModel {
      #region Fields
      private readonly DisposeGroup _currentRowSubscriptions = new DisposeGroup();
      private readonly Subject _onClicked = new Subject();
      private readonly ReactiveProperty<string> _label = new ReactiveProperty<string>("");
      private readonly ReactiveProperty<bool> _isSelected = new ReactiveProperty<bool>();

      private ListRowModel.View _view;
      #endregion

      #region Properties
      public object Data { get; set; }
      public DisposeGroup CurrentRowSubscriptions => _currentRowSubscriptions;
      public string Label {
        get => _label.Value;
        set => _label.Value = value;
      }
      public bool IsSelected {
        get { return _isSelected.Value; }
        set { _isSelected.Value = value; }
      }

      public IObservableRx<Unit> OnClicked => _onClicked;
      #endregion

      #region Methods
      #region Binding Methods
      private void UpdateLabel(string label) {
        _view.Label.SetTextWithEllipsis(label);
      }

      private void UpdateHighlight(bool isHighlighted) {
        _view.Highlight.gameObject.SetActive(isHighlighted);
      }
      #endregion

      /// <summary>
      /// Binds this model to the row view that just attached; the bindings end when the view
      /// detaches, so a recycled view can take another model.
      /// </summary>
      public void HookupView(IMgListRowModel rowModel) {
        _view = rowModel.View.Registry.CreateView<View>();

        // Flushing the group ends all four bindings, this one included, so the next HookupView
        // starts with an empty group.
        rowModel.ViewDetachedStream.Subscribe(_ => FlushRowSubscriptions()).AddTo(CurrentRowSubscriptions);
        // A press on the row control is forwarded to OnClicked subscribers as Unit.
        rowModel.Events.ControlPress.Subscribe(_ => _onClicked.OnNext(Unit.Default)).AddTo(CurrentRowSubscriptions);
        // UniRx reactive properties emit their current value on subscribe, so the new view gets
        // the label and highlight at once, not only on the next change.
        _label.Subscribe(UpdateLabel).AddTo(CurrentRowSubscriptions);
        _isSelected.Subscribe(UpdateHighlight).AddTo(CurrentRowSubscriptions);
      }

      private void FlushRowSubscriptions() {
        CurrentRowSubscriptions.Flush();
      }
      #endregion
      public class View {
        [UiTagRoot]
        public IMgControl RootPanel { get; set; }

        [UiTagRegistry]
        public IUiRegistry Registry { get; private set; }

        [UiTag("txt_label")]
        public IMgText Label { get; private set; }

        [UiTag("RowSelect")]
        public IMgImage Highlight { get; private set; }
      }
    }

    public class Factory : PlaceholderFactory<Transform, PlayerUiSettingsList> {
    }
    
    private readonly IUiFactory _uiFactory;
    private readonly Transform _parent;

    private View _view;
    /// <summary>
    /// Starts false, so the list stays hidden after Construct until a caller sets Show to true.
    /// </summary>
    private readonly ReactiveProperty<bool> _show = new ReactiveProperty<bool>();
    public bool Show {
      get {
        return _show.Value;
      }
      set {
        _show.Value = value;
      }
    }

    public PlayerUiSettingsList(
      IUiFactory uiFactory,
      Transform parent
    ) {
      _uiFactory = uiFactory;
      _parent = parent;
    }

    [Inject]
    public void Construct() {
      _view = _uiFactory
        .Create(_parent)
        .CreateView<View>();

      _view.Root.RectTransform.FillToParent();

      _view.List.ViewAttachedStream
        .Subscribe(ListPopulator)
        .AddTo(this);

      // Subscribing pushes the initial false at once, which deactivates the root right after it is
      // created.
      _show.Subscribe(OnVisibilityChanged).AddTo(this);
    }

    /// <summary>
    /// The view goes back to the UI factory before the base disposal ends the attach and visibility
    /// subscriptions.
    /// </summary>
    public override void Dispose() {
      _uiFactory.DespawnView(_view);
      _view = null;
      base.Dispose();
    }

    private void ListPopulator(IMgListRowModel model) {
      // Relies on the row's main tag being the ListRowModel passed to AddRow; any other type makes
      // this cast throw.
      var castModel = (ListRowModel)(model.Tags.MainTag);
      castModel.HookupView(model);
    }

    public void UpdateList(List<ListRowModel> rowModels) {
      // Previous rows are removed but their models are not disposed; callers keep owning them.
      _view.List.ClearRows();
      foreach (var rowModel in rowModels) {
         _view.List.AddRow(rowModel);
      }
    }

    private void OnVisibilityChanged(bool show) {
      _view.Root.gameObject.SetActive(show);
    }
  }
}
