/*
 * Describes one color tween: the caller supplies progress through TweenValue, which blends the
 * start and target colors and raises Target with the result. Duration and the time-scale flag are
 * only stored and reported back through the getters. ValidTarget is false when no handler is
 * attached, and then TweenValue does nothing.
 */
using System;
using UnityEngine;

namespace ModestTree.Dalrelor
{
	internal struct MgColorTween : IMgTweenValue
	{
		public enum ColorTweenMode
		{
			All = 0,
			RGB = 1,
			Alpha = 2
		}

		private Color _startColor;

		private Color _targetColor;

		private ColorTweenMode _tweenMode;

		private float _duration;

		private bool _ignoreTimeScale;

		public Color startColor
		{
			get
			{
				return _startColor;
			}
			set
			{
				_startColor = value;
			}
		}

		public Color targetColor
		{
			get
			{
				return _targetColor;
			}
			set
			{
				_targetColor = value;
			}
		}

		public ColorTweenMode tweenMode
		{
			get
			{
				return _tweenMode;
			}
			set
			{
				_tweenMode = value;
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

		public event Action<Color> Target;

		public void TweenValue(float floatPercentage)
		{
			if (!ValidTarget())
			{
				return;
			}
			// Color.Lerp clamps progress to 0..1. For example, start (1,0,0,1), target (0,0,1,0)
			// and progress 0.5 in RGB mode give (0.5,0,0.5,1), with alpha held at its start value.
			Color a = Color.Lerp(_startColor, _targetColor, floatPercentage);
			if (_tweenMode == ColorTweenMode.Alpha)
			{
				a.r = _startColor.r;
				a.g = _startColor.g;
				a.b = _startColor.b;
			}
			else if (_tweenMode == ColorTweenMode.RGB)
			{
				a.a = _startColor.a;
			}
			if (this.Target != null)
			{
				this.Target(a);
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
