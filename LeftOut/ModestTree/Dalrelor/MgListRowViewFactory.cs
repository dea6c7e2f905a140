/*
 * Builds an MgItemViewFactory for MgListRowView rows, passing it the UI prefab factory and the
 * transform of the list's ContentPanel.
 */
using ModestTree.Util;

namespace ModestTree.Dalrelor
{
    public class MgListRowViewFactory : MgItemViewFactory<MgListRowView>, IMgListRowViewFactory
    {
        public MgListRowViewFactory(IMgList list, IUiPrefabFactory uiFactory)
            : base(uiFactory, list.ContentPanel.transform)
        {
        }
    }
}
