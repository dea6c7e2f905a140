/*
 * Specializes the generic item view factory for tree list rows. It passes the list's content panel
 * transform and the UI factory to the base class. Each new view is an MgTreeList.RowView built
 * from a registry. The base class reads the root control and registry back from the view through
 * the two overrides.
 */
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Dalrelor
{
    public class MgTreeListRowViewFactory : MgItemViewFactory<IMgTreeListRowView, IMgTreeListRowModel>
        , IMgTreeListRowViewFactory
    {
        public MgTreeListRowViewFactory(IMgTreeList list, IUiFactory uiFactory)
            : base(uiFactory, list.ContentPanel.transform)
        {
        }

        protected override IMgControl GetRoot(
            IMgTreeListRowView view)
        {
            return view.Root;
        }

        protected override IUiRegistry GetRegistry(IMgTreeListRowView view)
        {
            return view.Registry;
        }

        protected override IMgTreeListRowView CreateRowView(IUiRegistry registry)
        {
            return new MgTreeList.RowView(registry);
        }
    }
}
