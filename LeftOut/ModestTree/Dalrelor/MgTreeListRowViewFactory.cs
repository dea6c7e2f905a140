/*
 * Builds an MgItemViewFactory for MgTreeRowView rows, passing it the UI prefab factory and the
 * transform of the tree list's ContentPanel.
 */
using ModestTree.Util;

namespace ModestTree.Dalrelor
{
    public class MgTreeListRowViewFactory : MgItemViewFactory<MgTreeRowView>, IMgTreeListRowViewFactory
    {
        public MgTreeListRowViewFactory(IMgTreeList list, IUiPrefabFactory uiFactory)
            : base(uiFactory, list.ContentPanel.transform)
        {
        }
    }
}
