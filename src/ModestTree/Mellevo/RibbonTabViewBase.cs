using ModestTree.Util;
using ModestTree.Dalrelor;
using ModestTree;
using UnityEngine;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// View for the Ribbon Tabs posiiton at the top
    /// Override in projects to add buttons/values/etc onto the ribbon
    /// <see cref="RibbonWindowView"/> and <see cref="RibbonWindowController"/> for an explanation
    /// If there are multiple tabs, the override can provide logic to flip between different tabs
    /// </summary>
    public abstract class RibbonTabViewBase
    {
        [UiTagRoot]
        public MgMonoControl RootPanel
        {
            get;
            protected set;
        }
    }
}
