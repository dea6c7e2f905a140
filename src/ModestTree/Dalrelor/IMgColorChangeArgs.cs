/*
 * Describes one color change: the new color and whether a user picked it.
 */
using UnityEngine;

namespace ModestTree.Dalrelor
{
	public interface IMgColorChangeArgs
	{
		Color Color
		{
			get;
		}

		bool UserModified
		{
			get;
		}
	}

}
