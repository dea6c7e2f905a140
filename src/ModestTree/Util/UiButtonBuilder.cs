/*
 * Builds MgButton controls using only the selectable builder's shared properties; the override
 * adds nothing beyond the base call.
 */
using UnityEngine;
using ModestTree.Dalrelor;
using Zenject;

namespace ModestTree.Util
{
	public class UiButtonBuilder : UiSelectableBuilder<MgButton>
	{
		[Inject]
		public UiButtonBuilder()
		{}

		protected override void ApplyProperties(MgButton control, UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
		{
			base.ApplyProperties(control, info, rootKeyPair, objectRegistry);
		}
	}
}
