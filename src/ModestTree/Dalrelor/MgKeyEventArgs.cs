/*
 * Key event arguments holding the source InputControl and a key code derived from it. Enter and
 * NumpadEnter count as submit, and Escape counts as cancel.
 */
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace ModestTree.Dalrelor
{
    public class MgKeyEventArgs : MgEventArgs, IMgKeyEventArgs
    {
        MgKeys                _keyCode;
        InputControl            _control;

        public InputControl InputControl
        {
            get { return _control; }
            internal set
            {
                _control = value;
                // Any control that is not a KeyControl leaves the key code at None.
                _keyCode = MgKeys.None;
                if (value is KeyControl keyControl)
                    _keyCode = keyControl.keyCode.ToMgui();
            }
        }
        public MgKeys KeyCode => _keyCode;

        public override void Reset()
        {
            // Base reset runs first, then the key fields are cleared too.
            base.Reset();
            _keyCode = MgKeys.None;
            _control = default;
        }
    }

    public static class MgKeyEventArgsExtensions
    {
        public static bool IsSubmitKey(this IMgKeyEventArgs args) => args.KeyCode == MgKeys.Enter || args.KeyCode == MgKeys.NumpadEnter;
        public static bool IsCancelKey(this IMgKeyEventArgs args) => args.KeyCode == MgKeys.Escape;
    }
}
