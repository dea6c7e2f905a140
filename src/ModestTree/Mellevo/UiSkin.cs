/*
 * Holds a product's UI skin choice: a loading scene name, a loading screen id, and optional sets
 * of frontend and explorer UI ids. Nothing is assigned in the constructor, so every field starts
 * null and each Has property reads false until its setter is called. The nested FrontendUi and
 * ExplorerUi classes carry default ids in their field initializers, and these defaults apply
 * whenever an instance is created with new.
 */
using ModestTree;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// This Zenject attribute allows the class to be instantiated while the container is being
    /// validated.
    /// </summary>
    [ZenjectAllowDuringValidation]
    public class UiSkin
    {
        private UiSkin.ExplorerUi _explorerIds;
        private UiSkin.FrontendUi _frontendIds;
        private string _explorerLoadingScreenId;

        private UnityEngine.SceneManagement.Scene _entryPoint;
        private string _loadingScene;

        /// <summary>
        /// Marks the parameterless constructor as the one Zenject uses.
        /// </summary>
        [Inject]
        public UiSkin()
        {
        }

        public string LoadingScene
        {
            get
            {
                return _loadingScene;
            }

            set
            {
                _loadingScene = value;
            }
        }

        /// <summary>
        /// Both a null id and an empty string count as having no loading screen skin.
        /// </summary>
        public bool HasLoadingScreenSkin
        {
            get
            {
                return !string.IsNullOrEmpty(_explorerLoadingScreenId);
            }
        }

        /// <summary>
        /// Only checks whether a FrontendUi object is present; an instance whose fields are all
        /// empty still reports true.
        /// </summary>
        public bool HasFrontendSkin
        {
            get
            {
                return _frontendIds != null;
            }
        }

        /// <summary>
        /// Like HasFrontendSkin, this tests only whether an ExplorerUi object has been assigned.
        /// </summary>
        public bool HasExplorerSkin
        {
            get
            {
                return _explorerIds != null;
            }
        }

        public UiSkin.ExplorerUi ExplorerIds
        {
            get
            {
                return _explorerIds;
            }
            set
            {
                _explorerIds = value;
            }
        }

        public UiSkin.FrontendUi FrontendIds
        {
            get
            {
                return _frontendIds;
            }
            set
            {
                _frontendIds = value;
            }
        }

        public string LoadingScreenId
        {
            get
            {
                return _explorerLoadingScreenId;
            }

            set
            {
                _explorerLoadingScreenId = value;
            }
        }

        /// <summary>
        /// Serializable lets Unity store these fields; the initializers supply the default ids.
        /// </summary>
        [System.Serializable]
        public class FrontendUi
        {
            public string Main = "ExplorerDemoFrontend@main";
            public string Cell = "ExplorerDemoFrontend@cell";
            public string Upload = "ExplorerDemoFrontend@uploadpopup";
            public string Download = "ExplorerDemoFrontend@Download";
        }

        [System.Serializable]
        public class ExplorerUi
        {
            public string Main = "ExplorerToolbar@main";
            public string Toolbar = "ExplorerToolbar@toolbar";

            public string Notification = "ExplorerToolbar@notification";

            public string HelpBackground = "Help@help";
            public string HelpMain = "Help@main";
            public string LabelPopup = 	"ExplorerLabelPopup@labelpopup";

            public string SlidesPanel = "ExplorerSlidesPanel@SlidePanel";
            public string SlidePrefab = "ExplorerSlidesPanel@SlidePrefab";
            public string SlideMenu = "ExplorerSlidesPanel@slidemenu";
            public string SlideNewPopup = "ExplorerSlidesPanel@newslidepopup";

            public string SettingsPanel = "ExplorerSettings@SettingsPanel";
            public string SettingsColorPicker = "ExplorerSettings@ColorPicker";
            public string SettingsSkyboxPicker = "ExplorerSettings@SkyboxPicker";

            public string TreeViewPanel = "ExplorerTreePanel@treeview";

            public string AnimationPanel = "ExplorerAnimationPopup@animationpanel";
            public string ExpandPanel = "ExplorerExpandPopup@expandpanel";

            public string DrawPanel = "ExplorerDrawPopup@drawpanel";
            public string DrawColorPicker = "ExplorerDrawPopup@drawcolorpicker";
            public string DrawShapePicker = "ExplorerDrawPopup@shapepicker";
            public string DrawSizePicker = "ExplorerDrawPopup@sizepicker";
        }
    }
}
