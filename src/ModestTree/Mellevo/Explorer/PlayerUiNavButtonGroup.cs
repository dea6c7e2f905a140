/*
 * Creates a collapsible group of navigation buttons. A toggle button shows or hides a panel of
 * three buttons, and pressing any of those hides the group and publishes which one was pressed on
 * NavButtonClickedStream. Construct makes the view through the UI factory under the parent,
 * Dispose hands it back, and a reactive bool drives the visibility of both the panel and the check
 * image.
 */
using System;
using UniRx;
using UnityEngine;
using Zenject;
using ModestTree.Dalrelor;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class PlayerUiNavButtonGroup : DisposableCollectorBase
    {
        /// <summary>
        /// Exposed only as IObservableRx, so outside code can observe clicks but cannot push values
        /// through that property.
        /// </summary>
        readonly Subject<NavButtons> _navButtonClickedStream = new Subject<NavButtons>();
        /// <summary>
        /// Starts false; each toggle press flips it, and each button press resets it to false.
        /// </summary>
        readonly ReactiveProperty<bool> _isGroupVisible = new ReactiveProperty<bool>();
        readonly IUiFactory _uiFactory;
        readonly Transform _parent;

        /// <summary>
        /// Null before Construct and again after Dispose, and NavButtonGroupView returns it as is.
        /// </summary>
        View _view;

        public PlayerUiNavButtonGroup(IUiFactory uiFactory, Transform parent)
        {
            _uiFactory = uiFactory;
            _parent = parent;
        }

        public IObservableRx<NavButtons> NavButtonClickedStream
        {
            get { return _navButtonClickedStream; }
        }

        public View NavButtonGroupView
        {
            get { return _view; }
        }

        /// <summary>
        /// Each control-press subscription is tied to this object with AddTo(this), so base.Dispose
        /// ends all of them.
        /// </summary>
        [Inject]
        public void Construct()
        {
            _view = _uiFactory
                .Create(_parent)
                .CreateView<View>();

            _view.Root.RectTransform.FillToParent();

            // group visibility
            _isGroupVisible
                .Subscribe(GroupVisibilityChanged)
                .AddTo(this);

            _view.ToggleButton.Events.ControlPress
                .Subscribe(() => ToggleButtonClicked())
                .AddTo(this);

            _view.ToolButton.Events.ControlPress
                .Subscribe(() => NavButtonClicked(NavButtons.Tools))
                .AddTo(this);

            _view.MenuButton.Events.ControlPress
                .Subscribe(() => NavButtonClicked(NavButtons.Mode))
                .AddTo(this);

            _view.StateButton.Events.ControlPress
                .Subscribe(() => NavButtonClicked(NavButtons.States))
                .AddTo(this);
        }

        /// <summary>
        /// The view goes back to the factory and the reference is cleared before base.Dispose
        /// releases the subscriptions.
        /// </summary>
        public override void Dispose()
        {
            _uiFactory.DespawnView(_view);
            _view = null;
            base.Dispose(); // call at end of Dispose()
        }

        private void ToggleButtonClicked()
        {
            _isGroupVisible.Value = !_isGroupVisible.Value;
        }

        private void GroupVisibilityChanged(bool show)
        {
            _view.GroupButtonsPanel.gameObject.SetActive(show);
            _view.ToggleCheck.gameObject.SetActive(show);
        }

        /// <summary>
        /// The group is hidden before the value is published. Pressing ToolButton sets
        /// _isGroupVisible to false, which hides the panel and check, and then emits Tools.
        /// </summary>
        private void NavButtonClicked(NavButtons button)
        {
            _isGroupVisible.Value = false;
            _navButtonClickedStream.OnNext(button);
        }

        /// <summary>
        /// One value per button: ToolButton emits Tools, MenuButton emits Mode, StateButton emits
        /// States.
        /// </summary>
        public enum NavButtons
        {
            Tools,
            Mode,
            States
        }

        /// <summary>
        /// Filled in by CreateView&lt;View&gt;() in Construct; the setters are private, so no code
        /// in this file assigns them.
        /// </summary>
        public class View
        {
            [UiTagRegistry]
            public IUiRegistry Registry { get; private set; }

            [UiTagRoot]
            public IMgControl Root { get; private set; }
            
            [UiTag("ToggleButton")]
            public IMgButton ToggleButton { get; private set; }

            [UiTag("ToggleCheck")]
            public IMgImage ToggleCheck { get; private set; }

            [UiTag("GroupButtonsPanel")]
            public IMgControl GroupButtonsPanel { get; private set; }

            [UiTag("ToolButton")]
            public IMgButton ToolButton { get; private set; }

            [UiTag("MenuButton")]
            public IMgButton MenuButton { get; private set; }

            [UiTag("StateButton")]
            public IMgButton StateButton { get; private set; }
        }

        public class Factory : PlaceholderFactory<Transform, PlayerUiNavButtonGroup>
        { }
    }
}
