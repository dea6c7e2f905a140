/*
 * Drives a Unity legacy Animation component on one scene object from AnimationData settings, and
 * publishes the resulting state as reactive values. The constructor lists the built-in clip names
 * and subscribes to the scene manager's external animation set, loading those clips through the
 * asset manager and adding them to the component once loaded. ApplyData records a desired clip,
 * mode, speed and time. Start makes the desired clip current, and Tick, called while started,
 * plays, stops or finishes it according to the pause flag and wrap mode. The default animation
 * name stands for "no clip", shown by resetting transforms to the model's stored pose.
 */
using System;
using System.Collections.Generic;
using ModestTree;
using ModestTree.Mellevo;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;
using Log = ModestTree.Log;

namespace ModestTree.Mellevo.Explorer
{
	public class SceneObjectAnimator : DisposableCollectorBase
	{
		private readonly SceneObjectView _sceneObjectView;
		private readonly IAssetManager _assetManager;
		private readonly SceneManager _sceneManager;

		/// <summary>
		/// Fetched once in the constructor and set to null by Dispose; Dispose and
		/// StopAnimationPreview check for null, so calls after disposal skip the component.
		/// </summary>
		private Animation _animation;

		/// <summary>
		/// Set by PlayAnimation and cleared by Start or by leaving a paused state. When a Once
		/// clip's state later shows as disabled, Tick uses this flag to treat that as the end of
		/// the clip rather than a reason to replay it.
		/// </summary>
		private bool _playOnceStarted;
		/// <summary>
		/// True after a PlayOnce run ends, until the next play or ApplyData; GetAnimationData then
		/// reports time 0.
		/// </summary>
		private bool _playOnceComplete;

		private bool _isStarted;
		private bool _previewing;
		/// <summary>
		/// Normalized time from the last ApplyData; every play, preview and sample starts from this
		/// point.
		/// </summary>
		private float _userSetNormalizedTime;
		/// <summary>
		/// The current clip is the one the component drives; ApplyData changes only the desired
		/// one, and Start copies it over, so TransitionRequired stays true in between.
		/// </summary>
		private string _currentAnimationName;
		private string _desiredAnimationName;
		private WrapMode _wrapMode;
		private bool _isPlaying;
		/// <summary>
		/// The intent to play, kept as the inverse of the last pause value; Tick compares it with
		/// the state's enabled flag to decide whether to start, stop or advance the clip.
		/// </summary>
		private bool _shouldPlay;

		public bool IsStarted => _isStarted;
		public bool TransitionRequired => _currentAnimationName != _desiredAnimationName;

		#region Data Streams

		private readonly ReactiveProperty<bool> _isEnabled = new ReactiveProperty<bool>();
		public IReadOnlyReactiveProperty<bool> IsEnabled => _isEnabled;

		private readonly ReactiveProperty<bool> _isPaused = new ReactiveProperty<bool>();
		public IReadOnlyReactiveProperty<bool> IsPaused => _isPaused;

		private readonly ReactiveProperty<string> _animationName = new ReactiveProperty<string>();
		public IReadOnlyReactiveProperty<string> AnimationName => _animationName;

		private readonly ReactiveProperty<float> _animationTime = new ReactiveProperty<float>();
		public IReadOnlyReactiveProperty<float> AnimationTime => _animationTime;

		private readonly ReactiveProperty<float> _playSpeed = new ReactiveProperty<float>();
		public IReadOnlyReactiveProperty<float> PlaySpeed => _playSpeed;

		private readonly ReactiveProperty<AnimationData.AnimationPlayModes> _playMode = new ReactiveProperty<AnimationData.AnimationPlayModes>();
		public IReadOnlyReactiveProperty<AnimationData.AnimationPlayModes> PlayMode => _playMode;

		private readonly ReactiveCollection<string> _animationNames = new ReactiveCollection<string>();
		public IReadOnlyReactiveCollection<string> AnimationNames => _animationNames;

