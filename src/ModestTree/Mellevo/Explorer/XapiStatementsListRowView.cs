/*
 * Holds one row of the statements list: its root control, a label and a toggle.
 */
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class XapiStatementsListRowView : UiView
    {
        public MgControl Root;
        public MgText Label;
        public MgToggle Toggle;
    }
}
