/*
 * Adapts the generic item-view factory to list rows: it hands the list's content panel transform
 * to the base and supplies row-specific access to a view's root control and registry, plus
 * row-view creation.
 */
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Dalrelor
{
    public class MgListRowViewFactory : MgItemViewFactory<IMgListRowView, IMgListRowModel>,
        IMgListRowViewFactory
    {
        public MgListRowViewFactory(IMgList list, IUiFactory uiFactory)
            : base(uiFactory, list.ContentPanel.transform)
        {
        }

        protected override IMgControl GetRoot(IMgListRowView view)
        {
            return view.Root;
        }

        protected override IUiRegistry GetRegistry(IMgListRowView view)
        {
            return view.Registry;
        }

        /// <summary>
        /// Each call builds a new row view over the registry passed in; nothing here caches it.
        /// </summary>
        protected override IMgListRowView CreateRowView(IUiRegistry registry)
        {
            return new MgList.RowViewLegacy(registry);
        }
    }
}
