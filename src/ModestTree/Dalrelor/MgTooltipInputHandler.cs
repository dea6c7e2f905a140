/*
 * Drives the tooltip model from mouse events seen on all controls. Entering a control with a
 * non-empty Tooltip uses the event and sets the text and a desired alpha of 1. Leaving that same
 * control sets the desired alpha to 0 but keeps the text. Each Tick holds the target at 0 until
 * DisplayDelay real-time seconds have passed since the delay start, fades the alpha toward the
 * target, and moves the tooltip to the mouse plus an offset.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using ModestTree.Util;
using Zenject;
using UnityEngine;
using UniRx;

namespace ModestTree.Dalrelor
{
    public class MgTooltipInputHandler : DisposableCollectorBase, IInitializable, ITickable
    {
        readonly Settings _settings;
        readonly MgTooltipModel _tooltipModel;
        readonly MgInputManager _inputManager;

        /// <summary>
        /// Kept after exit, so only an exit from the last tooltip control hides the tooltip.
        /// </summary>
        IMgControl _currentControl;

        float _desiredAlpha;
        float _delayStartTime;

        public MgTooltipInputHandler(
            MgInputManager inputManager,
            MgTooltipModel tooltipModel, Settings settings)
        {
            _settings = settings;
            _tooltipModel = tooltipModel;
            _inputManager = inputManager;
        }

        public void Initialize()
        {
            _inputManager.AllControlEvents.MouseEnterStream.Subscribe(OnMouseEnter).AddTo(this);
            _inputManager.AllControlEvents.MouseExitStream.Subscribe(OnMouseExit).AddTo(this);
        }

        void OnMouseExit(MgMouseExitArgs args)
        {
            if (_currentControl != null && args.Control == _currentControl)
            {
                _desiredAlpha = 0;
            }
        }

        public void Tick()
        {
            // Example: FadeSpeed 10 at 0.016 s per frame gives a lerp factor of 0.16, so alpha
            // goes from 0 to 0.16, then 0.29. The clamp keeps a long frame from overshooting.
            var targetAlpha = Time.realtimeSinceStartup - _delayStartTime > _settings.DisplayDelay ? _desiredAlpha : 0;
            _tooltipModel.Alpha = Mathf.Lerp(
                _tooltipModel.Alpha, targetAlpha, Mathf.Clamp(_settings.FadeSpeed*Time.deltaTime, 0, 1));

            SyncToMousePosition();
        }

        void SyncToMousePosition()
        {
            _tooltipModel.ScreenPosition = _inputManager.Mouse.ScreenPosition + _settings.MousePositionOffset;
        }

        void OnMouseEnter(MgMouseEnterArgs args)
        {
            if (args.Control != null && !String.IsNullOrEmpty(args.Control.Tooltip))
            {
                // Using the args marks the enter as handled for anything that checks IsUsed after
                // this handler.
                args.Use();

                // The delay restarts only when the tooltip is fully hidden: its fading alpha, drawn
                // in 255 steps, rounds to 0. Moving between tooltip controls while it is visible
                // switches the text with no new delay.
                if (Mathf.RoundToInt(_tooltipModel.Alpha * 255) == 0)
                {
                    _delayStartTime = Time.realtimeSinceStartup;
                }

                _desiredAlpha = 1;
                _currentControl = args.Control;
                _tooltipModel.Text = args.Control.Tooltip;
                SyncToMousePosition();
            }
        }

        /// <summary>
        /// Greedy word wrap: words join the current line while they fit, and a word longer than
        /// maxLineLength is cut into full-length pieces. Example: max 5 and "ab cdefghijkl" yield
        /// "ab", "cdefg", "hijkl".
        /// </summary>
        static IEnumerable<String> SplitToLines(String stringToSplit, int maxLineLength)
        {
            String[] words = stringToSplit.Split(' ');
            StringBuilder line = new StringBuilder();

            foreach (String word in words)
            {
                // line.Length includes the space after each word already added, so the fit test
                // counts those spaces.
                if ((word.Length + line.Length) <= maxLineLength)
                {
                    line.Append(word + " ");
                }
                else
                {
                    if (line.Length > 0)
                    {
                        yield return line.ToString().Trim();
                        line.Clear();
                    }

                    String overflow = word;

                    while (overflow.Length > maxLineLength)
                    {
                        yield return overflow.Substring(0, maxLineLength);
                        overflow = overflow.Substring(maxLineLength);
                    }

                    line.Append(overflow + " ");
                }
            }

            // A final line is always yielded, so empty input produces one empty string.
            yield return line.ToString().Trim();
        }

        [Serializable]
        public class Settings
        {
            /// <summary>
            /// Seconds, compared against Time.realtimeSinceStartup.
            /// </summary>
            public float DisplayDelay;
            public float FadeSpeed;
            public Vector2 MousePositionOffset;
        }
    }
}
