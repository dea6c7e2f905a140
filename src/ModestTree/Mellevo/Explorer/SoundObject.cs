/*
 * Pooled sound emitter. OnSpawned creates a GameObject with an AudioSource, ApplyData copies
 * SoundObjectData onto the source and its transform, and OnDespawned releases the clip handle and
 * destroys the GameObject. When the media settings' FileId changes, a new AudioClip is loaded
 * through the asset manager; the handle's content stream assigns the clip and its loading stream
 * starts autoplay once loading ends. On a state change a non-continuous sound is stopped and
 * restarted, while a continuous one keeps playing.
 */
using System;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;
using Object = UnityEngine.Object;

namespace ModestTree.Mellevo.Explorer
{
    public class SoundObject : IPoolable<Pid, Transform>
    {
        /// <summary>
        /// Zenject pool; spawning passes the Pid and the root transform to OnSpawned.
        /// </summary>
        public class Pool : PoolableMemoryPool<Pid, Transform, SoundObject>
        {
        }

        /// <summary>
        /// Subscriptions to the current clip handle's streams; flushed whenever the handle is
        /// replaced or the object despawns.
        /// </summary>
        readonly DisposeGroup _audioClipSubscriptions = new();
        readonly IAssetManager _assetManager;
        readonly SceneManager _sceneManager;

        AssetHandle<AudioClip> _audioClipHandle;
        MediaSettings _mediaSettings;

        SceneObjectView _parent;
        Transform _root;

        string _name;
        Pid _id;

        AudioSource _audioSource;

        Transform _transform;
        GameObject _gameObject;
        /// <summary>
        /// Local position under the parent, or under the root when there is no parent.
        /// </summary>
        Vector3 _offsetPosition;
        bool _enabled;
        bool _autoplay;
        bool _continuous;

        public SoundObject(IAssetManager assetManager, SceneManager sceneManager)
        {
            _assetManager = assetManager;
            _sceneManager = sceneManager;
        }

        public Pid Id => _id;

        public string DisplayName => _name;

        public Transform Transform => _transform;

        public GameObject GameObject => _gameObject;

        public Vector3 Position => _transform.position;

        public Quaternion Rotation => _transform.rotation;

        public bool IsPlaying => _audioSource.isPlaying;

        public bool Enabled => _enabled;

        public bool Continuous => _continuous;

        public MediaSettings MediaSettings => _mediaSettings;

        /// <summary>
        /// A new GameObject is made on every spawn and is only parented by ApplyData. Doppler level
        /// 0 keeps movement from shifting pitch. Fresh media settings mean the first ApplyData with
        /// a FileId counts as changed and loads the clip.
        /// </summary>
        public void OnSpawned(Pid id, Transform root)
        {
            _root = root;

            _id = id;
            _transform = new GameObject($"Sound - {id}").transform;
            _gameObject = _transform.gameObject;
            _audioSource = _gameObject.AddComponent<AudioSource>();
            _audioSource.dopplerLevel = 0f;

            _mediaSettings = new MediaSettings();
        }

        public void OnDespawned()
        {
            // Subscriptions go first so no callback runs for the handle being released. Destroying
            // the GameObject also destroys _audioSource, which then compares equal to null in
            // Unity.
            _audioClipSubscriptions.Flush();
            _audioClipHandle?.Dispose();

            if (_gameObject != null)
            {
                Object.Destroy(_gameObject);
            }

            _gameObject = null;
            _transform = null;
            _mediaSettings = null;
        }

        public void PlayAudio()
        {
            if (!_enabled)
            {
                Log.Warn($"SoundObject: Attempted to play audio on a disabled sound object. Id = {Id}");
                return;
            }

            if (_audioSource.clip != null)
            {
                _audioSource.Play();
            }
            else
            {
                Log.Warn($"SoundObject: Attempted to play audio, but no audio clip is loaded. Id = {Id}");
            }
        }

        public void StopAudio()
        {
            _audioSource.Stop();
        }