		/// <summary>
		/// Filled only after a clip loads successfully, so removal can find the clip name for a
		/// Guid; a Guid whose load never finished has no entry.
		/// </summary>
		private readonly Dictionary<Guid, string> _externalAnimationNames = new Dictionary<Guid, string>();
		private readonly List<AssetHandle<AnimationClip>> _animationHandles = new List<AssetHandle<AnimationClip>>();

		/// <summary>
		/// Emits the clip name when Tick sees a PlayOnce clip end.
		/// </summary>
		private readonly Subject<string> _animationFinished = new Subject<string>();
		public IObservableRx<string> AnimationFinishedStream => _animationFinished;

		#endregion

		public SceneObjectAnimator(
			SceneObjectView sceneObjectView,
			IAssetManager assetManager,
			SceneManager sceneManager)
		{
			_sceneObjectView = sceneObjectView;
			_assetManager = assetManager;
			_sceneManager = sceneManager;

			// The view's transform must carry an Animation component, because the lines that
			// follow use it directly; autoplay is turned off so that nothing runs until Tick
			// decides to play.
			_animation = _sceneObjectView.Transform.GetComponent<Animation>();
			_animation.Stop();
			_animation.wrapMode = WrapMode.Once;
			_animation.playAutomatically = false;

			_desiredAnimationName = AnimationData.Defaults.AnimationName;
			_currentAnimationName = AnimationData.Defaults.AnimationName;

			_animationName.Value = AnimationData.Defaults.AnimationName;
			_animationTime.Value = 0.0f;
			_playSpeed.Value = 1.0f;
			// States use ClampForever until ApplyData derives a wrap mode from the play mode.
			_wrapMode = WrapMode.ClampForever;
			_shouldPlay = false;

			// The default name is listed first so it is always a valid choice; a built-in clip
			// with that same name is skipped below, so the name appears once.
			_animationNames.Add(AnimationData.Defaults.AnimationName);

			foreach (AnimationState animationState in _animation)
			{
				if (animationState.name != AnimationData.Defaults.AnimationName)
				{
					_animationNames.Add(animationState.name);
				}

				// Each built-in state starts disabled with zero weight, so no clip affects the
				// pose until Start and PlayAnimation set one up.
				animationState.weight = 0.0f;
				animationState.enabled = false;
				animationState.normalizedTime = _animationTime.Value;
				animationState.wrapMode = _wrapMode;
				animationState.speed = _playSpeed.Value;
			}

			// Adding a Guid starts a load and removing one drops its clip; AddTo ties both
			// subscriptions to this instance.
			_sceneManager.ExternalAnimations.ObserveAdd()
				.Subscribe(OnAnimationGuidAdded)
				.AddTo(this);

			_sceneManager.ExternalAnimations.ObserveRemove()
				.Subscribe(OnAnimationGuidRemoved)
				.AddTo(this);
		}

		public override void Dispose()
		{
			if (_animation != null)
			{
				StopAnimation();
			}

			foreach (var animationHandle in _animationHandles)
			{
				animationHandle?.Dispose();
			}

			_animation = null;
			base.Dispose();
		}

