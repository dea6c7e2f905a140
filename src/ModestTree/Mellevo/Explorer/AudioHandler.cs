/*
 * Plays audio clips loaded through the asset manager, either as audio tied to the active state or
 * as positioned one-shot sounds handed back to the caller. Each sound is an AudioData that owns an
 * instantiated AudioSource and a clip handle. It assigns the clip when the handle delivers content
 * and starts playback once loading ends. For non-looping sounds it then polls every frame until
 * the source stops and emits PlayComplete. Initialize must run before any state audio is created,
 * and disposing the handler stops the current state audio.
 */
using System;
using System.Threading;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;
using ModestTree;
using ModestTree.Mellevo;

namespace ModestTree.Mellevo.Explorer
{
    public class AudioHandler : DisposableCollectorBase, IInitializable
    {
        
        private readonly AudioData.Factory _audioDataFactory;
        private readonly IAssetManager _assetManager;
        private readonly StateManager _stateManager;
        private readonly AudioHandler.Settings _settings;

        /// <summary>
        /// The one state audio currently alive, or null when the active state has none or after
        /// StopAudio; each state change replaces it rather than adding to it.
        /// </summary>
        private AudioData _stateAudio;

        [Inject]
        public AudioHandler(AudioData.Factory audioDataFactory, IAssetManager assetManager, StateManager stateManager, Settings settings)
        {
            _audioDataFactory = audioDataFactory;
            _assetManager = assetManager;
            _stateManager = stateManager;
            _settings = settings;
        }





        public void Initialize()
        {
            // AddTo(this) ties the subscription to this collector, so base.Dispose ends it.
            _stateManager.ActiveStateChangedStream.Subscribe(_ => OnStateChanged()).AddTo(this);
        }

        public override void Dispose()
        {
            // Destroys the state audio's source object before the collected subscriptions are
            // released.
            StopAudio();
            base.Dispose();
        }

        private void OnStateChanged()
        {
            // The previous state's audio is disposed first, which cancels its completion wait and
            // destroys its AudioSource object, so two state sounds never overlap.
            _stateAudio?.Dispose();
            _stateAudio = null;

            var cachedActiveState = _stateManager.CachedActiveState;
            var mediaSettings = new MediaSettings();
            MediaSettings.PopulateFromMediaSettings(mediaSettings, null); // state audio now stands in a sound object of the state

            // A missing id and Guid.Empty both mean the state has no audio, leaving _stateAudio
            // null.
            if (mediaSettings.FileId != null && mediaSettings.FileId != Guid.Empty)
            {
                var newAudioSource = UnityEngine.Object.Instantiate(_settings.StateAudioPrefab);
                var clipHandle = _assetManager.Load<AudioClip>(mediaSettings.FileId.Value);
                // Playback does not start here; the AudioData starts it once the clip handle
                // reports that loading finished, and it loops only when the playback mode is Loop.
                _stateAudio =
                    _audioDataFactory.Create(
                        clipHandle,
                        newAudioSource,
                        mediaSettings.PlaybackMode == MediaSettings.PlaybackModes.Loop);
            }
            
        }

        /// <summary>
        /// The handler keeps no reference to the returned AudioData, so the caller must dispose it
        /// to destroy the source object and release the clip handle.
        /// </summary>
        public AudioData PlayAudio(Guid clipId, Vector3 position, Quaternion rotation, bool loop)
        {
            var newAudioSource = UnityEngine.Object.Instantiate(_settings.OneShotPrefab, position, rotation);
            var clipHandle = _assetManager.Load<AudioClip>(clipId);
            return _audioDataFactory.Create(clipHandle, newAudioSource, loop);
        }

        /// <summary>
        /// Affects only the state audio; sounds from PlayAudio keep playing.
        /// </summary>
        public void StopAudio()
        {
            _stateAudio?.Dispose();
            _stateAudio = null;
        }
        

        [Serializable]
        public class Settings
        {
            public AudioSource OneShotPrefab;
            public AudioSource StateAudioPrefab;
            
        }

        public class AudioData : DisposableCollectorBase
        {
            private Subject<AudioData> _playComplete = new Subject<AudioData>();

            /// <summary>
            /// Fires when a non-looping sound finishes by itself or when Stop is called; a looping
            /// sound fires it only through Stop.
            /// </summary>
            public Subject<AudioData> PlayComplete => _playComplete;

            /// <summary>
            /// True while the source object exists, since Unity's null check treats a destroyed
            /// object as null; IsAudioSourcePlaying reports actual playback.
            /// </summary>
            public bool IsPlaying => _audioSource != null;
            public bool IsAudioSourcePlaying => _audioSource!=null && _audioSource.isPlaying;
            public float Time
            {
                get => _audioSource.time;
                set => _audioSource.time = value;
            }

