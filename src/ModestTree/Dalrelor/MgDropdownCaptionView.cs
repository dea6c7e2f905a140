/*
 * UI view that exposes a single serialized MgText field, CaptionText.
 */
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Dalrelor
{
	public class MgDropdownCaptionView : UiView
	{
		[SerializeField] public MgText CaptionText;
	}
}