		/// <summary>
		/// Advances the state machine for one frame. In preview mode it only copies the time out.
		/// With the default name it stops and resets the pose once, then clears _shouldPlay so that
		/// later ticks do nothing.
		/// </summary>
		public void Tick()
		{
			if (!_isStarted)
			{
				return;
			}

			if (_previewing)
			{
				_animationTime.Value = _animation[_currentAnimationName].normalizedTime;
				return;
			}

			if (_currentAnimationName == AnimationData.Defaults.AnimationName)
			{
				if (_shouldPlay)
				{
					_animation.Stop();
					_isPaused.Value = true;
					_shouldPlay = false;

					ApplyDefaultTransformRecursively(_sceneObjectView);
				}

				return;
			}

			// A disabled state that should be playing has either not started yet or has been
			// disabled by the component after a Once clip ended. Example: a PlayOnce clip is
			// unpaused. On the first tick _playOnceStarted is false, so the clip plays. Later
			// ticks copy out its time. After the clip ends and its state is disabled, the next
			// tick reports time 1, fires the finished stream and stops, which also sets the paused
			// flag.
			if (_shouldPlay && !_animation[_currentAnimationName].enabled)
			{
				if (_wrapMode != WrapMode.Once || !_playOnceStarted)
				{
					PlayAnimation();
				}
				else if (_playOnceStarted)
				{
					_playOnceComplete = true;
					_animationTime.Value = 1.0f;
					_animationFinished.OnNext(_currentAnimationName);
					StopAnimation();
				}
			}
			else if (!_shouldPlay && _animation[_currentAnimationName].enabled)
			{
				StopAnimation();
			}
			else if (_shouldPlay && _animation[_currentAnimationName].enabled)
			{
				// For Loop the normalized time can grow past 1; GetAnimationData folds it back
				// into 0..1.
				_animationTime.Value = _animation[_currentAnimationName].normalizedTime;
			}
		}

		/// <summary>
		/// Resets _playOnceStarted so a PlayOnce clip can run again after a restart. The current
		/// state gets weight 1 but stays disabled until Tick calls PlayAnimation. Setting the
		/// component's clip makes the parameterless Play() in PlayAnimation start this clip.
		/// </summary>
		public void Start()
		{
			_isStarted = true;
			_playOnceStarted = false;

			_currentAnimationName = _desiredAnimationName;
			_animationName.Value = _currentAnimationName;

			foreach (AnimationState animationState in _animation)
			{
				animationState.weight = 0.0f;
				animationState.enabled = false;
			}

			if (_currentAnimationName == AnimationData.Defaults.AnimationName)
			{
				return;
			}

			_animation[_currentAnimationName].weight = 1.0f;
			_animation[_currentAnimationName].enabled = false;
			_animation[_currentAnimationName].normalizedTime = _userSetNormalizedTime;
			_animation.clip = _animation[_currentAnimationName].clip;
		}

		public void Stop()
		{
			if (_isStarted)
			{
				StopAnimation();
				_isStarted = false;
			}
		}

