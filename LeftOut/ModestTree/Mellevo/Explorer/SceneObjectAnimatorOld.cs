/*
 * Drives the legacy Animation component on a scene object's view. The constructor stops every clip
 * state and gathers the clip names, ApplyData records the desired clip, pause state, play mode,
 * speed and normalized time, and Start makes the desired clip the current one. Tick, called
 * repeatedly after Start, starts, stops or mirrors playback into the reactive properties, and
 * raises AnimationFinishedStream when a play-once clip ends. The default animation name means "no
 * clip", so choosing it restores each view's base transform instead of sampling a clip.
 * GetAnimationData writes this state back in a form ApplyData accepts, and
 * GenerateAnimationTransition captures before and after poses keyed by Pid.
 */
using System.Collections.Generic;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class SceneObjectAnimatorOld : DisposableCollectorBase
    {
        /// <summary>
        /// Poses keyed by view Pid; GenerateAnimationTransition fills StartPose and EndPose.
        /// </summary>
        public class AnimationTransition
        {
            public Dictionary<Pid, AnimationSnapshot> StartPose;
            public Dictionary<Pid, AnimationSnapshot> MidPose;
            public Dictionary<Pid, AnimationSnapshot> EndPose;
        }

        /// <summary>
        /// Local position and rotation of one view; scale is not captured.
        /// </summary>
        public class AnimationSnapshot
        {
            public Vector3 Position;
            public Quaternion Rotation;
        }

        /// <summary>
        /// Observable state, exposed read-only through the properties below.
        /// </summary>
        readonly ReactiveProperty<bool> _isEnabled = new();
        readonly ReactiveProperty<bool> _isPaused = new();
        readonly ReactiveProperty<string> _animationName = new();
        readonly ReactiveProperty<float> _animationTime = new();
        readonly ReactiveProperty<float> _playSpeed = new();
        readonly ReactiveProperty<AnimationData.AnimationPlayModes> _playMode = new();
        readonly ReactiveCollection<string> _animationNames = new();

        /// <summary>
        /// Each handle in this list is disposed in Dispose.
        /// </summary>
        readonly List<AssetHandle<AnimationClip>> _animationHandles = new();

        readonly SceneObjectView _sceneObjectView;
        Animation _animation;

        readonly Subject<string> _animationFinished = new();

        /// <summary>
        /// Set by PlayAnimation; lets Tick tell a play-once clip that has not started yet from one
        /// that has run to its end. Start clears it, and so does ApplyData when the animator was
        /// paused.
        /// </summary>
        bool _playOnceStarted;
        /// <summary>
        /// Makes GetAnimationData report time 0 for a finished play-once clip.
        /// </summary>
        bool _playOnceComplete;
        bool _isStarted;
        /// <summary>
        /// While set, Tick only copies the clip time and skips all play/stop logic.
        /// </summary>
        bool _previewing;

        /// <summary>
        /// Time the caller asked for; PlayAnimation restarts from it every time, and
        /// SampleAnimation poses at it.
        /// </summary>
        float _userSetNormalizedTime;

        /// <summary>
        /// Current is the clip in use since the last Start; desired is what ApplyData chose. They
        /// differ until Start copies desired into current.
        /// </summary>
        string _currentAnimationName;
        string _desiredAnimationName;
        /// <summary>
        /// Wrap mode pushed onto every state; ClampForever until ApplyData derives one from a play
        /// mode.
        /// </summary>
        WrapMode _wrapMode;
        /// <summary>
        /// Tick plays the current clip only while this is true; StopAnimation and ResetToDefault
        /// clear it.
        /// </summary>
        bool _shouldPlay;

        public SceneObjectAnimatorOld(SceneObjectView sceneObjectView)
        {
            _sceneObjectView = sceneObjectView;
            // Needs an Animation component on the view's transform; the calls below use it at
            // once.
            _animation = _sceneObjectView.Transform.GetComponent<Animation>();

            _animation.Stop();
            _animation.wrapMode = WrapMode.Once;
            // Nothing plays until PlayAnimation enables a state and calls Play.
            _animation.playAutomatically = false;

            _desiredAnimationName = AnimationData.Defaults.AnimationName;
            _currentAnimationName = AnimationData.Defaults.AnimationName;

            _animationName.Value = AnimationData.Defaults.AnimationName;
            _animationTime.Value = 0f;
            _playSpeed.Value = 1f;

            _wrapMode = WrapMode.ClampForever;
            _shouldPlay = false;

            // The default name goes first, and a state with the same name is not added again, so
            // the list holds it once.
            _animationNames.Add(AnimationData.Defaults.AnimationName);
            foreach (AnimationState state in _animation)
            {
                if (state.name != AnimationData.Defaults.AnimationName)
                {
                    _animationNames.Add(state.name);
                }

                // Every state starts disabled with weight 0 and no clip affects the pose until
                // Start and Tick turn one on.
                state.weight = 0f;
                state.enabled = false;
                state.normalizedTime = _animationTime.Value;
                state.wrapMode = _wrapMode;
                state.speed = _playSpeed.Value;
            }
        }

        public bool IsStarted => _isStarted;

        public bool TransitionRequired => _currentAnimationName != _desiredAnimationName;

        public IReadOnlyReactiveProperty<bool> IsEnabled => _isEnabled;

        public IReadOnlyReactiveProperty<bool> IsPaused => _isPaused;

        public IReadOnlyReactiveProperty<string> AnimationName => _animationName;

        public IReadOnlyReactiveProperty<float> AnimationTime => _animationTime;

        public IReadOnlyReactiveProperty<float> PlaySpeed => _playSpeed;

        public IReadOnlyReactiveProperty<AnimationData.AnimationPlayModes> PlayMode => _playMode;

        public IReadOnlyReactiveCollection<string> AnimationNames => _animationNames;

        public IObservableRx<string> AnimationFinishedStream => _animationFinished;

        /// <summary>
        /// Stops playback while the component is still referenced, then releases the clip handles.
        /// </summary>
        public override void Dispose()
        {
            if (_animation != null)
            {
                StopAnimation();
            }

            foreach (AssetHandle<AnimationClip> h in _animationHandles)
            {
                h?.Dispose();
            }

            _animation = null;

            base.Dispose();
        }

        /// <summary>
        /// In preview only the time is mirrored. Otherwise nothing happens before Start. For the
        /// default name a pending play request is turned into a one-time stop and base-pose
        /// restore, and _shouldPlay is cleared so it does not repeat.
        /// </summary>
        public void Tick()
        {
            if (_previewing)
            {
                _animationTime.Value = _animation[_currentAnimationName].normalizedTime;
            }
            else
            {
                if (_isStarted)
                {
                    if (_currentAnimationName == AnimationData.Defaults.AnimationName)
                    {
                        if (_shouldPlay)
                        {
                            _animation.Stop();
                            _isPaused.Value = true;
                            _shouldPlay = false;
                            ApplyDefaultTransformRecursively(_sceneObjectView);
                        }
                    }
                    else
                    {
                        if (_isStarted)
                        {
                            // A disabled state while play is requested means either a clip not
                            // started yet or a clip that has run out and been disabled by the
                            // component.
                            if (_shouldPlay && !_animation[_currentAnimationName].enabled)
                            {
                                // Loop and PingPong clips are simply started again. For Once, the
                                // first pass plays it and sets _playOnceStarted; the next time the
                                // state is found disabled it has finished, so time is set to 1,
                                // the finished event fires and StopAnimation pauses.
                                if (_wrapMode != WrapMode.Once || !_playOnceStarted)
                                {
                                    PlayAnimation();
                                }
                                else
                                {
                                    if (_playOnceStarted)
                                    {
                                        _playOnceComplete = true;
                                        _animationTime.Value = 1f;
                                        _animationFinished.OnNext(_currentAnimationName);
                                    }

                                    StopAnimation();
                                }
                            }

                            else if (!_shouldPlay && _animation[_currentAnimationName].enabled)
                            {
                                // Pause was requested while the clip was still running.
                                StopAnimation();
                            }
                            else if (_shouldPlay && _animation[_currentAnimationName].enabled)
                            {
                                // Normal playback: publish the clip's normalized time.
                                _animationTime.Value = _animation[_currentAnimationName].normalizedTime;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Commits the desired clip. All states are reset; for the default name nothing more is set
        /// up. For a real clip the state gets weight 1 but stays disabled at the user time, so
        /// Tick's "play requested and not enabled" branch starts it.
        /// </summary>
        public void Start()
        {
            _isStarted = true;
            _playOnceStarted = false;

            _currentAnimationName = _desiredAnimationName;
            _animationName.Value = _currentAnimationName;

            foreach (AnimationState state in _animation)
            {
                state.weight = 0f;
                state.enabled = false;
            }

            if (_currentAnimationName == AnimationData.Defaults.AnimationName)
            {
                return;
            }

            // Setup the animating clip
            _animation[_currentAnimationName].weight = 1f;
            _animation[_currentAnimationName].enabled = false;
            _animation[_currentAnimationName].normalizedTime = _userSetNormalizedTime;

            // Play() without a name plays this clip, which PlayAnimation relies on.
            _animation.clip = _animation[_currentAnimationName].clip;
        }

        public void Stop()
        {
            // Only a started animator is stopped; Tick does nothing until the next Start.
            if (_isStarted)
            {
                StopAnimation();
                _isStarted = false;
            }
        }

        /// <summary>
        /// With applyFull, every field missing from data, or all of them when data is null, takes
        /// its default, so the whole state is replaced. Otherwise only fields with values are
        /// applied and data must not be null. A new name only changes the desired clip; it takes
        /// effect at the next Start.
        /// </summary>
        public void ApplyData(AnimationData data, bool applyFull)
        {
            if (applyFull)
            {
                // Store and 'normalize' the data
                bool enabled = data is { AnimationEnabled: not null } ? data.AnimationEnabled.Value : AnimationData.Defaults.AnimationEnabled;
                bool isPaused = data is { IsPaused: not null } ? data.IsPaused.Value : AnimationData.Defaults.IsPaused;
                string animationName = !string.IsNullOrEmpty(data?.AnimationName) ? data.AnimationName : AnimationData.Defaults.AnimationName;
                float animationSpeed = data is { AnimationPlaySpeed: not null } ? data.AnimationPlaySpeed.Value : AnimationData.Defaults.AnimationPlaySpeed;
                float normalizedTime = data is { AnimationNormalizedTime: not null } ? data.AnimationNormalizedTime.Value : AnimationData.Defaults.AnimationNormalizedTime;
                AnimationData.AnimationPlayModes playMode = data is { AnimationPlayMode: not null } ? data.AnimationPlayMode.Value : AnimationData.Defaults.AnimationPlayMode;

                // Set master object data
                _isEnabled.Value = enabled;

                // Any update that finds the animator paused clears _playOnceStarted, so a
                // play-once clip that already finished (StopAnimation pauses) can run again.
                bool wasPaused = _isPaused.Value;
                _isPaused.Value = isPaused;
                _shouldPlay = !isPaused;

                if (wasPaused)
                {
                    _playOnceStarted = false;
                }

                // An unknown name is logged and replaced by the default name, which means no clip.
                if (!_animationNames.Contains(animationName))
                {
                    Log.Error($"Attempted to set desired animation to '{animationName}' when it does not exist!");

                    animationName = AnimationData.Defaults.AnimationName;
                }

                _animationName.Value = animationName;
                _desiredAnimationName = animationName;

                _playMode.Value = playMode;
                _playSpeed.Value = animationSpeed;

                // Play modes other than Loop, PlayOnce and PingPong throw here.
                _wrapMode = ConvertPlayModeToWrapMode(playMode);

                // Wrap mode and speed go to every state, not only the current one.
                foreach (AnimationState state in _animation)
                {
                    state.wrapMode = _wrapMode;
                    state.speed = animationSpeed;
                }

                _userSetNormalizedTime = normalizedTime;
                _animationTime.Value = _userSetNormalizedTime;

                // Set current animation time
                if (_currentAnimationName != AnimationData.Defaults.AnimationName && !TransitionRequired)
                {
                    // Only when the current clip is real and is still the desired one: the pose is
                    // sampled at the new time right away, so it shows even while paused.
                    SampleAnimation(_currentAnimationName, _userSetNormalizedTime);
                    _animation[_currentAnimationName].normalizedTime = _userSetNormalizedTime;
                }

                // A fresh apply means a finished play-once clip is no longer reported as complete.
                _playOnceComplete = false;
            }
            else
            {
                // Only apply the data expressly provided in the instruction

                if (data.AnimationEnabled.HasValue)
                {
                    _isEnabled.Value = data.AnimationEnabled.Value;
                }

                if (data.IsPaused.HasValue)
                {
                    bool wasPaused = _isPaused.Value;
                    _isPaused.Value = data.IsPaused.Value;
                    _shouldPlay = !_isPaused.Value;
                    if (wasPaused)
                    {
                        _playOnceStarted = false;
                    }
                }

                // An empty or null name leaves the desired clip unchanged.
                if (!string.IsNullOrEmpty(data.AnimationName))
                {
                    if (!_animationNames.Contains(data.AnimationName))
                    {
                        Log.Error($"Attempted to set desired animation to '{data.AnimationName}' when it does not exist!");

                        // Same fallback as the full path: unknown names become the default name.
                        _animationName.Value = AnimationData.Defaults.AnimationName;
                        _desiredAnimationName = AnimationData.Defaults.AnimationName;
                    }
                    else
                    {
                        _animationName.Value = data.AnimationName;
                        _desiredAnimationName = data.AnimationName;
                    }
                }

                if (data.AnimationPlayMode.HasValue)
                {
                    _playMode.Value = data.AnimationPlayMode.Value;
                    // Throws for play modes other than the three mapped ones.
                    _wrapMode = ConvertPlayModeToWrapMode(_playMode.Value);

                    foreach (AnimationState state in _animation)
                    {
                        state.wrapMode = _wrapMode;
                    }
                }

                if (data.AnimationPlaySpeed.HasValue)
                {
                    _playSpeed.Value = data.AnimationPlaySpeed.Value;
                    foreach (AnimationState state in _animation)
                    {
                        state.speed = _playSpeed.Value;
                    }
                }

                if (data.AnimationNormalizedTime.HasValue)
                {
                    _userSetNormalizedTime = data.AnimationNormalizedTime.Value;
                    _animationTime.Value = _userSetNormalizedTime;

                    // Set current animation time
                    if (_currentAnimationName != AnimationData.Defaults.AnimationName && !TransitionRequired)
                    {
                        // Same condition as in the full path: sample only when the current clip is
                        // real and no transition is pending.
                        SampleAnimation(_currentAnimationName, _userSetNormalizedTime);
                        _animation[_currentAnimationName].normalizedTime = _userSetNormalizedTime;
                    }
                }

                _playOnceComplete = false;
            }
        }

        /// <summary>
        /// Writes pause state, name, play mode, speed and a time wrapped into 0..1;
        /// AnimationEnabled is not written.
        /// </summary>
        public void GetAnimationData(AnimationData data)
        {
            // Used to create a snapshot of the current animation data
            // Can be applied later using ApplyData()

            // Apply isPaused
            data.IsPaused = _isPaused.Value;

            // Set all animation related data
            data.AnimationName = _animationName.Value;
            data.AnimationPlayMode = _playMode.Value;
            data.AnimationPlaySpeed = _playSpeed.Value;

            // A finished play-once clip is saved at 0 so applying the data again starts it from
            // the beginning.
            if (_playMode.Value == AnimationData.AnimationPlayModes.PlayOnce && _playOnceComplete)
            {
                data.AnimationNormalizedTime = 0f;
            }
            else if (_playMode.Value == AnimationData.AnimationPlayModes.PingPong)
            {
                // PingPong folds time back: 1.3 becomes 0.7.
                data.AnimationNormalizedTime = Mathf.PingPong(_animationTime.Value, 1f);
            }
            else
            {
                // Other modes wrap: 1.3 becomes 0.3.
                data.AnimationNormalizedTime = Mathf.Repeat(_animationTime.Value, 1f);
            }
        }

        /// <summary>
        /// Only this controller's fields change; the component's states, _wrapMode,
        /// _userSetNormalizedTime and the current pose are left as they are.
        /// </summary>
        public void ResetToDefault()
        {
            _shouldPlay = false;
            _isPaused.Value = true;
            _animationName.Value = AnimationData.Defaults.AnimationName;

            _currentAnimationName = AnimationData.Defaults.AnimationName;
            _desiredAnimationName = AnimationData.Defaults.AnimationName;

            _playMode.Value = AnimationData.Defaults.AnimationPlayMode;
            _playSpeed.Value = AnimationData.Defaults.AnimationPlaySpeed;
            _animationTime.Value = AnimationData.Defaults.AnimationNormalizedTime;
        }

        /// <summary>
        /// Returns 0 with an error for names not in the list, infinity for Loop and PingPong,
        /// otherwise the clip's length from its state, or 0 when no clip by that name exists.
        /// </summary>
        public float GetAnimationLength(string animationName, AnimationData.AnimationPlayModes playMode)
        {
            if (!_animationNames.Contains(animationName))
            {
                Log.Error("Attempted to get length of a missing animation");
                return 0f;
            }

            if (playMode == AnimationData.AnimationPlayModes.Loop
                || playMode == AnimationData.AnimationPlayModes.PingPong)
            {
                return Mathf.Infinity;
            }

            return _animation.GetClip(animationName) != null ? _animation[animationName].length : 0f;
        }

        /// <summary>
        /// Plays the current clip from the user time regardless of pause state; expects Start to
        /// have made a real clip current. Tick then only reports its time.
        /// </summary>
        public void PlayAnimationPreview()
        {
            _animation[_currentAnimationName].normalizedTime = _userSetNormalizedTime;
            _previewing = true;
            PlayAnimation();
        }

        /// <summary>
        /// Leaves preview even after Dispose has cleared the component; otherwise stops, which also
        /// marks paused, and poses the view back at the user time.
        /// </summary>
        public void StopAnimationPreview()
        {
            _previewing = false;

            if (_animation == null)
            {
                return;
            }

            StopAnimation();

            // Reset animation to user set normalized time
            _animationTime.Value = _userSetNormalizedTime;
            SampleAnimation(_currentAnimationName, _userSetNormalizedTime);

            // Live in edit mode, the animator does not reset the animation normalized time
            if (_animation.GetClip(_currentAnimationName) != null)
            {
                _animation[_currentAnimationName].normalizedTime = _userSetNormalizedTime;
            }
        }

        /// <summary>
        /// Always restarts from the user time, not from where the clip was last stopped.
        /// </summary>
        void PlayAnimation()
        {
            _animation[_currentAnimationName].weight = 1f;
            _animation[_currentAnimationName].enabled = true;
            _animation[_currentAnimationName].normalizedTime = _userSetNormalizedTime;
            _animation.Play();

            _playOnceStarted = true;
            _playOnceComplete = false;
        }

        /// <summary>
        /// Also marks the animator paused and clears _shouldPlay, so only ApplyData can request
        /// play again.
        /// </summary>
        void StopAnimation()
        {
            _animation.Stop();

            // State changes are skipped when no clip by the current name exists.
            if (_animation.GetClip(_currentAnimationName) != null)
            {
                _animation[_currentAnimationName].weight = 0f;
                _animation[_currentAnimationName].enabled = false;
            }

            _isPaused.Value = true;
            _shouldPlay = false;
        }

        /// <summary>
        /// Poses the hierarchy at a given time without leaving it playing: the state is briefly
        /// enabled at weight 1, played, sampled and stopped, then its weight and enabled flag are
        /// restored. The component's clip is set back to the current clip, or to null when the
        /// current name is the default.
        /// </summary>
        void SampleAnimation(string animationName, float normalizedTime)
        {
            if (animationName == AnimationData.Defaults.AnimationName)
            {
                ApplyDefaultTransformRecursively(_sceneObjectView);
                return;
            }

            float originalWeight = _animation[animationName].weight;
            bool originalEnabled = _animation[animationName].enabled;

            AnimationClip tempClip = null;
            if (_currentAnimationName != AnimationData.Defaults.AnimationName)
            {
                tempClip = _animation[_currentAnimationName].clip;
            }

            _animation[animationName].weight = 1f;
            _animation[animationName].enabled = true;
            _animation[animationName].normalizedTime = normalizedTime;

            // Sample current start animation
            _animation.clip = _animation[animationName].clip;
            _animation.Play();
            _animation.Sample();
            _animation.Stop();

            // Reset modified animation
            _animation[animationName].weight = originalWeight;
            _animation[animationName].enabled = originalEnabled;

            _animation.clip = tempClip;
        }

        /// <summary>
        /// Restores position, rotation and scale on the view and all descendants.
        /// </summary>
        void ApplyDefaultTransformRecursively(SceneObjectView view)
        {
            view.Transform.localPosition = view.BasePosition;
            view.Transform.localRotation = view.BaseRotation;
            view.Transform.localScale = view.BaseScale;

            foreach (SceneObjectView child in view.Children)
            {
                ApplyDefaultTransformRecursively(child);
            }
        }

        /// <summary>
        /// Reads the pose without changing it, depth-first from the root view.
        /// </summary>
        public Dictionary<Pid, AnimationSnapshot> GetCurrentSnapshot()
        {
            // Return a pose reflecting an animations current playback state
            Dictionary<Pid, AnimationSnapshot> pose = new();

            PopulateSnapshotRecursivly(_sceneObjectView, pose);

            return pose;
        }

        /// <summary>
        /// Snapshots the current pose, resets to base, samples the desired clip at the user time,
        /// snapshots that as the end pose, then puts the start pose back. The visible pose ends
        /// where it began.
        /// </summary>
        public AnimationTransition GenerateAnimationTransition()
        {
            // Starting pose is the assets current animation state
            Dictionary<Pid, AnimationSnapshot> startPose = new();
            Dictionary<Pid, AnimationSnapshot> endPose = new();

            // Get starting pose
            PopulateSnapshotRecursivly(_sceneObjectView, startPose);

            // Instantly set back to default pose and sample the end pose
            ApplyDefaultRecursivly(_sceneObjectView);
            SampleAnimation(_desiredAnimationName, _userSetNormalizedTime);

            // Get end pose
            PopulateSnapshotRecursivly(_sceneObjectView, endPose);

            // Set asset back to starting pose
            ApplySnapshotRecursivly(_sceneObjectView, startPose);

            return new AnimationTransition { StartPose = startPose, EndPose = endPose };
        }

        static void PopulateSnapshotRecursivly(SceneObjectView view, Dictionary<Pid, AnimationSnapshot> snapshotDictionary)
        {
            // Dictionary.Add throws if two views share a Pid.
            snapshotDictionary.Add(view.Id, new AnimationSnapshot
            {
                Position = view.LocalPosition,
                Rotation = view.LocalRotation,
            });

            for (int i = 0; i < view.Children.Count; i++)
            {
                PopulateSnapshotRecursivly(view.Children[i], snapshotDictionary);
            }
        }

        static void ApplySnapshotRecursivly(SceneObjectView view, Dictionary<Pid, AnimationSnapshot> snapshotDictionary)
        {
            // Views missing from the snapshot keep their transform, but their children are still
            // visited.
            if (snapshotDictionary.TryGetValue(view.Id, out AnimationSnapshot transform))
            {
                view.Transform.localPosition = transform.Position;
                view.Transform.localRotation = transform.Rotation;
            }

            for (int i = 0; i < view.Children.Count; i++)
            {
                ApplySnapshotRecursivly(view.Children[i], snapshotDictionary);
            }
        }

        /// <summary>
        /// Unlike ApplyDefaultTransformRecursively, scale is left untouched.
        /// </summary>
        static void ApplyDefaultRecursivly(SceneObjectView view)
        {
            view.Transform.localPosition = view.BasePosition;
            view.Transform.localRotation = view.BaseRotation;

            for (int i = 0; i < view.Children.Count; i++)
            {
                ApplyDefaultRecursivly(view.Children[i]);
            }
        }

        static WrapMode ConvertPlayModeToWrapMode(AnimationData.AnimationPlayModes mode)
        {
            switch (mode)
            {
                case AnimationData.AnimationPlayModes.Loop:
                {
                    return WrapMode.Loop;
                }

                case AnimationData.AnimationPlayModes.PlayOnce:
                {
                    return WrapMode.Once;
                }

                case AnimationData.AnimationPlayModes.PingPong:
                {
                    return WrapMode.PingPong;
                }

                default:
                {
                    // Any other mode throws.
                    throw Assert.CreateException("No WrapMode for AnimationData.AnimationPlayModes '{0}'", mode);
                }
            }
        }

        /// <summary>
        /// Zenject factory that builds an animator for a given SceneObjectView.
        /// </summary>
        public class Factory : PlaceholderFactory<SceneObjectView, SceneObjectAnimatorOld>
        {
        }
    }
}
