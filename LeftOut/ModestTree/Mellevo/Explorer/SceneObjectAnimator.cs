using System;
using System.Collections.Generic;
using UnityEngine;
using Zenject;
using ModestTree;
using ModestTree.Util;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using UniRx;

namespace ModestTree.Mellevo.Explorer
{
    //
    // Handles basic animation of a SceneObject
    // NOTES:
    // *SceneObjects can be in 3 states: Stopped, Playing, Paused, in each of these states the AnimationName can be changed
    // *Animation 'Transition' can be scrubbed by the user or sent from another source
    //
    public class SceneObjectAnimator : DisposableCollectorBase
    {
        #region Fields

        readonly SceneObjectView _sceneObjectView;
        readonly Animation _animation;

        //Used to track if the PlayOnce animation has been started / completed a run-through
        bool _playOnceStarted;
        bool _playOnceComplete;

        //Used to skip all time or state-based processing if enabled == false
        bool _isEnabled;
        bool _previewing;

        //Store the target animation that we're attempting to change to
        // Also, current animation for clarity of when we're transitioning
        string _currentAnimationName;
        string _desiredAnimationName;
        WrapMode _wrapMode;
        bool _isPlaying;
        bool _shouldPlay;

        public bool IsEnabled
        {
            get { return _isEnabled; }
        }

        public bool TransitionRequired
        {
            get { return _currentAnimationName != _desiredAnimationName; }
        }

        public IReadOnlyReactiveProperty<bool> IsPaused
        {
            get { return _isPaused; }
        }

        public IReadOnlyReactiveProperty<string> AnimationName
        {
            get { return _animationName; }
        }

        public IReadOnlyReactiveProperty<float> NormalizedTime
        {
            get { return _normalizedTime; }
        }

        public IReadOnlyReactiveProperty<float> PlaySpeed
        {
            get { return _playSpeed; }
        }

        public IReadOnlyReactiveProperty<AnimationData.AnimationPlayModes> PlayMode
        {
            get { return _playMode; }
        }

        readonly ReactiveProperty<bool> _isPaused = new ReactiveProperty<bool>();
        readonly ReactiveProperty<string> _animationName = new ReactiveProperty<string>();
        readonly ReactiveProperty<float> _normalizedTime = new ReactiveProperty<float>();
        readonly ReactiveProperty<float> _playSpeed = new ReactiveProperty<float>();
        readonly ReactiveProperty<AnimationData.AnimationPlayModes> _playMode = new ReactiveProperty<AnimationData.AnimationPlayModes>();

        #endregion

        #region Constructor

        public SceneObjectAnimator(SceneObjectView sceneObjectView)
        {
            _sceneObjectView = sceneObjectView;

            //Find and reset Animation component
            _animation = _sceneObjectView.Transform.GetComponent<Animation>();

            //Generate and set animation clip
            var animationClip = GenerateDefaultAnimation(_animation.transform);
            // The whole object holds one generated clip under the default name, made from its
            // hierarchy's pose at construction time.
            _animation.AddClip(animationClip, AnimationData.Defaults.AnimationName);
            _animation.Stop();
            _animation.wrapMode = WrapMode.Once;
            _animation.playAutomatically = false;

            //Setup defaults
            _desiredAnimationName = _currentAnimationName = AnimationData.Defaults.AnimationName;
            _animationName.Value = AnimationData.Defaults.AnimationName;
            _normalizedTime.Value = 0f;
            _playSpeed.Value = 1f;
            _wrapMode = WrapMode.ClampForever;
            _shouldPlay = false;

            //Initializing the animation saves us the NPE related
            foreach (AnimationState state in _animation)
            {
                state.weight = 0f;
                state.enabled = false;
                state.normalizedTime = _normalizedTime.Value;
                state.wrapMode = _wrapMode;
                state.speed = _playSpeed.Value;
            }
        }

        public override void Dispose()
        {
            // Reset animation states
            if (_animation != null)
            {
                StopAnimation();
            }

            base.Dispose();
        }

        #endregion

        #region Simulation

