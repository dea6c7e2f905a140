/*
 * Holds a popup's UI parts, each field linked by its UiTag attribute to a named element, with the
 * root control marked by UiTagRoot.
 */
using ModestTree.Dalrelor;
using ModestTree.Util;
using Zenject;
using Assert = ModestTree.Assert;

namespace ModestTree.DorriZa
{
    public class PopupBaseView : UiView
    {
        [UiTagRoot]
        public MgControl Root;
        [UiTag("Window")]
        public MgControl Window;
        [UiTag("Title")]
        public MgText Title;
        [UiTag("TitleBackground")]
        public MgControl TitleBackground;
        [UiTag("background")]
        public MgImage Background;
        [UiTag("Body")]
        public MgControl Body;
        [UiTag("Clickblocker")]
        public MgControl ClickBlocker;
    }
}
