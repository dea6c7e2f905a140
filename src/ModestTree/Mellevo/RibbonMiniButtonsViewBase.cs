using ModestTree.Util;
using ModestTree.Dalrelor;
using UnityEngine;
using ModestTree;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// View for the Mini buttons nested towards the center on one side
    /// Override in projects to add buttons/values/etc onto the ribbon
    /// <see cref="RibbonWindowView"/> and <see cref="RibbonWindowController"/> for an explanation
    /// If there are multiple tabs, the override can provide logic to flip between different tabs
    /// </summary>
    public abstract class RibbonMiniButtonsViewBase
    {
        [UiTagRoot]
        public MgMonoControl RootPanel
        {
            get;
            protected set;
        }
    }
}