        /// <summary>
        /// Flags are captured first, so a sound that becomes continuous in this call is still
        /// treated as non-continuous. With applyFull, a null data gives defaults: name from Id,
        /// enabled, autoplay on, not continuous. Partial data that is null returns before touching
        /// the source.
        /// </summary>
        public void ApplyData(SoundObjectData data, StateData state, bool applyFull, bool stateChange)
        {
            bool wasContinuous = _continuous;
            bool wasEnabled = _enabled;
            bool contentChanged = false;

            if (stateChange && !wasContinuous)
            {
                _audioSource.Stop();
            }

            if (applyFull)
            {
                _name = string.IsNullOrEmpty(data?.Name) ? Id.ToString() : data.Name;
                _transform.name = $"Sound - {_name}";

                // Apply parent
                if (data != null && data.ParentId.HasValue)
                {
                    _parent = _sceneManager.GetSceneObjectView(data.ParentId.Value);
                    // An unknown parent id falls back to the root.
                    _transform.parent = _parent != null ? _parent.Transform : _root;
                }
                else
                {
                    _parent = null;
                    _transform.parent = _root;
                }

                _offsetPosition = data is { Position: not null } ? data.Position.Value : SoundObjectData.Defaults.Position;
                _enabled = data is { Enabled: not null } ? data.Enabled.Value : true;
                _autoplay = data is { Autoplay: not null } ? data.Autoplay.Value : true;
                _continuous = data is { Continuous: not null } ? data.Continuous.Value : false;

                Guid? originalFileId = _mediaSettings.FileId;
                // contentChanged is set only when FileId differs, for example null to a Guid,
                // which triggers a load below.
                MediaSettings.PopulateFromMediaSettings(_mediaSettings, data?.MediaSettings);

                if (originalFileId != _mediaSettings.FileId)
                {
                    contentChanged = true;
                }
            }
            else
            {
                if (data == null)
                {
                    return;
                }

                if (data.Name != null)
                {
                    _name = data.Name;
                    _transform.name = $"Sound - {_name}";
                }

                if (data != null && data.ParentId.HasValue)
                {
                    _parent = _sceneManager.GetSceneObjectView(data.ParentId.Value);
                    _transform.parent = _parent != null ? _parent.Transform : _root;
                }

                if (data.Position.HasValue)
                {
                    _offsetPosition = data.Position.Value;
                }

                if (data.Enabled != null)
                {
                    _enabled = data.Enabled.Value;
                }

                if (data.Autoplay.HasValue)
                {
                    _autoplay = data.Autoplay.Value;
                }

                if (data.Continuous.HasValue)
                {
                    _continuous = data.Continuous.Value;
                }

                if (data.MediaSettings != null)
                {
                    Guid? originalFileId = _mediaSettings.FileId;
                    _mediaSettings.Apply(data.MediaSettings);

                    if (originalFileId != _mediaSettings.FileId)
                    {
                        contentChanged = true;
                    }
                }
            }

            // A sound disabled while playing pauses, and goes on from there when enabled again.
            if (_enabled != wasEnabled)
            {
                if (_enabled)
                {
                    _audioSource.UnPause();
                }
                else
                {
                    _audioSource.Pause();
                }
            }

            // Settings are pushed on every call from the merged media settings, with defaults for
            // unset values; spatial sound only when Spatial is exactly true.
            _audioSource.mute = _mediaSettings.Mute ?? MediaSettings.Defaults.Mute;
            _audioSource.loop = (_mediaSettings.PlaybackMode ?? MediaSettings.Defaults.PlaybackMode) == MediaSettings.PlaybackModes.Loop;
            _audioSource.spatialBlend = _mediaSettings.Spatial == true ? 1f : 0f;

            _audioSource.minDistance = _mediaSettings.MinRange ?? MediaSettings.Defaults.MinRange;
            _audioSource.maxDistance = _mediaSettings.MaxRange ?? MediaSettings.Defaults.MaxRange;
            // Rolloff falls back to Linear when unset.
            _audioSource.rolloffMode = MediaSettings.ConvertRolloffMode(_mediaSettings.RolloffMode ?? MediaSettings.SoundRolloffMode.Linear);

            _transform.localPosition = _offsetPosition;

            if (contentChanged)
            {
                // Old subscriptions are removed before the handle is disposed so callbacks from
                // the previous clip cannot overwrite the new one.
                _audioClipSubscriptions.Flush();
                _audioClipHandle?.Dispose();

                // contentChanged means FileId differs from the previous id; either may be null,
                // and a null id leaves the sound without a clip.
                _audioClipHandle = null;
                if (_mediaSettings.FileId.HasValue)
                {
                    _audioClipHandle = _assetManager.Load<AudioClip>(_mediaSettings.FileId.Value);
                    _audioClipHandle.LoadContentStream.Subscribe(OnContentChanged).AddTo(_audioClipSubscriptions);
                    _audioClipHandle.IsLoadingStream.Subscribe(OnIsLoadingChanged).AddTo(_audioClipSubscriptions);
                }
                else
                {
                    _audioSource.Stop();
                    _audioSource.clip = null;
                }
            }

            // A restart only plays a clip that is already loaded; otherwise OnIsLoadingChanged
            // starts it when loading ends.
            if (stateChange && !wasContinuous)
            {
                if (_enabled && _autoplay && _audioSource.clip != null)
                {
                    _audioSource.Play();
                }
            }
        }

        /// <summary>
        /// Playback is stopped before the clip is swapped.
        /// </summary>
        void OnContentChanged(AudioClip clip)
        {
            if (_audioSource != null)
            {
                _audioSource.Stop();
                _audioSource.clip = clip;
            }
        }

        /// <summary>
        /// When loading ends, a missing clip is only warned about; a loaded clip plays if autoplay
        /// and enabled are set, whether or not a state change is in progress.
        /// </summary>
        void OnIsLoadingChanged(bool isLoading)
        {
            if (_audioSource == null)
            {
                return;
            }

            if (!isLoading)
            {
                if (_audioSource.clip == null)
                {
                    Log.Warn($"SoundObject: Loading finished, audio clip is missing. Asset Key = {_audioClipHandle.AssetKey}");
                }
                else
                {
                    if (_autoplay && _enabled)
                    {
                        _audioSource.Play();
                    }
                }
            }
        }
    }
}
