/*
 * Cross-fades a CanvasRenderer's color toward a target, either snapping it at once when the
 * duration is near zero or handing a ColorTween to the given runner, which writes each step back
 * through SetColor; the runner's tween is stopped when the color already matches or when snapping.
 */
using ModestTree.Dalrelor.Unity;
using UnityEngine;
using UnityEngine.UI;

namespace ModestTree.Dalrelor.Internal
{
    public static class MaskableGraphicHelper
    {
        public static void CrossFadeColor(CanvasRenderer canvasRenderer, TweenRunner<ColorTween> colorTweenRunner, Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha, bool useRGB)
        {
            // With neither channel group requested nothing happens, so any tween already running
            // on the runner keeps going.
            if (canvasRenderer == null || (!useRGB && !useAlpha))
                return;

            var currentColor = canvasRenderer.GetColor();
            if (currentColor.Equals(targetColor))
            {
                colorTweenRunner.StopTween();
                return;
            }

            if (Mathf.Approximately(0f, duration))
            {
                colorTweenRunner.StopTween();
                // Unrequested channels keep their current values, e.g. alpha only with target
                // (1,0,0,0.5) over current (0,0,1,1) gives (0,0,1,0.5).
                canvasRenderer.SetColor(new Color(useRGB ? targetColor.r : currentColor.r, useRGB ? targetColor.g : currentColor.g, useRGB ? targetColor.b : currentColor.b, useAlpha ? targetColor.a : currentColor.a));
                return;
            }

            ColorTween.ColorTweenMode tweenMode = (useRGB && useAlpha) ? ColorTween.ColorTweenMode.All : (useRGB ? ColorTween.ColorTweenMode.RGB : ColorTween.ColorTweenMode.Alpha);

            var colorTween = new ColorTween() { duration = duration, startColor = canvasRenderer.GetColor(), targetColor = targetColor };
            colorTween.AddOnChangedCallback(canvasRenderer.SetColor);
            colorTween.ignoreTimeScale = ignoreTimeScale;
            colorTween.tweenMode = tweenMode;
            colorTweenRunner.StartTween(colorTween);
        }
    }
}