		/// <summary>
		/// With applyFull the data counts as a complete record: a null record, or any null field,
		/// falls back to the defaults. Otherwise only non-null fields change, so data must not be
		/// null in that branch. An unknown clip name is logged and replaced with the default name
		/// in both branches.
		/// </summary>
		public void ApplyData(AnimationData data, bool applyFull)
		{
			if (applyFull)
			{
				var animationEnabled = data?.AnimationEnabled != null
					? data.AnimationEnabled.Value
					: AnimationData.Defaults.AnimationEnabled;

				var isPaused = data?.IsPaused != null
					? data.IsPaused.Value
					: AnimationData.Defaults.IsPaused;

				var animationName = !string.IsNullOrEmpty(data?.AnimationName)
					? data.AnimationName
					: AnimationData.Defaults.AnimationName;

				var playSpeed = data?.AnimationPlaySpeed != null
					? data.AnimationPlaySpeed.Value
					: AnimationData.Defaults.AnimationPlaySpeed;

				var normalizedTime = data?.AnimationNormalizedTime != null
					? data.AnimationNormalizedTime.Value
					: AnimationData.Defaults.AnimationNormalizedTime;

				var playMode = data?.AnimationPlayMode != null
					? data.AnimationPlayMode.Value
					: AnimationData.Defaults.AnimationPlayMode;

				_isEnabled.Value = animationEnabled;

				var wasPaused = _isPaused.Value;

				_isPaused.Value = isPaused;
				_shouldPlay = !isPaused;

				// Whenever the previous state was paused, the PlayOnce marker is cleared, so a
				// clip that already finished plays again instead of being reported finished at
				// once.
				if (wasPaused)
				{
					_playOnceStarted = false;
				}

				if (!_animationNames.Contains(animationName))
				{
					Log.Error("Attempted to set desired animation to '{0}' when it does not exist!", animationName);
					animationName = AnimationData.Defaults.AnimationName;
				}

				_animationName.Value = animationName;
				_desiredAnimationName = animationName;

				_playMode.Value = playMode;

				_playSpeed.Value = playSpeed;
				_wrapMode = ConvertPlayModeToWrapMode(playMode);

				// Wrap mode and speed are applied to every state, not just the current one, so a
				// clip chosen later already has them.
				foreach (AnimationState animationState in _animation)
				{
					animationState.wrapMode = _wrapMode;
					animationState.speed = playSpeed;
				}

				_userSetNormalizedTime = normalizedTime;
				_animationTime.Value = _userSetNormalizedTime;

				// The pose is sampled at once only when the desired clip is already current;
				// otherwise the new time takes effect when Start switches clips. SampleAnimation
				// ends with Stop, which rewinds the state, so the time is written again after it.
				if (_currentAnimationName != AnimationData.Defaults.AnimationName
					&& !TransitionRequired)
				{
					SampleAnimation(_currentAnimationName, _userSetNormalizedTime);
					_animation[_currentAnimationName].normalizedTime = _userSetNormalizedTime;
				}

				_playOnceComplete = false;
			}
			else
			{
				if (data.AnimationEnabled != null)
				{
					_isEnabled.Value = data.AnimationEnabled.Value;
				}

				if (data.IsPaused != null)
				{
					var wasPaused = _isPaused.Value;

					_isPaused.Value = data.IsPaused.Value;
					_shouldPlay = !_isPaused.Value;

					if (wasPaused)
					{
						_playOnceStarted = false;
					}
				}

				if (!string.IsNullOrEmpty(data.AnimationName))
				{
					if (!_animationNames.Contains(data.AnimationName))
					{
						Log.Error("Attempted to set desired animation to '{0}' when it does not exist!", data.AnimationName);

						_animationName.Value = AnimationData.Defaults.AnimationName;
						_desiredAnimationName = AnimationData.Defaults.AnimationName;
					}
					else
					{
						_animationName.Value = data.AnimationName;
						_desiredAnimationName = data.AnimationName;
					}
				}

				if (data.AnimationPlayMode != null)
				{
					_playMode.Value = data.AnimationPlayMode.Value;
					_wrapMode = ConvertPlayModeToWrapMode(_playMode.Value);

					foreach (AnimationState animationState in _animation)
					{
						animationState.wrapMode = _wrapMode;
					}
				}

				if (data.AnimationPlaySpeed != null)
				{
					_playSpeed.Value = data.AnimationPlaySpeed.Value;

					foreach (AnimationState animationState in _animation)
					{
						animationState.speed = _playSpeed.Value;
					}
				}

				if (data.AnimationNormalizedTime != null)
				{
					_userSetNormalizedTime = data.AnimationNormalizedTime.Value;
					_animationTime.Value = _userSetNormalizedTime;

					if (_currentAnimationName != AnimationData.Defaults.AnimationName
						&& !TransitionRequired)
					{
						SampleAnimation(_currentAnimationName, _userSetNormalizedTime);
						_animation[_currentAnimationName].normalizedTime = _userSetNormalizedTime;
					}
				}

				_playOnceComplete = false;
			}
		}

