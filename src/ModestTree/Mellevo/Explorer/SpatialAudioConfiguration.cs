/*
 * Sets an AudioSource's distance falloff from MediaSettings, using either Unity's linear rolloff
 * or a custom curve with a logarithmic shape. Both paths use full 3D blend only when Spatial is
 * true, and default the range to 1–30 when it is unset. The custom curve is sampled into
 * keyframes, which are then given straight-line tangents.
 */
using System.Collections.Generic;
using UnityEngine;
using ModestTree;

namespace ModestTree.Mellevo.Explorer
{
    static class SpatialAudioConfiguration
    {
        internal static void ApplyLinearRolloff(AudioSource audioSource, MediaSettings mediaSettings)
        {
            audioSource.rolloffMode = AudioRolloffMode.Linear;
            audioSource.spatialBlend = mediaSettings.Spatial.GetValueOrDefault() ? 1f : 0f;
            audioSource.minDistance = mediaSettings.MinRange ?? 1f;
            audioSource.maxDistance = mediaSettings.MaxRange ?? 30f;
        }

        internal static void ApplyLogarithmicRollOff(AudioSource audioSource, MediaSettings mediaSettings)
        {
            audioSource.rolloffMode = AudioRolloffMode.Custom;
            audioSource.spatialBlend = mediaSettings.Spatial.GetValueOrDefault() ? 1f : 0f;

            var minDistance = mediaSettings.MinRange ?? 1f;
            var maxDistance = mediaSettings.MaxRange ?? 30f;
            audioSource.minDistance = minDistance;
            audioSource.maxDistance = maxDistance;

            // Uses a decay of 100 and 10 keys. The keys are placed at distance / maxDistance, the
            // normalized distance that a custom rolloff curve reads.
            var curve = BuildCurve(minDistance, maxDistance, 100, 10);
            audioSource.SetCustomCurve(AudioSourceCurveType.CustomRolloff, curve);
        }

        private static AnimationCurve BuildCurve(float minDistance, float maxDistance, float logarithmicDecay, int curveResolution)
        {
            var curve = new AnimationCurve();
            curve.AddKey(new Keyframe(minDistance / maxDistance, 1));

            var curveResolutionChange = curveResolution - 1.0f;
            // With 10 keys the loop runs for indexes 1–8, which gives 10 keys counting both ends.
            // Squaring the step packs the keys near the minimum distance.
            for (int curveKeyframeIndex = 1; curveKeyframeIndex < curveResolutionChange; curveKeyframeIndex++)
            {
                float percentage = Mathf.Pow(curveKeyframeIndex / curveResolutionChange, 2);
                var distance = Mathf.Lerp(minDistance, maxDistance, percentage);
                // Example: index 3 gives (3/9)² ≈ 0.111. With a range of 1–30, the distance is
                // about 4.2 and the volume is 1 - ln(12.1)/ln(101) ≈ 0.46.
                var value = CalculateValueOnCurveAtPercentage(percentage, logarithmicDecay);
                curve.AddKey(new Keyframe(distance / maxDistance, value));
            }

            curve.AddKey(new Keyframe(1f, 0));
            SmoothCurveTangents(curve);
            return curve;
        }


        private static float CalculateValueOnCurveAtPercentage(float percentage, float logarithmicDecay)
        {
            // Falls from 1 at percentage 0 to 0 at percentage 1; a larger decay makes the early
            // drop steeper.
            return 1.0f - Mathf.Log(1.0f + logarithmicDecay * percentage) / Mathf.Log(1.0f + logarithmicDecay);
        }

        private static void SmoothCurveTangents(AnimationCurve curve)
        {
            var keyframes = curve.keys;
            if (keyframes.Length < 2)
            {
                return;
            }

            var keyframeDelta = Vector2.zero;
            for (int i = 0; i < keyframes.Length - 1; i++)
            {
                keyframeDelta.x = keyframes[i + 1].time - keyframes[i].time;
                keyframeDelta.y = keyframes[i + 1].value - keyframes[i].value;
                // A zero-width gap gets a flat tangent so there is no division by zero. Matching
                // the in and out tangents to the chord slope makes each segment straight.
                var tangent = Mathf.Approximately(keyframeDelta.x, 0.0f) ? 0.0f : keyframeDelta.y / keyframeDelta.x;
                keyframes[i].outTangent = tangent;
                keyframes[i + 1].inTangent = tangent;
            }
            // curve.keys returns a copy, so the edited array must be assigned back.
            curve.keys = keyframes;
        }
    }
}
