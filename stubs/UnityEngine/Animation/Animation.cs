// Stand-in of the game engine's legacy animation (Animation, AnimationState, AnimationClip,
// AnimationCurve, Keyframe, WrapMode): clips keep their curves, curves evaluate for real, and
// Sample writes the enabled states' transform curves onto the objects they name.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8, Clamp = 1 }

    public enum PlayMode { StopSameLayer = 0, StopAll = 4 }

    [Serializable]
    public struct Keyframe
    {
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }

        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
    }

    [Serializable]
    public class AnimationCurve
    {
        List<Keyframe> m_Keys = new List<Keyframe>();

        public AnimationCurve() { }

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        public Keyframe[] keys
        {
            get => m_Keys.ToArray();
            set
            {
                m_Keys = new List<Keyframe>(value ?? new Keyframe[0]);
                m_Keys.Sort((a, b) => a.time.CompareTo(b.time));
            }
        }

        public int length => m_Keys.Count;

        public Keyframe this[int index] => m_Keys[index];

        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));

        public int AddKey(Keyframe key)
        {
            if (m_Keys.Exists(k => k.time == key.time)) return -1;
            var index = m_Keys.FindIndex(k => k.time > key.time);
            if (index < 0) index = m_Keys.Count;
            m_Keys.Insert(index, key);
            return index;
        }

        /// <summary>Sets the key's tangents from its neighbours (weight 0 gives the Catmull-Rom slope).</summary>
        public void SmoothTangents(int index, float weight)
        {
            if (index < 0 || index >= m_Keys.Count) return;
            var key = m_Keys[index];
            // The weight argument is never read here, whereas Unity uses it in the smoothing.
            float slope = 0f;
            if (index > 0 && index < m_Keys.Count - 1)
            {
                var prev = m_Keys[index - 1];
                var next = m_Keys[index + 1];
                slope = next.time != prev.time ? (next.value - prev.value) / (next.time - prev.time) : 0f;
            }
            key.inTangent = slope;
            key.outTangent = slope;
            m_Keys[index] = key;
        }

        /// <summary>Cubic Hermite between the keys around the time; held at the ends.</summary>
        public float Evaluate(float time)
        {
            if (m_Keys.Count == 0) return 0f;
            if (time <= m_Keys[0].time) return m_Keys[0].value;
            var last = m_Keys[m_Keys.Count - 1];
            if (time >= last.time) return last.value;
            for (var i = 1; i < m_Keys.Count; i++)
            {
                var b = m_Keys[i];
                if (time > b.time) continue;
                var a = m_Keys[i - 1];
                var dt = b.time - a.time;
                if (dt <= 0f) return b.value;
                if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
                var t = (time - a.time) / dt;
                var t2 = t * t;
                var t3 = t2 * t;
                return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * dt * a.outTangent
                    + (-2f * t3 + 3f * t2) * b.value + (t3 - t2) * dt * b.inTangent;
            }
            return last.value;
        }
    }

    public sealed class AnimationClip : Object
    {
        internal struct Binding
        {
            public string Path;
            public Type Type;
            public string Property;
            public AnimationCurve Curve;
        }

        internal readonly List<Binding> Bindings = new List<Binding>();

        public bool legacy { get; set; }
        public float frameRate { get; set; } = 60f;
        public WrapMode wrapMode { get; set; }

        public float length
        {
            get
            {
                var result = 0f;
                foreach (var binding in Bindings)
                    if (binding.Curve.length > 0) result = Mathf.Max(result, binding.Curve[binding.Curve.length - 1].time);
                return result;
            }
        }

        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            Bindings.RemoveAll(b => b.Path == relativePath && b.Type == type && b.Property == propertyName);
            if (curve != null)
                Bindings.Add(new Binding { Path = relativePath, Type = type, Property = propertyName, Curve = curve });
        }

        /// <summary>
        /// The body is empty here; Unity rewrites the rotation curves so that neighbouring
        /// quaternion keys do not flip sign.
        /// </summary>
        public void EnsureQuaternionContinuity() { }

        /// <summary>Writes the clip's transform curves at the time onto the objects below root.</summary>
        public void SampleAnimation(GameObject go, float time)
        {
            var positions = new Dictionary<Transform, Vector3>();
            var scales = new Dictionary<Transform, Vector3>();
            var eulers = new Dictionary<Transform, Vector3>();
            var rotations = new Dictionary<Transform, Quaternion>();
            foreach (var binding in Bindings)
            {
                // Curves bound to other types are skipped here, whereas Unity's SampleAnimation
                // also writes properties of other components.
                if (binding.Type != typeof(Transform)) continue;
                var target = string.IsNullOrEmpty(binding.Path) ? go.transform : go.transform.Find(binding.Path);
                if (target == null) continue;
                var dot = binding.Property.LastIndexOf('.');
                if (dot < 0) continue;
                var field = binding.Property.Substring(0, dot);
                var axis = binding.Property.Substring(dot + 1);
                var value = binding.Curve.Evaluate(time);
                switch (field)
                {
                    case "m_LocalPosition":
                    case "localPosition":
                        positions[target] = SetAxis(positions.TryGetValue(target, out var p) ? p : target.localPosition, axis, value);
                        break;
                    case "m_LocalScale":
                    case "localScale":
                        scales[target] = SetAxis(scales.TryGetValue(target, out var s) ? s : target.localScale, axis, value);
                        break;
                    case "m_LocalEuler":
                    case "m_LocalEulerAngles":
                    case "localEulerAngles":
                    case "localEulerAnglesRaw":
                    case "localEulerAnglesBaked":
                        eulers[target] = SetAxis(eulers.TryGetValue(target, out var e) ? e : target.localEulerAngles, axis, value);
                        break;
                    case "m_LocalRotation":
                    case "localRotation":
                        var q = rotations.TryGetValue(target, out var r) ? r : target.localRotation;
                        if (axis == "x") q.x = value;
                        else if (axis == "y") q.y = value;
                        else if (axis == "z") q.z = value;
                        else if (axis == "w") q.w = value;
                        rotations[target] = q;
                        break;
                }
            }
            foreach (var pair in positions) pair.Key.localPosition = pair.Value;
            foreach (var pair in scales) pair.Key.localScale = pair.Value;
            foreach (var pair in eulers) pair.Key.localEulerAngles = pair.Value;
            foreach (var pair in rotations) pair.Key.localRotation = pair.Value.normalized;
        }

        static Vector3 SetAxis(Vector3 v, string axis, float value)
        {
            if (axis == "x") v.x = value;
            else if (axis == "y") v.y = value;
            else if (axis == "z") v.z = value;
            return v;
        }
    }

    public sealed class AnimationState
    {
        internal AnimationState(AnimationClip clip, string name)
        {
            this.clip = clip;
            this.name = name;
        }

        public AnimationClip clip { get; }
        public string name { get; set; }
        public bool enabled { get; set; }
        public float weight { get; set; }
        public float speed { get; set; } = 1f;
        public float time { get; set; }
        public WrapMode wrapMode { get; set; }
        public float length => clip.length;

        public float normalizedTime
        {
            get => length > 0f ? time / length : 0f;
            set => time = value * length;
        }

        /// <summary>The clip time that the state's wrap mode gives for its running time.</summary>
        internal float WrappedTime
        {
            get
            {
                var len = length;
                if (len <= 0f) return 0f;
                switch (wrapMode)
                {
                    case WrapMode.Loop: return Mathf.Repeat(time, len);
                    case WrapMode.PingPong: return Mathf.PingPong(time, len);
                    default: return Mathf.Clamp(time, 0f, len);
                }
            }
        }
    }

    public sealed class Animation : Behaviour, IEnumerable
    {
        readonly List<AnimationState> m_States = new List<AnimationState>();

        public AnimationClip clip { get; set; }
        public bool playAutomatically { get; set; } = true;
        public WrapMode wrapMode { get; set; }

        public bool isPlaying => m_States.Exists(s => s.enabled);

        public AnimationState this[string name] => m_States.Find(s => s.name == name);

        public void AddClip(AnimationClip clip, string newName)
        {
            RemoveClip(newName);
            m_States.Add(new AnimationState(clip, newName) { wrapMode = wrapMode });
        }

        public void RemoveClip(string clipName) => m_States.RemoveAll(s => s.name == clipName);

        public void RemoveClip(AnimationClip clip) => m_States.RemoveAll(s => s.clip == clip);

        public AnimationClip GetClip(string name) => this[name]?.clip;

        public int GetClipCount() => m_States.Count;

        public bool Play() => clip != null && Play(m_States.Find(s => s.clip == clip)?.name ?? "");

        public bool Play(string animation) => Play(animation, PlayMode.StopSameLayer);

        public bool Play(string animation, PlayMode mode)
        {
            var state = this[animation];
            if (state == null) return false;
            // The mode is ignored and every other state is disabled, whereas Unity's StopSameLayer
            // stops only states on the same layer.
            foreach (var other in m_States)
                if (other != state) { other.enabled = false; other.weight = 0f; }
            state.enabled = true;
            state.weight = 1f;
            return true;
        }

        public void Stop()
        {
            foreach (var state in m_States)
            {
                state.enabled = false;
                state.time = 0f;
            }
        }

        public void Stop(string name)
        {
            var state = this[name];
            if (state == null) return;
            state.enabled = false;
            state.time = 0f;
        }

        public bool IsPlaying(string name) => this[name]?.enabled ?? false;

        /// <summary>Writes every state with weight onto the objects at the state's current time.</summary>
        public void Sample()
        {
            // Each weighted state is written in turn at full strength, so a later state overwrites
            // an earlier one; Unity blends them by weight.
            foreach (var state in m_States)
                if (state.weight > 0f) state.clip.SampleAnimation(gameObject, state.WrappedTime);
        }

        bool m_Ticking;

        /// <summary>While enabled, playing states run on by each frame's time and are written onto the objects.</summary>
        internal override void CallMessage(string message)
        {
            // playAutomatically is never read, so enabling starts no clip here, unlike Unity,
            // which plays the default clip.
            if (message != "OnEnable" || m_Ticking) return;
            m_Ticking = true;
            PlayerLoop.AddPending(() =>
            {
                if (this == null || !isActiveAndEnabled)
                {
                    m_Ticking = false;
                    return true;
                }
                // A state is never stopped at its end here, so a non-looping state stays enabled
                // and isPlaying stays true; Unity stops it when its time runs out.
                foreach (var state in m_States)
                    if (state.enabled) state.time += Time.deltaTime * state.speed;
                Sample();
                return false;
            });
        }

        public IEnumerator GetEnumerator() => m_States.ToArray().GetEnumerator();
    }
}

namespace UnityEngine
{
    /// <summary>The mecanim animator: no state machine runs here.</summary>
    public class Animator : Behaviour { }

    public sealed class Avatar : Object { }
}