		/// <summary>
		/// Copies the current state into data, folding the time into 0..1. A finished PlayOnce run
		/// reports 0. PingPong reflects the time, so 1.3 becomes 0.7. Other modes wrap it, so 2.25
		/// becomes 0.25.
		/// </summary>
		public void GetAnimationData(AnimationData data)
		{
			data.IsPaused = _isPaused.Value;
			data.AnimationName = _animationName.Value;
			data.AnimationPlayMode = _playMode.Value;
			data.AnimationPlaySpeed = _playSpeed.Value;

			if (_playMode.Value == AnimationData.AnimationPlayModes.PlayOnce && _playOnceComplete)
			{
				data.AnimationNormalizedTime = 0.0f;
			}
			else if (_playMode.Value == AnimationData.AnimationPlayModes.PingPong)
			{
				data.AnimationNormalizedTime = Mathf.PingPong(_animationTime.Value, 1.0f);
			}
			else
			{
				data.AnimationNormalizedTime = Mathf.Repeat(_animationTime.Value, 1.0f);
			}
		}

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
		/// Returns the clip's length in seconds as stored on its state, ignoring play speed. Loop
		/// and PingPong never end, so they return infinity. The default name is listed but has no
		/// clip, so GetClip is null and the result is 0.
		/// </summary>
		public float GetAnimationLength(string animationName, AnimationData.AnimationPlayModes playMode)
		{
			if (!_animationNames.Contains(animationName))
			{
				Log.Error("Attempted to get length of a missing animation");
				return 0;
			}

			if (playMode == AnimationData.AnimationPlayModes.Loop
				|| playMode == AnimationData.AnimationPlayModes.PingPong)
			{
				return Single.PositiveInfinity;
			}

			if (_animation.GetClip(animationName) == null)
			{
				return 0;
			}

			return _animation[animationName].length;
		}

		/// <summary>
		/// The current name must have a state on the component, because the indexer result is used
		/// directly; while _previewing is set, Tick only copies the time out.
		/// </summary>
		public void PlayAnimationPreview()
		{
			_animation[_currentAnimationName].normalizedTime = _userSetNormalizedTime;
			_previewing = true;
			PlayAnimation();
		}

		public void StopAnimationPreview()
		{
			_previewing = false;
			if (_animation == null)
			{
				return;
			}

			// Stops the clip, then puts the time and pose back at the user-set point; the GetClip
			// check covers the default name, which has no state.
			StopAnimation();
			_animationTime.Value = _userSetNormalizedTime;
			SampleAnimation(_currentAnimationName, _userSetNormalizedTime);
			if (_animation.GetClip(_currentAnimationName) != null)
			{
				_animation[_currentAnimationName].normalizedTime = _userSetNormalizedTime;
			}
		}

		#region Private

		/// <summary>
		/// The load starts at once; the subscription's lifetime is tied to the handle, and the clip
		/// is added once loading ends.
		/// </summary>
		private void OnAnimationGuidAdded(CollectionAddEvent<Guid> addEvent)
		{
			var guid = addEvent.Value;
			var handle = _assetManager.Load<AnimationClip>((EntryKey)guid);
			handle.IsLoadingStream.Subscribe(x => OnAnimationIsLoadingChanged(x, handle)).AddTo(handle);
			_animationHandles.Add(handle);
		}

		private void OnAnimationGuidRemoved(CollectionRemoveEvent<Guid> removeEvent)
		{
			var guid = removeEvent.Value;
			// When a loaded clip is dropped, each name field that pointed to it falls back to the
			// default, so later indexer lookups don't refer to a removed state.
			if (_externalAnimationNames.ContainsKey(guid))
			{
				var removedName = _externalAnimationNames[guid];
				_animation.RemoveClip(removedName);
				_animationNames.Remove(removedName);
				_externalAnimationNames.Remove(guid);

				if (_currentAnimationName == removedName)
				{
					_currentAnimationName = AnimationData.Defaults.AnimationName;
				}

				if (_desiredAnimationName == removedName)
				{
					_desiredAnimationName = AnimationData.Defaults.AnimationName;
				}

				if (_animationName.Value == removedName)
				{
					_animationName.Value = AnimationData.Defaults.AnimationName;
				}
			}

			// Handles are disposed whether or not their load finished.
			foreach (var animationHandle in _animationHandles)
			{
				if (animationHandle.AssetKey == guid)
				{
					animationHandle.Dispose();
				}
			}

			_animationHandles.RemoveAll(handle => handle.AssetKey == guid);
		}

