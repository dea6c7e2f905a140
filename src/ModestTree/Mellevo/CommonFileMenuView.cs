/*
 * Builds the file menu's UI. The registry fills the tagged buttons, version text and root panel. A
 * new inactive blocker object is then created in code, and the root panel is moved under it.
 * Showing or hiding the blocker therefore shows or hides the whole menu, and the blocker's rect
 * serves as the window's main panel.
 */
using System;
using ModestTree.Dalrelor;
using ModestTree.DorriZa;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class CommonFileMenuView : WindowBase
    {
        private readonly IUiFactory _uiFactory;

        private IUiRegistry _registry;
        
        public CommonFileMenuView(IUiFactory uiFactory)
        {
            _uiFactory = uiFactory;
        }

        public IUiRegistry Registry
        {
            get
            {
                return _registry;
            }
        }

        /// <summary>
        /// Carries no tag, so the registry does not fill it; Initialize creates it instead.
        /// </summary>
        public MgMonoControl Blocker { get; private set; }

        [UiTagRoot]
        public MgMonoControl RootPanel { get; private set; }
        
        [UiTag("File_New_Button")]
        public MgButton NewButton { get; private set; }

        [UiTag("File_Open_Button")]
        public MgButton OpenButton { get; private set; }
        
        [UiTag("File_Save_Button")]
        public MgButton SaveButton { get; private set; }
        
        [UiTag("File_SaveAs_Button")]
        public MgButton SaveAsButton { get; private set; }

        [UiTag("Version")] 
        public MgText Version { get; private set; }

        public override RectTransform MainPanel
        {
            get
            {
                return Blocker.RectTransform;
            }
        }
        
        [Inject]
        public void Initialize()
        {
            _registry = _uiFactory.Create();
            _registry.PopulateView(this);

            // Starts inactive, so the menu stays hidden until the controller shows it.
            var blockerGo = new GameObject("File Menu Root");
            blockerGo.SetActive(false);
            blockerGo.AddComponent<MgGraphic>();
            Blocker = blockerGo.AddComponent<MgMonoControl>();
            // Lets the blocker receive raycast hits, which the controller uses to close the menu
            // on a click.
            Blocker.UseRaycastEvent = true;
            
            // Top left pivot
            RootPanel.RectTransform.pivot = new Vector2(0, 1);
            RootPanel.RectTransform.anchoredPosition = Vector2.zero;
            RootPanel.RectTransform.anchorMax = Vector2.zero;
            RootPanel.RectTransform.anchorMin = Vector2.zero;
            RootPanel.RectTransform.SetParent(Blocker.RectTransform);
        }
    }
}
