/*
 * Builds a legacy AnimationClip that holds transforms in a fixed pose. Each relative transform
 * path in the keyframe map gets flat curves for local position, rotation and scale. The
 * constructor writes curves for every path, and SetPosition changes one path's position and
 * rewrites all ten curves for that path. The clip clamps forever, so a sampled pose stays in place
 * after its one-second length.
 */
using System.Collections.Generic;
using UnityEngine;
using ModestTree;

namespace ModestTree.Mellevo.Explorer
{
    public class CustomAnimClip
    {
        public class KeyframeData
        {
            public Vector3 LocalPosition;
            public Quaternion LocalRotation;
            public Vector3 LocalScale;
        }

        AnimationClip _clip;
        Dictionary<string, KeyframeData> _keyframeMap = new Dictionary<string, KeyframeData>();

        public CustomAnimClip(Dictionary<string, KeyframeData> keyData)
        {
            _clip = new AnimationClip();
            _clip.legacy = true;
            _clip.wrapMode = WrapMode.ClampForever;
            // The caller's dictionary is kept by reference, not copied, so edits to its
            // KeyframeData reach the clip only when that path's curves are rewritten.
            _keyframeMap = keyData;
            InitClip();
        }

        public AnimationClip Clip
        {
            get { return _clip; }
        }

        public void SetPosition(string path, Vector3 localPosition)
        {
            // Throws KeyNotFoundException for a path missing from the map, so this cannot add new
            // paths.
            _keyframeMap[path].LocalPosition = localPosition;
            UpdateClipForTransform(path);
        }

        void InitClip()
        {
            foreach (var path in _keyframeMap.Keys)
                UpdateClipForTransform(path);
        }

        void UpdateClipForTransform(string path)
        {
            var data = _keyframeMap[path];

            SetCurve(data.LocalPosition.x, "localPosition.x", path);
            SetCurve(data.LocalPosition.y, "localPosition.y", path);
            SetCurve(data.LocalPosition.z, "localPosition.z", path);

            SetCurve(data.LocalRotation.x, "localRotation.x", path);
            SetCurve(data.LocalRotation.y, "localRotation.y", path);
            SetCurve(data.LocalRotation.z, "localRotation.z", path);
            SetCurve(data.LocalRotation.w, "localRotation.w", path);

            SetCurve(data.LocalScale.x, "localScale.x", path);
            SetCurve(data.LocalScale.y, "localScale.y", path);
            SetCurve(data.LocalScale.z, "localScale.z", path);

            // Realigns the quaternion keys after the rotation curves are set, so interpolation
            // takes the shortest path.
            _clip.EnsureQuaternionContinuity();
        }

        void SetCurve(float value, string propertyName, string relativePath)
        {
            // A value of 2.5 gives keys (0, 2.5) and (1, 2.5), which is a flat line across the
            // clip.
            var keyframes = new[] {
                new Keyframe(0, value),
                new Keyframe(1, value)
            };
            SetCurve(keyframes, propertyName, relativePath);
        }

        // Use relativePath = '' to set root object
        void SetCurve(Keyframe[] keyframes, string propertyName, string relativePath)
        {
            if (keyframes.Length == 0)
                return;
            // 'Arm/Hand/' becomes 'Arm/Hand', and '/' becomes the empty root path.
            relativePath = relativePath.TrimEnd('/');
            var curve = new AnimationCurve(keyframes);
            for (var i = 0; i < keyframes.Length; i++)
                curve.SmoothTangents(i, 0);
            _clip.SetCurve(relativePath, typeof(Transform), propertyName, curve);
        }

    }
}