		private void PlayAnimation()
		{
			_animation[_currentAnimationName].weight = 1.0f;
			_animation[_currentAnimationName].enabled = true;
			// Each play starts from the user-set time, so restarting a clip resumes from that
			// point rather than from where it stopped.
			_animation[_currentAnimationName].normalizedTime = _userSetNormalizedTime;
			_animation.Play();
			_playOnceStarted = true;
			_playOnceComplete = false;
		}

		private void StopAnimation()
		{
			_animation.Stop();

			// The GetClip check lets a stop pass when the current name is the default or its clip
			// was removed.
			if (_animation.GetClip(_currentAnimationName) != null)
			{
				_animation[_currentAnimationName].weight = 0.0f;
				_animation[_currentAnimationName].enabled = false;
			}

			// Stopping always reports the clip as paused and clears the intent to play.
			_isPaused.Value = true;
			_shouldPlay = false;
		}

		/// <summary>
		/// Poses the hierarchy at the given time without leaving the clip running. It briefly
		/// enables the state, plays, samples and stops, then restores the state's weight, its
		/// enabled flag and the component's default clip. The default name resets transforms
		/// instead.
		/// </summary>
		private void SampleAnimation(string animationName, float normalizedTime)
		{
			if (animationName == AnimationData.Defaults.AnimationName)
			{
				ApplyDefaultTransformRecursively(_sceneObjectView);
				return;
			}

			var prevWeight = _animation[animationName].weight;
			var prevEnabled = _animation[animationName].enabled;
			AnimationClip prevClip = null;
			if (_currentAnimationName != AnimationData.Defaults.AnimationName)
			{
				prevClip = _animation[_currentAnimationName].clip;
			}

			_animation[animationName].weight = 1.0f;
			_animation[animationName].enabled = true;
			_animation[animationName].normalizedTime = normalizedTime;
			_animation.clip = _animation[animationName].clip;
			_animation.Play();
			_animation.Sample();
			_animation.Stop();

			_animation[animationName].weight = prevWeight;
			_animation[animationName].enabled = prevEnabled;
			_animation.clip = prevClip;
		}

		/// <summary>
		/// Resets position, rotation and scale to the stored model values for the whole subtree.
		/// </summary>
		private void ApplyDefaultTransformRecursively(SceneObjectView view)
		{
			view.Transform.localPosition = view.ModelPosition;
			view.Transform.localRotation = view.ModelRotation;
			view.Transform.localScale = view.ModelScale;

			foreach (var child in view.Children)
			{
				ApplyDefaultTransformRecursively(child);
			}
		}

		private void OnAnimationIsLoadingChanged(bool isLoading, AssetHandle<AnimationClip> handle)
		{
			if (isLoading)
			{
				Log.Info($"Starting loading animation with id {handle.AssetKey}");
				return;
			}

			if (handle.LoadException != null)
			{
				Log.Error("Was not able to load animation", handle.LoadException);
				return;
			}

			if (handle.LoadContent != null)
			{
				// The Guid check keeps a repeated load result from adding the same clip twice. The
				// clip is registered under its own asset name.
				if (!_externalAnimationNames.ContainsKey(handle.AssetKey))
				{
					_animation.AddClip(handle.LoadContent, handle.LoadContent.name);
					_animationNames.Add(handle.LoadContent.name);
					_externalAnimationNames.Add(handle.AssetKey, handle.LoadContent.name);
				}
			}
		}

		/// <summary>
		/// One entry per view in the subtree, keyed by Id; Dictionary.Add throws if two views share
		/// an Id.
		/// </summary>
		public Dictionary<Pid, AnimationSnapshot> GetCurrentSnapshot()
		{
			var snapshot = new Dictionary<Pid, AnimationSnapshot>();
			PopulateSnapshotRecursivly(_sceneObjectView, snapshot);
			return snapshot;
		}

