/*
 * Waits for a key press as a script interaction step and completes with the pressed key. While
 * attached, it listens on the input manager's fallback key-press stream. It ignores presses
 * already used, and accepts any key when no targets were given or only a listed target otherwise.
 * An accepted press is marked used and finishes the interaction. When auto-advanced, it yields the
 * first target key, or Space if there are none.
 */
using System;
using ModestTree.Dalrelor;
using ModestTree.Teak.Engine;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
    [TeakIgnore]
    public class WaitForKeyHandler : TeakInteractionHandlerBase, ITeakAwaitable<KeyCode>
    {
        readonly IMgInputManager _inputManager;
        readonly Args _args;

        public WaitForKeyHandler(
            SceneManager sceneManager,
            TeakScene teakScene,
            IMgInputManager inputManager,
            Args args)
            : base(sceneManager, teakScene)
        {
            _inputManager = inputManager;
            _args = args;
        }

        public override ObjectInteractions InteractionTypes
        {
            get { return ObjectInteractions.None; }
        }

        /// <summary>
        /// Example: with two target keys this returns Targets[0]. With null or empty Targets it
        /// returns KeyCode.Space.
        /// </summary>
        protected override object OnInteractionAutoAdvanced()
        {
            if (_args.Targets != null && _args.Targets.Length > 0)
            {
                return _args.Targets[0];
            }

            return KeyCode.Space;
        }

        protected override void OnAttachInteraction(bool isRestored)
        {
            base.OnAttachInteraction(isRestored);

            // Subscribes on every attach, restored ones included, into the base class's
            // _subscriptions collection.
            _inputManager.FallbackEvents.KeyPress.Subscribe(OnKeyPressed).AddTo(_subscriptions);
        }

        void OnKeyPressed(IMgKeyPressArgs args)
        {
            // A press already consumed by another listener is skipped, so only unhandled keys can
            // finish this step.
            if (args.IsUsed)
            {
                return;
            }

            // With no targets, the first unused key of any kind is accepted.
            if (_args.Targets == null || _args.Targets.Length == 0)
            {
                args.Use();
                SetInteractionComplete(args.KeyCode);
                return;
            }

            // A linear scan where the first match uses the press and completes. Non-matching
            // presses are left unused for other listeners.
            for (int i = 0; i < _args.Targets.Length; i++)
            {
                if (args.KeyCode == _args.Targets[i])
                {
                    args.Use();
                    SetInteractionComplete(args.KeyCode);
                    return;
                }
            }
        }

        public override float? CheckTargetPriority(MgRaycastHit raycastHit, out ITeakTransform target)
        {
            throw new NotSupportedException();
        }

        public class Args
        {
            public TeakFork Fork;
            public MgKeys[] Targets;
        }

        public class Factory : PlaceholderFactory<Args, WaitForKeyHandler>
        {
        }
    }
}
