/*
 * Holds one category row: a root control, a title, a select-all toggle, and a nested list of
 * options.
 */
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class UiCategoryRowView : UiView
    {
        public MgControl Root;
        public MgText Title;
        public MgToggle SelectAllToggle;
        public MgList OptionsList;
    }
}