		/// <summary>
		/// The order matters. The start pose is captured first. The hierarchy is reset to the model
		/// pose so that parts the clip doesn't animate end at that pose. The desired clip is then
		/// sampled at the user-set time and captured as the end pose, and finally the start pose is
		/// reapplied so the visible pose is unchanged.
		/// </summary>
		public AnimationTransition GenerateAnimationTransition()
		{
			var endPose = new Dictionary<Pid, AnimationSnapshot>();
			var startPose = new Dictionary<Pid, AnimationSnapshot>();
			PopulateSnapshotRecursivly(_sceneObjectView, startPose);
			ApplyDefaultRecursivly(_sceneObjectView);
			SampleAnimation(_desiredAnimationName, _userSetNormalizedTime);
			PopulateSnapshotRecursivly(_sceneObjectView, endPose);
			ApplySnapshotRecursivly(_sceneObjectView, startPose);
			return new AnimationTransition()
			{
				StartPose = startPose,
				EndPose = endPose
			};
		}

		private static void PopulateSnapshotRecursivly(SceneObjectView view, Dictionary<Pid, AnimationSnapshot> snapshotDictionary)
		{
			snapshotDictionary.Add(
				view.Id,
				new AnimationSnapshot
				{
					Position = view.LocalPosition,
					Rotation = view.LocalRotation
				});

			for (var i = 0; i < view.Children.Count; i++)
			{
				PopulateSnapshotRecursivly(view.Children[i], snapshotDictionary);
			}
		}

		/// <summary>
		/// Views without an entry in the dictionary keep their current transform.
		/// </summary>
		private static void ApplySnapshotRecursivly(SceneObjectView view, Dictionary<Pid, AnimationSnapshot> snapshotDictionary)
		{
			if (snapshotDictionary.TryGetValue(view.Id, out AnimationSnapshot snapShot))
			{
				view.Transform.localPosition = snapShot.Position;
				view.Transform.localRotation = snapShot.Rotation;
			}

			for (var i = 0; i < view.Children.Count; i++)
			{
				ApplySnapshotRecursivly(view.Children[i], snapshotDictionary);
			}
		}

		/// <summary>
		/// Unlike ApplyDefaultTransformRecursively, this resets only position and rotation and
		/// leaves scale alone, matching what snapshots record.
		/// </summary>
		private static void ApplyDefaultRecursivly(SceneObjectView view)
		{
			view.Transform.localPosition = view.ModelPosition;
			view.Transform.localRotation = view.ModelRotation;

			for (var i = 0; i < view.Children.Count; i++)
			{
				ApplyDefaultRecursivly(view.Children[i]);
			}
		}

		/// <summary>
		/// Any play mode without a case here throws, which also stops ApplyData partway through.
		/// </summary>
		private static WrapMode ConvertPlayModeToWrapMode(AnimationData.AnimationPlayModes mode)
		{
			switch (mode)
			{
				case AnimationData.AnimationPlayModes.PingPong:
					{
						return WrapMode.PingPong;
					}
				case AnimationData.AnimationPlayModes.PlayOnce:
					{
						return WrapMode.Once;
					}
				case AnimationData.AnimationPlayModes.Loop:
					{
						return WrapMode.Loop;
					}
				default:
					{
						throw Assert.CreateException(
							"No WrapMode for AnimationData.AnimationPlayModes '{0}'", mode);
					}
			}
		}

		#endregion

		public class AnimationTransition
		{
			public Dictionary<Pid, AnimationSnapshot> StartPose;
			public Dictionary<Pid, AnimationSnapshot> MidPose;
			public Dictionary<Pid, AnimationSnapshot> EndPose;
		}

		/// <summary>
		/// Records local position and rotation only; scale is not part of a pose.
		/// </summary>
		public class AnimationSnapshot
		{
			public Vector3 Position;
			public Quaternion Rotation;
		}

		/// <summary>
		/// A Zenject placeholder factory: the view is passed to Create, and the other constructor
		/// arguments come from the container.
		/// </summary>
		public class Factory : PlaceholderFactory<SceneObjectView, SceneObjectAnimator>
		{
		}
	}
}
