/*
 * Holds the statements popup's panel, active and disabled text colors, and the statements editor
 * tab.
 */
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class XapiStatementsPopupView : UiView
    {
        public MgControl PopupPanel;
        public Color ActiveTextColor;
        public Color DisabledTextColor;

        public MgTab StatementsEditorTab;
    }
}
