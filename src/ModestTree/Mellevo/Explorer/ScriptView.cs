/*
 * Holds one script's display: a script panel with its text and background, and a parameters
 * section with its own header, text, expand toggle and vertical layout for the parameters.
 */
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class ScriptView : UiView
    {
        public MgControl RootPanel;

        public MgControl ScriptPanel;
        public MgText ScriptText;
        public MgImage ScriptBackground;

        public MgControl ParametersHeader;
        public MgImage ParametersHeaderBackground;
        public MgText ParametersText;
        public MgToggle ParametersExpandToggle;
        public MgVerticalLayoutHandler ParametersContent;
    }
}
