/*
 * Exposes one sound object to Teak scripts as a player object with a transform and audio settings.
 * Property setters never touch the sound object directly: they write into a pending
 * SoundObjectData and register this wrapper with the scene once per batch. SubmitChange hands that
 * batch to the StateManager and starts a fresh one. Getters read the pending value first and fall
 * back to the sound object's own settings, then to defaults. Position and matrix reads call the
 * scene's SubmitChange before reading from the sound object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree;
using ModestTree.Teak.Engine;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
    [TeakAttribute("Decorator", "Gizmos")]
    public class TeakSoundObject : ITeakPlayerObject, ITeakTransform
    {
        /// <summary>
        /// Pending edits for the current batch. Each field left null means "unchanged", so getters
        /// fall through to the sound object's value.
        /// </summary>
        readonly SoundObjectData _data;
        readonly StateManager _stateManager;
        readonly SoundObject _soundObject;
        readonly TeakScene _teakScene;
        TeakPlayerHandle _teakPlayerHandle;
        /// <summary>
        /// True while _data holds edits not yet applied. It stops a second registration with the
        /// scene and gates SubmitChange.
        /// </summary>
        private bool _hasChange;

        public TeakSoundObject(
            StateManager stateManager,
            SoundObject soundObject,
            TeakScene teakScene)
        {
            _stateManager = stateManager;
            _soundObject = soundObject;
            _teakScene = teakScene;

            // The batch carries the sound object's Id so StateManager can match the change to its
            // target.
            _data = new SoundObjectData();
            _data.Id = _soundObject.Id;
            _teakPlayerHandle = TeakPlayerHandle.TryAttach(_soundObject.GameObject, this);
        }

        public void Dispose()
        {
            // The handle is nulled after it is destroyed, so a second Dispose does nothing.
            if (_teakPlayerHandle != null)
            {
                UnityEngine.Object.Destroy(_teakPlayerHandle);
                _teakPlayerHandle = null;
            }
        }

        [TeakIgnore]
        public Transform UnityTransform => _soundObject.GameObject.transform;

        public Pid SceneId => _soundObject.Id;
        public string Name => _soundObject.DisplayName;

        public System.Guid MediaKey
        {
            get
            {
                // Each level of the chain falls through on null. With no pending FileId and no
                // FileId on the sound object, the result is Guid.Empty.
                return _data.MediaSettings?.FileId ?? _soundObject.MediaSettings.FileId ?? Guid.Empty;
            }
            set
            {
                // The first media setter in a batch creates an empty MediaSettings. Only the field
                // being set is filled in, so the other media fields still read from the sound
                // object.
                if(_data.MediaSettings == null){
                    _data.MediaSettings = new MediaSettings();
                }
                _data.MediaSettings.FileId = value;
                RegisterChangeToScene();
            }
        }

        [TeakAttribute("SetupTarget")]
        public bool Enabled
        {
            get
            {
                return _data.Enabled ?? _soundObject.Enabled;
            }
            set
            {
                _data.Enabled = value;
                RegisterChangeToScene();
            }
        }

        [TeakIgnore]
        public bool IsSelected
        {
            get
            {
                // Selection is not tracked for sound objects. Reads are always false and writes
                // are discarded.
                return false;
            }
            set{}
        }

        public ITeakTransform Parent => _teakScene;

        [TeakAttribute("SetupTarget")]
        [TeakAttribute("Position")]
        public Vector3 Position
        {
            get
            {
                // The scene's SubmitChange runs before the read, so edits registered through
                // RegisterChangeToScene can reach the state before the position is taken from the
                // sound object.
                _teakScene.SubmitChange();
                return _soundObject.Position;
            }
            set
            {
                // Goes through SetWorld, which applies the new position immediately instead of
                // waiting for the scene's batch.
                SetWorld(value, _soundObject.Rotation);
            }
        }

        [TeakAttribute("SetupTarget")]
        [TeakAttribute("Rotation")]
        public Quaternion Rotation
        {
            get
            {
                _teakScene.SubmitChange();
                return _soundObject.Rotation;
            }
            set{}
        }
        public Vector3 LocalPosition
        {
            get
            {
                _teakScene.SubmitChange();
                return _soundObject.Position;
            }
            set
            {
                // Same as Position: a sound object's local position is treated as its world
                // position.
                SetWorld(value, _soundObject.Rotation);
            }
        }

        public Quaternion LocalRotation
        {
            get
            {
                return _soundObject.Rotation;
            }
            set{}
        }

        public Matrix4x4 GlobalToLocal
        {
            get
            {
                _teakScene.SubmitChange();
                return _soundObject.GameObject.transform.worldToLocalMatrix;
            }
        }

        public Matrix4x4 LocalToGlobal
        {
            get
            {
                _teakScene.SubmitChange();
                return _soundObject.GameObject.transform.localToWorldMatrix;
            }
        }

        public GameObject UnityView => _teakPlayerHandle.gameObject;

        public float Volume
        {
            get
            {
                // Falls back in order: the pending Volume, then the sound object's Volume, then
                // MediaSettings.Defaults.Volume.
                return _data.MediaSettings?.Volume ?? _soundObject.MediaSettings.Volume ?? MediaSettings.Defaults.Volume;
            }
            set
            {
                if(_data.MediaSettings == null){
                    _data.MediaSettings = new MediaSettings();
                }
                _data.MediaSettings.Volume = value;
                RegisterChangeToScene();
            }
        }

        public bool Mute
        {
            get
            {
                return _data.MediaSettings?.Mute ?? _soundObject.MediaSettings.Mute ?? MediaSettings.Defaults.Mute;
            }
            set
            {
                if(_data.MediaSettings == null){
                    _data.MediaSettings = new MediaSettings();
                }
                _data.MediaSettings.Mute = value;
                RegisterChangeToScene();
            }
        }

        public bool Loop
        {
            get
            {
                // True only when the resolved mode is Loop. Any other playback mode reads as
                // false.
                return (_data.MediaSettings?.PlaybackMode ?? _soundObject.MediaSettings.PlaybackMode ?? MediaSettings.Defaults.PlaybackMode) == MediaSettings.PlaybackModes.Loop;
            }
            set
            {
                if(_data.MediaSettings == null){
                    _data.MediaSettings = new MediaSettings();
                }
                // Setting false always writes PlayOnceAndStop, so a different non-loop mode set
                // elsewhere is replaced.
                _data.MediaSettings.PlaybackMode =  value ? MediaSettings.PlaybackModes.Loop : MediaSettings.PlaybackModes.PlayOnceAndStop;
                RegisterChangeToScene();
            }
        }

        public bool Spatial
        {
            get
            {
                // Unlike the other settings, the last fallback here is a literal false rather than
                // MediaSettings.Defaults.
                return _data.MediaSettings?.Spatial ?? _soundObject.MediaSettings.Spatial ?? false;
            }
            set
            {
                if(_data.MediaSettings == null){
                    _data.MediaSettings = new MediaSettings();
                }
                _data.MediaSettings.Spatial = value;
                RegisterChangeToScene();
            }
        }

        public float MinRange
        {
            get
            {
                return _data.MediaSettings?.MinRange ?? _soundObject.MediaSettings.MinRange ?? MediaSettings.Defaults.MinRange;
            }
            set
            {
                if(_data.MediaSettings == null){
                    _data.MediaSettings = new MediaSettings();
                }
                _data.MediaSettings.MinRange = value;
                RegisterChangeToScene();
            }
        }

        public float MaxRange {
            get
            {
                return _data.MediaSettings?.MaxRange ?? _soundObject.MediaSettings.MaxRange ?? MediaSettings.Defaults.MaxRange;
            }
            set
            {
                if(_data.MediaSettings == null){
                    _data.MediaSettings = new MediaSettings();
                }
                _data.MediaSettings.MaxRange = value;
                RegisterChangeToScene();
            }
        }

        public MediaSettings.SoundRolloffMode RolloffMode
        {
            get
            {
                // The final fallback is Linear rather than a value from MediaSettings.Defaults.
                return _data.MediaSettings?.RolloffMode ?? _soundObject.MediaSettings.RolloffMode ?? MediaSettings.SoundRolloffMode.Linear;
            }
            set
            {
                if(_data.MediaSettings == null){
                    _data.MediaSettings = new MediaSettings();
                }
                _data.MediaSettings.RolloffMode = value;
                RegisterChangeToScene();
            }
        }

        public IEnumerable<ITeakPlayerObject> GetChildren()
        {
            // Sound objects are leaves in the Teak hierarchy.
            return Enumerable.Empty<ITeakPlayerObject>();
        }

        public void SetWorld(Vector3 position,Quaternion rotation)
        {
            // Marks a change directly instead of calling RegisterChangeToScene, then submits at
            // once. Any media edits pending in the same batch are applied together with the
            // position.
            _data.Position = position;
            _hasChange = true;
            SubmitChange();
        }

        public override string ToString()
        {
            return $"TeakSoundObject '{Name}' {SceneId}";
        }

        /// <summary>
        /// A Zenject placeholder factory. The caller supplies the SoundObject, and the container
        /// injects the StateManager and TeakScene.
        /// </summary>
        public class Factory : PlaceholderFactory<SoundObject, TeakSoundObject>
        {
        }

        public void Play()
        {
            // Acts on the sound object immediately and bypasses the pending change batch.
            _soundObject.PlayAudio();
        }

        public void Stop()
        {
            _soundObject.StopAudio();
        }

        [TeakCoroutine]
        public ITeakAwaitable PlayAudio([TeakAutoParameterAttribute] TeakFork fork, [TeakAttribute("Default", false)] bool loop, Guid assetKey)
        {
            // Returns the awaitable from the helper, so a script coroutine can wait on the audio
            // for this object. The loop argument defaults to false.
            return TeakStaticHelper.Instance.CreateScriptedAudioHandler(fork, assetKey, this, null, null, loop);
        }

        [TeakIgnore]
        public void SubmitChange()
        {
            // With no pending edits this does nothing, so repeated calls cost nothing.
            if(_hasChange){
                _stateManager.ApplyChange(_data);
                // After the batch is applied, the pending data is cleared. The Id is written again
                // so the next batch is still addressed to this sound object.
                _data.Clear();
                _data.Id = _soundObject.Id;
                _hasChange = false;
            }
        }

        public void StartAnimation()
        {
        }

        public void StopAnimation()
        {
        }

        protected void RegisterChangeToScene()
        {
            // Only the first edit in a batch registers this object with the scene. Later edits
            // just add to _data until SubmitChange resets the flag.
            if(!_hasChange){
                _teakScene.RegisterChange(this);
                _hasChange = true;
            }
        }
    }
}
