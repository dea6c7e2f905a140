/*
 * Builds a legacy AnimationClip that holds a fixed pose. The constructor walks a map from child
 * transform path to position, rotation and scale. UpdateClipForTransform turns each of the ten
 * components into a flat curve through the two SetCurve overloads. Callers play Clip and must call
 * Dispose to destroy the clip, after which Clip returns null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class CustomAnimClip : IDisposable
    {
        AnimationClip _clip;

        public CustomAnimClip(Dictionary<string, KeyframeData> keyData)
        {
            // SetCurve only works at runtime on legacy clips. ClampForever keeps the last
            // keyframe's pose after the one-second clip ends.
            _clip = new AnimationClip
            {
                legacy = true,
                wrapMode = WrapMode.ClampForever
            };

            foreach (var data in keyData)
            {
                UpdateClipForTransform(data.Key, data.Value);
            }
        }

        public AnimationClip Clip
        {
            get
            {
                return _clip;
            }
        }

        public void Dispose()
        {
            if (_clip != null)
            {
                GameObject.Destroy(_clip);
                _clip = null;
            }
        }

        void UpdateClipForTransform(string path, KeyframeData keyData)
        {
            SetCurve(keyData.LocalPosition.x, "localPosition.x", path);
            SetCurve(keyData.LocalPosition.y, "localPosition.y", path);
            SetCurve(keyData.LocalPosition.z, "localPosition.z", path);

            SetCurve(keyData.LocalRotation.x, "localRotation.x", path);
            SetCurve(keyData.LocalRotation.y, "localRotation.y", path);
            SetCurve(keyData.LocalRotation.z, "localRotation.z", path);
            SetCurve(keyData.LocalRotation.w, "localRotation.w", path);

            SetCurve(keyData.LocalScale.x, "localScale.x", path);
            SetCurve(keyData.LocalScale.y, "localScale.y", path);
            SetCurve(keyData.LocalScale.z, "localScale.z", path);

            // Runs once per map entry and adjusts the rotation curves of the whole clip so
            // quaternion keys do not flip sign between neighbours.
            _clip.EnsureQuaternionContinuity();
        }

        void SetCurve(float value, string propertyName, string relativePath)
        {
            // Two identical keys at times 0 and 1 give a constant curve; for example, the value
            // 2.5 yields 2.5 across the whole second.
            var keyframes = new Keyframe[]
            {
                new Keyframe(0, value),
                new Keyframe(1, value),
            };
            SetCurve(keyframes, propertyName, relativePath);
        }

        void SetCurve(Keyframe[] keyframes, string propertyName, string relativePath)
        {
            if (keyframes.Length == 0)
            {
                return;
            }

            // A path such as "Body/Arm/" becomes "Body/Arm" before it is bound.
            relativePath = relativePath.TrimEnd('/');

            var curve = new AnimationCurve(keyframes);

            for (int i = 0; i < keyframes.Length; ++i)
            {
                curve.SmoothTangents(i, 0);
            }

            _clip.SetCurve(relativePath, typeof(Transform), propertyName, curve);
        }


        public class KeyframeData
        {
            public Vector3 LocalPosition;
            public Quaternion LocalRotation;
            public Vector3 LocalScale;
        }
    }
}