        // Called from the animation system after it has changed the state of
        // this SceneObjectView
        public void Tick()
        {
            // Short circuit when disabled
            if (_previewing || !_isEnabled)
            {
                return;
            }

            // React to state change
            if (_shouldPlay && !_animation[_currentAnimationName].enabled)
            {
                // Play once:
                // To account for setting the normalized time to 0 (which disables the animation)
                if (_wrapMode == WrapMode.Once && _playOnceStarted)
                {
                    _playOnceComplete = true;
                    StopAnimation();
                }
                else
                {
                    // After a Once run has finished, a new play restarts from 0 rather than from
                    // the clamped end time.
                    if (_playOnceComplete)
                    {
                        _normalizedTime.Value = 0f;
                    }
                    PlayAnimation();
                }
            }
            // React to state change
            else if (!_shouldPlay && _animation[_currentAnimationName].enabled)
            {
                // Playing, but should not be playing
                StopAnimation();
            }
            else if (_shouldPlay && _animation[_currentAnimationName].enabled)
            {
                // Playing animation
                // The offset prevents acumilation of floating point error
                if (_wrapMode == WrapMode.PingPong)
                {
                    _normalizedTime.Value = Mathf.PingPong(_animation[_currentAnimationName].normalizedTime, 1.0f);
                }
                else
                {
                    _normalizedTime.Value = Mathf.Repeat(_animation[_currentAnimationName].normalizedTime, 1.0f);
                }
            }
            else
            {
                // Not playing animation, but a desired normalized time may have been set, so sample the result
                if (_normalizedTime.Value != _animation[_currentAnimationName].normalizedTime)
                {
                    SampleAnimation(_currentAnimationName, _normalizedTime.Value);
                }
            }
        }

        #endregion

        #region Public methods

        public void Start()
        {
            _isEnabled = true;
            _playOnceStarted = false;

            // Outside an update loop we need to set the state here
            // Once enabled we can only modify outside of an update loop
            // We want all animations (layers) blended out except the desired one
            // Otherwise the animation will play back toward the mesh's pose
            _currentAnimationName = _desiredAnimationName;
            _animationName.Value = _currentAnimationName;
            foreach (AnimationState state in _animation)
            {
                state.weight = 0f;
                state.enabled = false;
            }

            //Set this particular animation
            _animation[_currentAnimationName].weight = 1f;
            _animation[_currentAnimationName].enabled = false;

            // Vital: Otherwise we will play back using the animation name that we last set
            _animation.clip = _animation[_currentAnimationName].clip;
        }

        /// <summary>
        /// Stop only acts while enabled, so calling it twice is harmless.
        /// </summary>
        public void Stop()
        {
            if (_isEnabled)
            {
                StopAnimation();
                _isEnabled = false;
            }
        }

        public void ApplyData( AnimationData data )
        {
            // A null field in the data means "unchanged", so a partial update leaves the other
            // settings as they are.
            if(data.IsPaused != null) {
                _isPaused.Value = data.IsPaused.Value;
                // Clearing the started flag means the next Tick treats a disabled state as a new
                // play and not as a finished Once run.
                _shouldPlay = !_isPaused.Value;
                _playOnceStarted = false;
            }

            if(!string.IsNullOrEmpty(data.AnimationName)) {
                _animationName.Value = data.AnimationName;
                _desiredAnimationName = data.AnimationName;
            }

            if(data.AnimationPlayMode != null) {
                _playMode.Value = data.AnimationPlayMode.Value;
                // The conversion throws for any play mode other than Loop, Once and PingPong.
                _wrapMode = ConvertPlayModeToWrapMode(_playMode.Value);

                foreach(AnimationState state in _animation)
                {
                    state.wrapMode = _wrapMode;
                }
            }

            if(data.AnimationPlaySpeed != null) {
                _playSpeed.Value = data.AnimationPlaySpeed.Value;


                foreach(AnimationState state in _animation)
                {
                    state.speed = _playSpeed.Value;
                }
            }

            if(data.AnimationNormalizedTime != null) {
                _normalizedTime.Value = data.AnimationNormalizedTime.Value;
                _playOnceComplete = false;

                // A playing state has its time moved at once. When stopped, the new value is
                // picked up by the sampling branch in Tick instead.
                if(_animation[_currentAnimationName].enabled) {
                    _animation[_currentAnimationName].normalizedTime = _normalizedTime.Value;
                }
            }
        }

        //<summary>
        // Resets animation values to the defaults (defined in AnimationData.Defaults)
        // Called by upstream klasses when we want to reset values (but don't want to send changes across the wire)
        //</summary>
        public void ResetToDefault()
        {
            _isPaused.Value = AnimationData.Defaults.IsPaused;
            _animationName.Value = AnimationData.Defaults.AnimationName;
            _playMode.Value = AnimationData.Defaults.AnimationPlayMode;
            _playSpeed.Value = AnimationData.Defaults.AnimationPlaySpeed;
            _normalizedTime.Value = AnimationData.Defaults.AnimationNormalizedTime;
        }

