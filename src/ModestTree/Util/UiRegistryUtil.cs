/*
 * Resets a view by setting to null every id and root member its cached type info lists, plus the
 * registry and size members when present.
 */
namespace ModestTree.Util
{
	public static class UiRegistryUtil
	{
		public static void ClearView(object view)
		{
			// A null view throws here, since GetType is called on it.
			var viewInfo = UiViewTypeAnalyzerCache.GetInfo(view.GetType());

			for (int i = 0; i < viewInfo.IdMembers.Count; i++)
			{
				viewInfo.IdMembers[i].Setter(view, null);
			}

			for (int i = 0; i < viewInfo.RootMembers.Count; i++)
			{
				viewInfo.RootMembers[i].Setter(view, null);
			}

			if (viewInfo.RegistryMember != null)
			{
				viewInfo.RegistryMember.Setter(view, null);
			}

			if (viewInfo.SizeMember != null)
			{
				viewInfo.SizeMember.Setter(view, null);
			}
		}
	}
}
