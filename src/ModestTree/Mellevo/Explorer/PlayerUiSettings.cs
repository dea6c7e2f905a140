/*
 * Builds a settings panel UI under a given parent transform through an injected UI factory and
 * binds its tagged controls into a PlayerUiSettingsView. Initialize runs after construction,
 * stretches the root to fill the parent and gives the panel's aspect ratio fitter a minimum size.
 * Dispose despawns that view and clears the reference before the base class cleanup.
 */
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class PlayerUiSettings : DisposableCollectorBase
    {
        public class Factory : PlaceholderFactory<Transform, PlayerUiSettings>
        {
        }

        public class PlayerUiSettingsView
        {
            [UiTagRegistry]
            public IUiRegistry Registry { get; private set; }

            [UiTagRoot]
            public IMgControl Root { get; private set; }
            
            [UiTag("SettingsNavBarContainer")]
            public IMgControl SettingsNavBarContainer { get; private set; }

            [UiTag("SettingsContentContainer")]
            public IMgControl SettingsContentContainer { get; private set; }
            
            [UiTag("NoSettingsContentMessage")]
            public IMgGraphic NoSettingsContentMessage { get; private set; }

            [UiTag("SettingsPanelTitle")]
            public IMgText SettingsPanelTitle { get; private set; }
                
            [UiTag("SettingsPanel")]
            public IMgControl SettingsPanel { get; private set; }
        }

        public PlayerUiSettingsView View => _view;
        
        private readonly Transform _parent;
        private readonly IUiFactory _uiFactory;
        private PlayerUiSettingsView _view;

        /// <summary>
        /// Minimum panel size in UI units, applied in Initialize as MinWidth 600 and MinHeight 400
        /// on the panel's MgAspectRatioFitter.
        /// </summary>
        private readonly IntVector2 _settingsPanelMinSize = new IntVector2(600, 400);

        public PlayerUiSettings(Transform parent, [Inject(Id = "PlayerUiSettingsFactory")] IUiFactory uiFactory) 
        {
            _parent = parent;
            _uiFactory = uiFactory;
        }

        /// <summary>
        /// Zenject calls this after the constructor, so _parent and _uiFactory are already set when
        /// the view is created.
        /// </summary>
        [Inject]
        public void Initialize()
        {
            _view = _uiFactory.Create(_parent).CreateView<PlayerUiSettingsView>();
            _view.Root.RectTransform.FillToParent();
            var aspectRatioFitter = _view.SettingsPanel.GetComponent<MgAspectRatioFitter>();
            aspectRatioFitter.MinWidth = _settingsPanelMinSize.x;
            aspectRatioFitter.MinHeight = _settingsPanelMinSize.y;
        }

        public override void Dispose()
        {
            // The view is despawned before the reference is cleared, so View returns null after
            // disposal.
            _uiFactory.DespawnView(_view);
            _view = null;
            base.Dispose();
        }
    }
}