        //<summary>
        // Returns the duration of the clip for confgiuring UI elements externally
        //</summary>
        public float GetAnimationLength(string animationName, AnimationData.AnimationPlayModes playMode)
        {
            // Looping modes have no end, so they report infinity, and callers must handle a
            // non-finite length.
            if (playMode == AnimationData.AnimationPlayModes.Loop || 
            playMode == AnimationData.AnimationPlayModes.PingPong)
            {
                return Mathf.Infinity;
            }

            return _animation[animationName].length;
        }

        public void PlayAnimationPreview()
        {
            // A preview always starts from 0, and StopAnimationPreview puts back the time that was
            // set before the preview. The 0 is set after PlayAnimation, which applies the stored
            // time.
            _previewing = true;
            PlayAnimation();
            _animation[_currentAnimationName].normalizedTime = 0f;
        }

        public void StopAnimationPreview()
        {
            _animation[_currentAnimationName].normalizedTime = _normalizedTime.Value;
            _previewing = false;
            StopAnimation();
        }

        #endregion

        #region Animation tracking

        void PlayAnimation()
        {
            _animation[_currentAnimationName].weight = 1f;
            _animation[_currentAnimationName].enabled = true;

            // Even though Play() resets, we need to do this because
            // Play() doesn't seem to work when it's called starting
            // at the end of the animation (1)
            _animation.Play();
            // The stored time is applied after Play, because Play resets the state time.
            _animation[_currentAnimationName].normalizedTime = _normalizedTime.Value;

            // Track animation states
            _playOnceStarted = true;
            _playOnceComplete = false;
        }

        void StopAnimation()
        {
            // Reset animation states
            _animation.Stop();
            _animation[_currentAnimationName].weight = 0f;
            _animation[_currentAnimationName].enabled = false;

            // Seems to be needed to force-reset this component by switching clips
            // Otherwise there can be odd behaviour (strange states during manual scrubbing)
            SampleAnimation(_currentAnimationName, _normalizedTime.Value);

            // Rather than store another variable which is pretty much the inverse of the above
            _isPaused.Value = true;
        }

        // Sample the animation by temporarily changing parameters
        // then returning those same parameters - allows setting arbitrary
        // values on the 'inactive' layer for animation preview
        void SampleAnimation(string animationName, float normalizedTime)
        {
            var oldWeight = _animation[animationName].weight;
            var oldEnabled = _animation[animationName].enabled;
            // This takes the clip of the current animation, not of the sampled one, so that the
            // active clip can be restored when the sampled name differs.
            var oldClip = _animation[_currentAnimationName].clip;

            _animation[animationName].weight = 1f;
            _animation[animationName].enabled = true;
            _animation[animationName].normalizedTime = normalizedTime;
            _animation.clip = _animation[animationName].clip;
            // Play, Sample and Stop together write the pose for that one time and then leave the
            // component not playing; the saved weight, enabled flag and clip are put back
            // afterwards.
            _animation.Play();
            _animation.Sample();
            _animation.Stop();

            _animation[animationName].weight = oldWeight;
            _animation[animationName].enabled = oldEnabled;
            _animation.clip = oldClip;
        }

        #endregion

        #region Transition animation

        public Dictionary<Pid, AnimationSnapshot> GetCurrentSnapshot()
        {
            var result = new Dictionary<Pid, AnimationSnapshot>();
            PopulateSnapshotRecursivly(_sceneObjectView, result);
            return result;
        }

        public AnimationTransition GenerateAnimationTransition()
        {
            //Initialize with 'mid' and 'start' pose animation
            var midPoseSnapshot = new Dictionary<Pid, AnimationSnapshot>();
            var startPoseSnapshot = new Dictionary<Pid, AnimationSnapshot>();

            //populate start pose
            PopulateSnapshotRecursivly(_sceneObjectView, startPoseSnapshot);

            //reset scene object
            ApplyDefaultRecursivly(_sceneObjectView);

            //transition to new animation
            SampleAnimation(_animationName.Value, _normalizedTime.Value);

            //populate mid pose
            PopulateSnapshotRecursivly(_sceneObjectView, midPoseSnapshot);

            //restore the scene object
            ApplySnapshotRecursivly(_sceneObjectView, startPoseSnapshot);

            //send transition
            return new AnimationTransition
            {
                StartPose = startPoseSnapshot,
                EndPose = midPoseSnapshot
            };
        }

