/*
 * Drives the ribbon's hide/show toggle and its file menu button. The hidden flag lives in a
 * reactive property. It is restored from player prefs in Initialize and saved again in Dispose.
 * Changes are sampled on the tick stream, so several toggles in one frame give one view update on
 * the next tick. Subscriptions are tied to this object and end when it is disposed.
 */
using ModestTree.Dalrelor;
using ModestTree;
using ModestTree.DorriZa;
using ModestTree.Util;
using UnityEngine;
using UniRx;
using UniRx.Triggers;
using Zenject;

namespace ModestTree.Mellevo
{
    public class RibbonWindowController : DisposableCollectorBase, IInitializable
    {
        /// <summary>
        /// The value stored under this key is 1 when the ribbon is hidden and 0 when it is shown.
        /// </summary>
        const string IsOpenPlayerPrefsKey = "RibbonWindowController.IsOpen";

        readonly TickableManager _tickManager;
        readonly RibbonWindowView _view;
        readonly CommonFileMenuController _fileMenu;

        readonly ReactiveProperty<bool> _ribbonHide = new ReactiveProperty<bool>();

        public RibbonWindowController(
            RibbonWindowView view,
            CommonFileMenuController fileMenu,
            TickableManager tickManager)
        {
            _tickManager = tickManager;
            _view = view;
            _fileMenu = fileMenu;
        }

        public IObservableRx<bool> IsRibbonHiddenChangeStream
        {
            get
            {
                return _ribbonHide;
            }
        }

        public bool IsRibbonHidden
        {
            get
            {
                return _ribbonHide.Value;
            }
        }

        public void Initialize()
        {
            // Defaults
            _view.HideRibbon.isOn = true;
            // The toggle does not flip itself on click. ToggleRibbon changes the hidden flag, and
            // OnRibbonHideChanged then sets isOn from it.
            _view.HideRibbon.ToggleOnClick = false;

            _view.HideRibbon.MouseClickStream.Subscribe(args => ToggleRibbon(args)).AddTo(this);
            // Subscribing before the saved value is loaded still syncs the view. The reactive
            // property pushes its current value to the new subscriber, and the sample emits it on
            // the first tick.
            _ribbonHide.Sample(_tickManager.TickStream).Subscribe(_ => OnRibbonHideChanged()).AddTo(this);
            _ribbonHide.Value = PlayerPrefs.GetInt(IsOpenPlayerPrefsKey, 0) != 0;

            _view.FileButton.MouseClickStream.Subscribe(args => OpenFileMenu(args, _view.FileButton)).AddTo(this);
        }

        void OnRibbonHideChanged()
        {
            // The toggle shows the shown state, so isOn is true while the ribbon is visible.
            _view.HideRibbon.isOn = !_ribbonHide.Value;

            if (_ribbonHide.Value)
            {
                _view.Hide();
            }
            else
            {
                _view.Show();
            }
        }

        public override void Dispose()
        {
            // The flag is saved before base.Dispose releases the subscriptions.
            PlayerPrefs.SetInt(IsOpenPlayerPrefsKey, _ribbonHide.Value ? 1 : 0);
            base.Dispose();
        }

        void ToggleRibbon(MgMouseClickArgs args)
        {
            // A click that another handler has already used is ignored. Marking the click as used
            // stops later handlers from acting on it too.
            if (!args.IsUsed)
            {
                args.Use();
                _ribbonHide.Value = !_ribbonHide.Value;
            }
        }

        void OpenFileMenu(MgMouseClickArgs args, MgButton menuButton)
        {
            // The menu opens at the bottom-left corner of the button's flattened rect, just below
            // the button.
            _fileMenu.ShowMenu(menuButton.CalculateFlatRectTransform().BottomLeft);
        }
    }
}
