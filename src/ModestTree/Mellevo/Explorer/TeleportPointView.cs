/*
 * Holds the anchor transform and text label for a teleport point's title, both assigned in the
 * inspector.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ModestTree.Mellevo.Explorer
{
	public class TeleportPointView : MonoBehaviour
	{
		public Transform TitleAnchor;
		public Text TitleText;
	}
}
