/*
 * Status bar window whose controls are filled in from its UI file by the UI factory in Initialize.
 * Height and MainPanel read RootPanel, so they can only be used after Initialize. The layout
 * initializer reads Height to size the bottom split, and the window controller reads TextColor and
 * Text every tick.
 */
using UnityEngine;
using ModestTree.Dalrelor;
using ModestTree.DorriZa;
using ModestTree;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Mellevo
{
    public class StatusBarWindowView : WindowBase, IInitializable
    {
        readonly IUiFactory _uiFactory;

        public StatusBarWindowView(IUiFactory uiFactory)
        {
            _uiFactory = uiFactory;
        }

        public float Height
        {
            get
            {
                return MainPanel.rect.height;
            }
        }

        public override RectTransform MainPanel
        {
            get
            {
                return RootPanel.RectTransform;
            }
        }
        [UiTagRoot]
        public MgMonoControl RootPanel
        {
            get;
            private set;
        }

        /// <summary>
        /// The base text color comes from the UI file. The controller keeps its RGB and only
        /// replaces the alpha.
        /// </summary>
        [UiTagAttribute("TextColor")]
        public Color TextColor
        {
            get;
            private set;
        }

        [UiTagAttribute("Error_Log")]
        public MgText Text
        {
            get;
            private set;
        }

        public void Initialize()
        {
            _uiFactory.Create().PopulateView(this);
        }
    }
}
