/*
 * Caption and row views for a language dropdown, each adding a text slot for support level.
 */
using ModestTree.Dalrelor;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Frontend
{
    public class LanguageDropdownCaptionView : MgDropdownCaptionView
    {
        public MgText SupportLevelText;
    }

	public class LanguageDropdownRowView : MgListRowView
	{
		public MgText SupportLevelText;
	}
}
