/*
 * Helpers that call FillToParent on a RectTransform, or on the root RectTransform of a
 * UiObjectRegistry.
 */
using UnityEngine;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
	public static class UiTemplateUtil
	{
		public static void FillInParent(UiObjectRegistry partUi)
		{
			FillInParent(partUi.GetRoot<RectTransform>());
		}

		public static void FillInParent(RectTransform rect)
		{
			rect.FillToParent();
		}
	}
}
