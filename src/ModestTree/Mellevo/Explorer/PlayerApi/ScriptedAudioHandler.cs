/*
 * Plays one audio clip as a script interaction step and keeps the script blocked until the clip
 * stops playing. The clip is created when the interaction starts. On each advance it moves with
 * the follow transform, if one was given. It pauses while the interaction is detached and resumes
 * on attach, and it is disposed on completion or cancellation. Save and restore write a presence
 * flag followed by playback time and pause state, and restore creates the clip first if none
 * exists yet.
 */
using System;
using ModestTree.Dalrelor;
using ModestTree.Teak.Engine;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
    [TeakIgnore]
    public class ScriptedAudioHandler : TeakInteractionHandlerBase
    {
        readonly AudioHandler _audioHandler;
        readonly Args _args;

        /// <summary>
        /// Null between interactions. CreateInstance sets it and complete or cancel clears it, so
        /// the advance, attach and detach hooks expect it to be non-null while an interaction is
        /// live.
        /// </summary>
        AudioHandler.AudioData _audioData;

        public ScriptedAudioHandler(
            SceneManager sceneManager,
            TeakScene teakScene,
            AudioHandler audioHandler,
            Args args)
            : base(sceneManager, teakScene)
        {
            _audioHandler = audioHandler;
            _args = args;
        }

        public override ObjectInteractions InteractionTypes
        {
            get { return ObjectInteractions.None; }
        }

        protected override void OnInteractionStarted()
        {
            base.OnInteractionStarted();

            // Starting while a clip still exists would overwrite it without disposing it, so the
            // previous interaction must have completed or been cancelled first.
            Assert.That(_audioData == null);

            CreateInstance();
        }

        protected override TeakAwaitableStates OnAdvanceInteraction()
        {
            // The pose is copied on every advance so a moving follow object carries the sound with
            // it. Without a follow object the clip keeps the fixed pose from Args.
            if (_args.FollowObject != null)
            {
                _audioData.Position = _args.FollowObject.Position;
                _audioData.Rotation = _args.FollowObject.Rotation;
            }

            // The step completes on the first advance in which the audio source is no longer
            // playing.
            if (_audioData.IsAudioSourcePlaying)
            {
                return TeakAwaitableStates.Blocking;
            }

            return TeakAwaitableStates.Complete;
        }

        protected override void OnInteractionComplete()
        {
            base.OnInteractionComplete();

            _audioData.Dispose();
            _audioData = null;
        }

        protected override void OnInteractionCancelled()
        {
            base.OnInteractionCancelled();

            _audioData.Dispose();
            _audioData = null;
        }

        protected override void OnAttachInteraction(bool isRestored)
        {
            base.OnAttachInteraction(isRestored);

            // Attach and detach toggle pause, so playback only advances while the interaction is
            // attached.
            _audioData.IsPaused = false;
        }

        protected override void OnDetatchInteraction(bool isRestored)
        {
            base.OnDetatchInteraction(isRestored);

            _audioData.IsPaused = true;
        }

        protected override void OnSaveState(TeakStateBuffer buffer)
        {
            base.OnSaveState(buffer);

            // Layout is a bool flag, then, only when it is true, a float time and a bool paused
            // state. OnRestoreState reads in the same order, so both sides must change together.
            if (_audioData != null)
            {
                buffer.Write(true);
                buffer.Write(_audioData.Time);
                buffer.Write(_audioData.IsPaused);
            }
            else
            {
                buffer.Write(false);
            }
        }

        protected override void OnRestoreState(TeakStateBuffer buffer)
        {
            base.OnRestoreState(buffer);

            if (buffer.ReadBoolean())
            {
                // A restore can arrive before any start, so the clip is created here and its time
                // and pause state are then overwritten from the buffer. A false flag leaves any
                // existing clip untouched.
                if (_audioData == null)
                {
                    CreateInstance();
                }

                _audioData.Time = buffer.ReadFloat();
                _audioData.IsPaused = buffer.ReadBoolean();
            }
        }

        void CreateInstance()
        {
            // A follow object takes precedence over Position and Rotation. Without one, both
            // nullable values must be set, because .Value throws InvalidOperationException when
            // they are empty.
            if (_args.FollowObject != null)
            {
                _audioData = _audioHandler.PlayAudio(_args.AssetKey, _args.FollowObject.Position, _args.FollowObject.Rotation, _args.Loop);
            }
            else
            {
                _audioData = _audioHandler.PlayAudio(_args.AssetKey, _args.Position.Value, _args.Rotation.Value, _args.Loop);
            }
        }

        public override float? CheckTargetPriority(MgRaycastHit raycastHit, out ITeakTransform target)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Needs an AssetKey plus either FollowObject or both Position and Rotation, as
        /// CreateInstance reads them.
        /// </summary>
        public class Args
        {
            public Guid AssetKey;
            public Vector3? Position;
            public Quaternion? Rotation;
            public ITeakTransform FollowObject;
            public bool Loop;
        }

        public class Factory : PlaceholderFactory<Args, ScriptedAudioHandler>
        {
        }
    }
}
