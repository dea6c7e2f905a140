/*
 * Eases a progress value px by passing it through InterpolationHelper's cubic Out interpolation
 * and returning the result.
 */
using ModestTree.Dalrelor;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
	public static class ExplorerUtil
	{
		public static float SmoothStep(float px)
		{
			return InterpolationHelper.Interpolate(
				InterpolationTypes.Cubic,
				InterpolationFunctions.Out,
				px
			);
		}
	}
}
