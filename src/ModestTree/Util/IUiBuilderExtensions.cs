/*
 * Convenience overloads that all forward to the builder's BuildUi(Transform, UiKeyPair), parsing
 * string keys and supplying a null parent when none is given.
 */
using UnityEngine;

namespace ModestTree.Util
{
	public static class IUiBuilderExtensions
	{
		public static IUiRegistry BuildUi(this IUiBuilder source, string uiKey)
		{
			// The cast makes the call resolve to the Transform-parent overload.
			return source.BuildUi((Transform)null, UiKeyPair.Parse(uiKey));
		}

		public static IUiRegistry BuildUi(
			this IUiBuilder source, UiKeyPair keyPair)
		{
			return source.BuildUi((Transform)null, keyPair);
		}

		public static IUiRegistry BuildUi(
			this IUiBuilder source, Transform parent, string uiKey)
		{
			return source.BuildUi(parent, UiKeyPair.Parse(uiKey));
		}
	}
}