        #region Internal methods

        static void PopulateSnapshotRecursivly(SceneObjectView view, Dictionary<Pid, AnimationSnapshot> snapshotDictionary)
        {
            // Dictionary.Add throws on a duplicate key, so every view in one hierarchy must carry
            // a distinct Id, and each call needs a fresh dictionary.
            snapshotDictionary.Add(view.Id, new AnimationSnapshot()
            {
                Position = view.Transform.localPosition,
                Rotation = view.Transform.localRotation
            });

            for (int i = 0; i < view.Children.Count; i++)
            {
                PopulateSnapshotRecursivly(view.Children[i], snapshotDictionary);
            }
        }

        static void ApplySnapshotRecursivly(SceneObjectView view, Dictionary<Pid, AnimationSnapshot> snapshotDictionary)
        {
            //retrieve snapshot of the pose

            AnimationSnapshot poseSettings;
            // Views with no entry in the snapshot keep their current pose, and their children are
            // still visited.
            if (snapshotDictionary.TryGetValue(
                view.Id, out poseSettings))
            {

                //set the overriden pose
                view.Transform.localPosition = poseSettings.Position;
                view.Transform.localRotation = poseSettings.Rotation;
            }

            for (int i = 0; i < view.Children.Count; i++)
            {
                ApplySnapshotRecursivly(view.Children[i], snapshotDictionary);
            }
        }

        static void ApplyDefaultRecursivly(SceneObjectView view)
        {
            view.Transform.localPosition = view.ModelPosition;
            view.Transform.localRotation = view.ModelRotation;

            for (int i = 0; i < view.Children.Count; i++)
            {
                ApplyDefaultRecursivly(view.Children[i]);
            }
        }

        #endregion

        #endregion

        #region Utilities

        static WrapMode ConvertPlayModeToWrapMode(AnimationData.AnimationPlayModes mode)
        {
            // https://docs.unity3d.com/ScriptReference/WrapMode.html
            switch (mode)
            {
                case AnimationData.AnimationPlayModes.Loop:
                    return WrapMode.Loop;
                case AnimationData.AnimationPlayModes.Once:
                    return WrapMode.Once;
                case AnimationData.AnimationPlayModes.PingPong:
                    return WrapMode.PingPong;
                default:
                    throw Assert.CreateException("No WrapMode for AnimationData.AnimationPlayModes '{0}'", mode);
            }
        }

        // Create an animationClip from the object hierarchy
        static AnimationClip GenerateDefaultAnimation(Transform animationRoot)
        {
            var keys = new Dictionary<string, CustomAnimClip.KeyframeData>();
            // The empty path is the key for the root transform itself. Each descendant is keyed by
            // its path from the root, so two descendants with the same relative path would make
            // Add throw.
            keys.Add("", new CustomAnimClip.KeyframeData
            {
                LocalPosition = animationRoot.localPosition,
                LocalRotation = animationRoot.localRotation,
                LocalScale = animationRoot.localScale
            });
            foreach (var child in animationRoot.GetDescendants())
            {
                keys.Add(child.GetPathRelativeToParent(animationRoot), new CustomAnimClip.KeyframeData
                {
                    LocalPosition = child.localPosition,
                    LocalRotation = child.localRotation,
                    LocalScale = child.localScale
                });
            }

            var customAnimClip = new CustomAnimClip(keys);
            return customAnimClip.Clip;
        }

        #endregion

        #region Classes

        // Captures position and local rotation of each SceneObjectView in the scene
        public class AnimationTransition
        {
            public Dictionary<Pid, AnimationSnapshot> StartPose;
            public Dictionary<Pid, AnimationSnapshot> MidPose;
            public Dictionary<Pid, AnimationSnapshot> EndPose;
        }

        // Captures position and local rotation of each SceneObjectView in the scene
        public class AnimationSnapshot
        {
            public Vector3 Position;
            public Quaternion Rotation;
        }
        #endregion

        #region Classes

        public class Factory : PlaceholderFactory<SceneObjectView, SceneObjectAnimator>
        {
        }

        #endregion
    }
}
