/*
 * Works like the color tween but for a float: TweenValue blends the start and target values and
 * raises Target, and skips the work when no handler is attached. Duration and the time-scale flag
 * are only stored for the caller.
 */
using System;
using UnityEngine;

namespace ModestTree.Dalrelor
{
	internal struct MgFloatTween : IMgTweenValue
	{
		private float _startValue;

		private float _targetValue;

		private float _duration;

		private bool _ignoreTimeScale;

		public float startValue
		{
			get
			{
				return _startValue;
			}
			set
			{
				_startValue = value;
			}
		}

		public float targetValue
		{
			get
			{
				return _targetValue;
			}
			set
			{
				_targetValue = value;
			}
		}

		public float duration
		{
			get
			{
				return _duration;
			}
			set
			{
				_duration = value;
			}
		}

		public bool ignoreTimeScale
		{
			get
			{
				return _ignoreTimeScale;
			}
			set
			{
				_ignoreTimeScale = value;
			}
		}

		public event Action<float> Target;

		public void TweenValue(float floatPercentage)
		{
			if (ValidTarget())
			{
				// Mathf.Lerp clamps progress, so with start 10 and target 20 it gives 12.5 at 0.25
				// and 20 at 1.5.
				float value = Mathf.Lerp(_startValue, _targetValue, floatPercentage);
				if (this.Target != null)
				{
					this.Target(value);
				}
			}
		}

		public bool GetIgnoreTimescale()
		{
			return _ignoreTimeScale;
		}

		public float GetDuration()
		{
			return _duration;
		}

		public bool ValidTarget()
		{
			return this.Target != null;
		}
	}
}
