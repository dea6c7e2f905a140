/*
 * Plays audio for the active state and for one-shot clips placed in the world. Each active-state
 * change disposes the previous state audio. If the flattened state names a non-default audio key,
 * it then builds a new AudioData from the state prefab and the loaded clip. PlayAudio does the
 * same with the one-shot prefab at a given pose and hands the result to the caller. Each AudioData
 * starts its source once the clip handle stops loading. For one-shots, it polls every frame until
 * the source stops and then emits PlayComplete.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Mellevo;
using ModestTree;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	public class AudioHandler : DisposableCollectorBase, IInitializable
	{
		readonly AudioData.Factory _audioDataFactory;
		readonly IAssetManager _assetManager;
		readonly StateManager _stateManager;

		readonly Settings _settings;

		/// <summary>
		/// Audio for the current state, owned here; it is null when the state has no audio.
		/// </summary>
		AudioData _stateAudio;

		[Inject]
		public AudioHandler(
			AudioData.Factory audioDataFactory,
			IAssetManager assetManager,
			StateManager stateManager,
			Settings settings)
		{
			_audioDataFactory = audioDataFactory;
			_assetManager = assetManager;
			_stateManager = stateManager;
			_settings = settings;
		}

		public void Initialize()
		{
			// AddTo ties the subscription to this collector, so base.Dispose ends it before the
			// state audio is released.
			_stateManager.ActiveStateChangedStream.Subscribe(OnStateChanged).AddTo(this);
		}

		public override void Dispose()
		{
			base.Dispose();

			_stateAudio?.Dispose();
			_stateAudio = null;
		}

		void OnStateChanged()
		{
			// The old state audio is disposed first, which also destroys its source object, so two
			// state tracks never play together.
			_stateAudio?.Dispose();
			_stateAudio = null;

			var state = _stateManager.FlattenedStateData;

			// A missing key, or one equal to the default key, leaves _stateAudio null and plays
			// nothing.
			if (state.AudioAssetKey.HasValue && state.AudioAssetKey.Value != StateData.Defaults.AudioAssetKey)
			{
				var audioSource = UnityEngine.Object.Instantiate(_settings.StateAudioPrefab);
				var clipHandle = _assetManager.Load<AudioClip>(state.AudioAssetKey.Value);

				// oneShot is the negation of LoopAudio: LoopAudio true gives a looping source, and
				// false plays once and then fires PlayComplete.
				_stateAudio = _audioDataFactory.Create(clipHandle, audioSource, !state.LoopAudio.Value);
			}
		}

		/// <summary>
		/// The returned AudioData belongs to the caller, who must dispose it to destroy the
		/// instantiated source and release the clip handle.
		/// </summary>
		public AudioData PlayAudio(Guid clipId, Vector3 position, Quaternion rotation)
		{
			var audio = UnityEngine.Object.Instantiate(_settings.OneShotPrefab,
				position, rotation);

			var clip = _assetManager.Load<AudioClip>(clipId);

			return _audioDataFactory.Create(clip, audio, true);
		}

		public class AudioData : DisposableCollectorBase
		{
			public class Factory : PlaceholderFactory<AssetHandle<AudioClip>, AudioSource, bool, AudioData>
			{
			}

			readonly AssetHandle<AudioClip> _audioClipHandle;
			readonly AsyncProcessor _asyncProcessor;
			readonly AudioSource _audioSource;
			readonly bool _oneShot;

			/// <summary>
			/// PlayComplete is emitted by WaitTillComplete for one-shots, and by Stop for any clip.
			/// </summary>
			Subject<AudioData> _playComplete = new Subject<AudioData>();
			CancellationTokenSource _cancellationToken;

			public AudioData(AssetHandle<AudioClip> audioClipHandle, AsyncProcessor asyncProcessor, AudioSource audioSource, bool oneShot)
			{
				_audioClipHandle = audioClipHandle;
				_asyncProcessor = asyncProcessor;
				_audioSource = audioSource;
				_oneShot = oneShot;

				// Content swaps the source clip on every new value; IsLoading starts playback when
				// loading ends.
				_audioClipHandle.Content.Subscribe(OnContentChanged).AddTo(this);
				_audioClipHandle.IsLoading.Subscribe(OnIsLoadingChanged).AddTo(this);
			}

			public override void Dispose()
			{
				base.Dispose();

				// Cancelling stops a pending completion wait from firing PlayComplete after
				// disposal.
				_cancellationToken?.Cancel();

				_audioClipHandle.Dispose();

				if (_audioSource != null)
				{
					UnityEngine.Object.Destroy(_audioSource.gameObject);
				}
			}

			void OnContentChanged(AudioClip clip)
			{
				// We need to cancel here to stop the OneShot completion task
				// Otherwise when refreshing this asset, it immediately stops
				_cancellationToken?.Cancel();
				_audioSource.Stop();

				_audioSource.clip = clip;
			}

			void OnIsLoadingChanged(bool isLoading)
			{
				// Playback starts only when loading is finished and a clip has been assigned.
				if (!isLoading && _audioSource.clip != null)
				{
					_audioSource.loop = !_oneShot;
					_audioSource.Play();

					if (_oneShot)
					{
						// The previous wait is cancelled before a new token is made, so at most
						// one wait task polls this source.
						_cancellationToken?.Cancel();
						_cancellationToken = new CancellationTokenSource();

						var token = _cancellationToken.Token;

						_asyncProcessor.Process(WaitTillComplete(token));
					}
				}
			}

			async Task WaitTillComplete(CancellationToken token)
			{
				token.ThrowIfCancellationRequested();

				// The loop ends when the source stops or is destroyed. A cancel during any frame
				// throws, so PlayComplete is not sent.
				while (_audioSource != null && _audioSource.isPlaying)
				{
					await Awaiters.NextFrame;
					token.ThrowIfCancellationRequested();
				}

				_playComplete.OnNext(this);
			}

			public void Stop()
			{
				_audioSource.Stop();

				// We need to cancel here because we just can't
				// let the NextFrame task try to send a play complete
				// message since we are now stopping
				_cancellationToken?.Cancel();

				_playComplete.OnNext(this);
			}

			public void Play()
			{
				_audioSource.Play();
			}

			public Subject<AudioData> PlayComplete
			{
				get
				{
					return _playComplete;
				}
			}

			/// <summary>
			/// Unity's null check also covers a source already destroyed by Dispose.
			/// </summary>
			public bool IsPlaying
			{
				get
				{
					return _audioSource != null && _audioSource.isPlaying;
				}
			}
		}

		[Serializable]
		public class Settings
		{
			public AudioSource OneShotPrefab;
			public AudioSource StateAudioPrefab;
		}
	}
}
