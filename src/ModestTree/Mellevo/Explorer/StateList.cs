/*
 * Builds a scrollable list of states and keeps it in step with the state manager's active state.
 * Initialize creates the view under the injected parent and wires active-state changes, permission
 * changes, the optional buttons and the signal-bus messages. Reinitialize rebuilds one row per
 * state. Each row is backed by a StateModel, which binds its selection flag to a highlight each
 * time a view is attached. Selection is found by comparing a row's id with the active state's id.
 * Initialize must run before Reinitialize, because it is what creates _view. Dispose despawns the
 * view, removes the signal handlers, and then lets the base class release the collected
 * subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class StateList : DisposableCollectorBase
    {
        public bool StatesListIsOpen { get { return _statesListOpen; } }
        public StateListView View { get { return _view; } }

        private readonly PermissionsManager _permissionsManager;
        private readonly StateManager _stateManager;
        private readonly IUiFactory _uiFactory;
        private readonly SignalBus _signalBus;
        private readonly Transform _parent;
        /// <summary>
        /// Replaced by the list reference passed to Reinitialize, not copied.
        /// </summary>
        private List<StateData> _states = new List<StateData>();
        /// <summary>
        /// Tracks whether the row list is shown, and changes only through ShowStateList.
        /// </summary>
        private bool _statesListOpen;
        private StateListView _view;

        /// <summary>
        /// Only stores dependencies; the view is built in Initialize, which Zenject calls after
        /// construction because it is marked [Inject].
        /// </summary>
        [Inject]
        public StateList(PermissionsManager permissionsManager, StateManager stateManager,
            IUiFactory uiFactory, SignalBus signalBus, Transform parent)
        {
            _permissionsManager = permissionsManager;
            _stateManager = stateManager;
            _uiFactory = uiFactory;
            _signalBus = signalBus;
            _parent = parent;
        }

        [Inject]
        public void Initialize()
        {
            _view = _uiFactory.Create(_parent).CreateView<StateListView>();
            _view.Root.RectTransform.FillToParent();
            // This starting speed is overwritten with a row's height as soon as any row's view is
            // hooked up.
            _view.StateList.ScrollSpeed = 91;
            _view.StateList.ListLayout = MgListLayout.Vertical;

            _stateManager.ActiveStateChangedStream.Subscribe(_ => OnStateChanged()).AddTo(this);
            _permissionsManager.ChangeStatesEnabledStream.Subscribe(PermissionsChanged).AddTo(this);

            // These tags are optional, so each button may be null and gets wired only when
            // present.
            var currentStateButton = _view.CurrentStateButton;
            if (currentStateButton != null)
            {
                currentStateButton.Events.ControlPress.Subscribe(_ => ToggleStateList()).AddTo(this);
            }
            var next = _view.NextButton;
            if (next != null)
            {
                next.Events.ControlPress.Subscribe(_ => _stateManager.NextState()).AddTo(this);
            }
            var prev = _view.PrevButton;
            if (prev != null)
            {
                prev.Events.ControlPress.Subscribe(_ => _stateManager.PreviousState()).AddTo(this);
            }

            // The method groups passed here must match the ones given to Unsubscribe in Dispose,
            // so the same handlers are removed.
            _signalBus.Subscribe<NextStateSignal>(_stateManager.NextState);
            _signalBus.Subscribe<PreviousStateSignal>(_stateManager.PreviousState);
            _signalBus.Subscribe<ToggleStateListSignal>(ToggleStateList);
            _signalBus.Subscribe<ExpandStateListSignal>(ExpandStateList);
        }

        public override void Dispose()
        {
            // After the view is despawned and the signals are removed, base.Dispose releases every
            // subscription collected with AddTo(this).
            _uiFactory.DespawnView(_view);
            _view = null;

            _signalBus.Unsubscribe<NextStateSignal>(_stateManager.NextState);
            _signalBus.Unsubscribe<PreviousStateSignal>(_stateManager.PreviousState);
            _signalBus.Unsubscribe<ToggleStateListSignal>(ToggleStateList);
            _signalBus.Unsubscribe<ExpandStateListSignal>(ExpandStateList);

            base.Dispose();
        }

        public void Reinitialize(List<StateData> States)
        {
            _states = States;

            // Row subscriptions are added to their row, so they end with that row rather than with
            // this list.
            _view.StateList.ClearRows();

            foreach (var state in _states)
            {
                string stateTitle;
                StateData.Resolvers.Name.GetStateValue(state, out stateTitle);
                // The model starts selected when its id equals the active state's id.
                var stateModel = new StateModel(stateTitle, state.Id) { IsSelected = IsStateSelected((Guid)state.Id) };
                var row = _view.StateList.AddRow(stateModel);
                // Runs again on every attach, so a row whose view is replaced gets bound to the
                // new view.
                row.ViewAttachedStream.Subscribe(_ => stateModel.HookupView(_view.StateList, row)).AddTo(row);
                row.Events.ControlPress.Subscribe(_ => OnStateRowClick(stateModel)).AddTo(row);
                // Hides rows whose own or inherited IsListable is false.
                row.IsVisible = ShouldListStateRecursivly(state);
            }

            // Runs after row visibility is set, so the next and previous buttons depend only on
            // listable states.
            RefreshCurrentStateControls();
        }

        private void OnStateRowClick(StateModel state)
        {
            _stateManager.SetState(state.Id, false, false);
        }

        private void OnStateChanged()
        {
            var activeState = _stateManager.ActiveState;
            // An empty or null active-state name is shown as "Untitled State".
            var name = string.IsNullOrEmpty(activeState.Name) ? "Untitled State" : activeState.Name;
            if (_view.StateTitle != null)
            {
                _view.StateTitle.Text = name;
            }

            // Rows tagged with anything other than a StateModel are skipped; the list scrolls to
            // the row that matches the active state.
            foreach (var row in _view.StateList.Rows)
            {
                var state = row.Tags.MainTag as StateModel;
                if (state != null)
                {
                    var selected = IsStateSelected((Guid)state.Id);
                    state.IsSelected = selected;
                    if (selected)
                    {
                        _view.StateList.FocusListOnRow(row.Index);
                    }
                }
            }
        }

        private void ExpandStateList(ExpandStateListSignal signal)
        {
            ShowStateList(signal.IsExpanded);
        }

        private void ToggleStateList()
        {
            ShowStateList(!_statesListOpen);
        }

        private void PermissionsChanged(bool enabled)
        {
            if (_view.CurrentStatePanel != null)
            {
                _view.CurrentStatePanel.gameObject.SetActive(enabled);
            }
            // A permission change always closes the list, whether it grants or removes access.
            ShowStateList(false); // Always start with it closed
        }

        /// <summary>
        /// Calling it with no argument opens the list; the toggle and expand paths pass an explicit
        /// value.
        /// </summary>
        private void ShowStateList(bool show = true)
        {
            _statesListOpen = show;
            _view.StateList.gameObject.SetActive(_statesListOpen);
        }

        /// <summary>
        /// The nearest explicit IsListable wins: a state with no value whose parent is false is
        /// hidden, and a chain with no value up to the root is listed.
        /// </summary>
        private bool ShouldListStateRecursivly(StateData stateData)
        {
            if (stateData.IsListable.HasValue)
            {
                return stateData.IsListable.Value;
            }

            return stateData.Parent == null || ShouldListStateRecursivly(stateData.Parent);
        }

        private bool IsStateSelected(Guid id)
        {
            // Both ids are cast to Guid, and ActiveState must be set for the comparison to run.
            return id == (Guid)_stateManager.ActiveState.Id;
        }

        private void RefreshCurrentStateControls()
        {
            // With two visible rows the next and previous buttons show; with one or none they are
            // hidden.
            var stateCount = _view.StateList.VisibleRows.Count();
            // All three tags are optional, so each button's presence is checked before it is used.
            if (_view.CurrentStateButton != null)
            {
                if (_view.NextButton != null)
                {
                    _view.NextButton.gameObject.SetActive((stateCount > 1));
                }
                if (_view.PrevButton != null)
                {
                    _view.PrevButton.gameObject.SetActive((stateCount > 1));
                }
            }
        }

        /// <summary>
        /// Row model: holds the state's name, id and selection flag, and drives the highlight of
        /// whichever row view is attached.
        /// </summary>
        public class StateModel : DisposableCollectorBase
        {
            public CompositeDisposable CurrentRowSubscriptions { get { return _currentRowSubscriptions; } }
            public string Name { get { return _name; } }
            public StateId Id { get { return _id; } }

            public bool IsSelected
            {
                get { return _isSelected.Value; }
                set { _isSelected.Value = value; }
            }

            /// <summary>
            /// Holds only the subscriptions for the currently attached row view and is cleared when
            /// that view detaches.
            /// </summary>
            private readonly CompositeDisposable _currentRowSubscriptions = new CompositeDisposable();
            private readonly string _name;
            private readonly StateId _id;
            private readonly ReactiveProperty<bool> _isSelected = new ReactiveProperty<bool>();
            private View _view;

            public StateModel(string name, StateId id)
            {
                _name = name;
                _id = id;
            }

            public void HookupView(IMgList list, IMgListRowModel rowModel)
            {
                // A fresh view is resolved from the row's registry on each hookup, replacing any
                // earlier one.
                _view = rowModel.View.Registry.CreateView<View>();
                // Sets the list to scroll one row height per step.
                list.ScrollSpeed = _view.Button.RectTransform.rect.height;

                // The detach subscription sits in the same collection it clears, so it removes
                // itself along with the highlight binding.
                rowModel.ViewDetachedStream
                    .Subscribe(_ => CurrentRowSubscriptions.Clear()).AddTo(CurrentRowSubscriptions);

                _view.Name.SetTextWithEllipsis(string.IsNullOrEmpty(_name) ? "Untitled State" : _name);
                // ReactiveProperty emits its current value on subscribe, so the highlight is
                // correct as soon as the view attaches.
                _isSelected.Subscribe(UpdateSelectedState).AddTo(CurrentRowSubscriptions);
            }

            private void UpdateSelectedState(bool isSelected)
            {
                _view.Highlight.gameObject.SetActive(isSelected);
            }

            public class View
            {
                [UiTagRoot]
                public IMgButton Button { get; private set; }

                [UiTag("RowSelected")]
                public IMgImage Highlight { get; private set; }

                [UiTag("txt_label")]
                public IMgText Name { get; private set; }
            }
        }

        /// <summary>
        /// Zenject factory that creates a StateList for a given parent Transform.
        /// </summary>
        public class Factory : PlaceholderFactory<Transform, StateList> { }

        /// <summary>
        /// StateList is the only required list tag; every optional member may be null and is
        /// checked before use.
        /// </summary>
        public class StateListView
        {
            [UiTagRegistry]
            public IUiRegistry Registry { get; private set; }

            [UiTagRoot]
            public IMgControl Root { get; private set; }

            [UiTag("StateList")]
            public IMgList StateList { get; private set; }

            [UiTag("CurrentStatePanel", IsOptional = true)]
            public IMgControl CurrentStatePanel { get; private set; }

            [UiTag("CurrentStateButton", IsOptional = true)]
            public IMgButton CurrentStateButton { get; private set; }

            [UiTag("Next", IsOptional = true)]
            public IMgButton NextButton { get; private set; }

            [UiTag("Previous", IsOptional = true)]
            public IMgButton PrevButton { get; private set; }

            [UiTag("StateTitle", IsOptional = true)]
            public IMgText StateTitle { get; private set; }
        }
    }
}