            /// <summary>
            /// Setting true pauses the source; setting false resumes it, logging a warning if no
            /// clip has arrived yet but calling UnPause anyway.
            /// </summary>
            public bool IsPaused
            {
                get => _isPaused;
                set
                {
                    _isPaused = value;
                    if (_isPaused)
                    {
                        _audioSource.Pause();
                    }
                    else
                    {
                        if (_audioSource.clip == null)
                        {
                            Log.Warn(
                                $"AudioData: Tried to un pause audio with a null clip. Asset Key = {_audioClipHandle.AssetKey}");
                        }
                        _audioSource.UnPause();
                    }
                }
            }
            private readonly AssetHandle<AudioClip> _audioClipHandle;
            private readonly AsyncProcessor _asyncProcessor;
            private readonly AudioSource _audioSource;
            private readonly bool _loop;
            private bool _isPaused;
            /// <summary>
            /// Cancels the current WaitTillComplete loop; a new source replaces it each time a
            /// non-looping play starts.
            /// </summary>
            private CancellationTokenSource _cancellationToken;
            
            public AudioData(AssetHandle<AudioClip> audioClipHandle, AsyncProcessor asyncProcessor, AudioSource audioSource, bool loop)
            {
                _audioClipHandle = audioClipHandle;
                _asyncProcessor = asyncProcessor;
                _audioSource = audioSource;
                _loop = loop;

                // These two subscriptions drive playback: content assigns the clip, and the end of
                // loading starts it.
                _audioClipHandle.LoadContentStream.Subscribe(OnContentChanged).AddTo(this);
                _audioClipHandle.IsLoadingStream.Subscribe(OnIsLoadingChanged).AddTo(this);
            }

            public override void Dispose()
            {
                // Subscriptions are dropped first so no late content or loading event reaches the
                // source destroyed below.
                base.Dispose();
                _cancellationToken?.Cancel();
                _audioClipHandle.Dispose();
                if (_audioSource != null)
                {
                    UnityEngine.Object.Destroy(_audioSource.gameObject);
                }
            }

            private void OnContentChanged(AudioClip clip)
            {
                // A new clip cancels any wait on the old one, so PlayComplete is not raised for a
                // clip that was replaced.
                _cancellationToken?.Cancel();
                _audioSource.Stop();
                _audioSource.clip = clip;
            }

            private void OnIsLoadingChanged(bool isLoading)
            {
                // Only the change to not-loading matters; a load that ends without a clip only
                // logs and leaves the source silent.
                if (!isLoading)
                {
                    if (_audioSource.clip == null)
                    {
                        Log.Warn(
                            $"AudioData: Loading finished, audio clip is missing. Asset Key = {_audioClipHandle.AssetKey}");
                        return;
                    }
                    _audioSource.loop = _loop;
                    _audioSource.Play();
                    // Looping sounds never end by themselves, so only one-shot playback is
                    // watched; any earlier watcher is cancelled so at most one runs.
                    if (!_audioSource.loop)
                    {
                        _cancellationToken?.Cancel();
                        _cancellationToken = new CancellationTokenSource();
                        var token = _cancellationToken.Token;
                        _asyncProcessor.Process(WaitTillComplete(token));
                    }
                }
            }

            /// <summary>
            /// Checks isPlaying once per frame, and cancellation throws out of the task instead of
            /// raising PlayComplete. If the source becomes null before a cancellation is seen, the
            /// loop exits and PlayComplete still fires.
            /// </summary>
            private async System.Threading.Tasks.Task WaitTillComplete(CancellationToken token)
            {
                token.ThrowIfCancellationRequested();

                while (_audioSource != null && _audioSource.isPlaying)
                {
                    await Awaiters.NextFrame;
                    token.ThrowIfCancellationRequested();
                }

                _playComplete.OnNext(this);
            }

            /// <summary>
            /// Raises PlayComplete directly and cancels the watcher, so the event is not raised a
            /// second time on the next frame.
            /// </summary>
            public void Stop()
            {
                _audioSource.Stop();
                _cancellationToken?.Cancel();
                _playComplete.OnNext(this);
            }

            /// <summary>
            /// Starts no completion watcher of its own.
            /// </summary>
            public void Play()
            {
                if (_audioSource.clip == null)
                {
                    Log.Warn($"AudioData: Tried to play audio with a null clip. Asset Key = {_audioClipHandle.AssetKey}");
                    return;
                }
                _audioSource.Play();
            }

            public Vector3 Position
            {
                get => _audioSource.transform.position;
                set => _audioSource.transform.position = value;
            }

            public Quaternion Rotation
            {
                get => _audioSource.transform.rotation;
                set => _audioSource.transform.rotation = value;
            }

            /// <summary>
            /// The container supplies the AsyncProcessor; callers pass the clip handle, the source
            /// and the loop flag.
            /// </summary>
            public class Factory : PlaceholderFactory<AssetHandle<AudioClip>, AudioSource, bool, AudioData>
            {
                
            }
        }
    }
}
