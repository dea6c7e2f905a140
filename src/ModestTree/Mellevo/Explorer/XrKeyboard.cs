/*
 * Drives an on-screen keyboard shown on its own canvas in front of a curved UI transform.
 * Initialize creates the keyboard view, places the canvas, and subscribes to the input manager's
 * focus-gained and pointer-down preview events. When an input field gains focus, the view's key
 * streams are bound to that field and the keyboard is shown. A press outside both the keyboard and
 * the selected field drops the selection and hides the keyboard, while a press on a key other than
 * close gives focus back to the field. Key subscriptions live in one group that is flushed on each
 * selection change, so keystrokes reach only the current field.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class XrKeyboard : DisposableCollectorBase, IInitializable
    {
        private readonly XrKeyboardView.Factory _keyboardViewFactory;
        private readonly AsyncProcessor _asyncProcessor;
        private readonly IMgInputManager _inputManager;
        private readonly Transform _curvedUiTransform;
        private readonly MgCanvas _canvas;

        /// <summary>
        /// Flushed before new subscriptions are added and again on unselect, so a previously
        /// selected field never keeps receiving key presses.
        /// </summary>
        private readonly DisposeGroup _focusedFieldSubscriptions = new DisposeGroup();
        private XrKeyboardView _keyboardView;
        private IMgInputField _selectedInputField;

        public bool IsKeyboardVisible
        {
            get => _canvas.gameObject.activeSelf;
            // Recentering on every assignment, hiding included, makes the canvas appear at the
            // curved UI's current pose next time it is shown.
            set
            {
                RecenterCanvas();
                _canvas.gameObject.SetActive(value);
            }
        }

        /// <summary>
        /// The three values below are in the curved UI's local space: forward distance, vertical
        /// offset, and tilt in degrees about the local X axis.
        /// </summary>
        public float _displayDistance = 0.25f;
        public float _contentVerticalOffset = -0.3f;
        public float _keyboardRotation = 35f;

        public XrKeyboard(
            XrKeyboardView.Factory keyboardViewFactory,
            AsyncProcessor asyncProcessor,
            IMgInputManager inputManager,
            [Inject(Id = "UiGameObject")] Transform curvedUiTransform,
            MgCanvas canvas)
        {
            _keyboardViewFactory = keyboardViewFactory;
            _asyncProcessor = asyncProcessor;
            _inputManager = inputManager;
            _curvedUiTransform = curvedUiTransform;
            _canvas = canvas;
        }

        public void Initialize()
        {
            // One above the canvas's current sorting order, so the keyboard draws over content at
            // the old order.
            _canvas.SetSortingOrder(_canvas.Canvas.sortingOrder + 1);
            _keyboardView = _keyboardViewFactory.Create(_canvas);

            RecenterCanvas();

            _inputManager.PreviewEvents.FocusGained
                .Where(args => args.TargetControl is IMgInputField)
                .Subscribe(OnInputFieldFocusGained)
                .AddTo(this);

            _inputManager.PreviewEvents.PointerDown.Subscribe(OnPointerDown).AddTo(this);

            // Starts hidden; the setter also recenters.
            IsKeyboardVisible = false;
        }

        public override void Dispose()
        {
            _keyboardView.Dispose();
            // base.Dispose then releases the subscriptions added with AddTo(this).
            UnityEngine.Object.Destroy(_canvas.gameObject);

            base.Dispose();
        }

        public void RecenterCanvas()
        {
            // With the defaults, local point (0, -0.3, 0.25) sits 0.25 forward and 0.3 below the
            // curved UI origin at unit scale, and the canvas is tilted 35 degrees from its
            // rotation.
            var rot = _curvedUiTransform.rotation *  Quaternion.Euler(_keyboardRotation, 0, 0);
            var pos = new Vector3(0, _contentVerticalOffset, _displayDistance);
            pos = _curvedUiTransform.TransformPoint(pos);

            _canvas.transform.rotation = rot;
            _canvas.transform.position = pos;
        }

        private void OnPointerDown(IMgPointerDownArgs args)
        {
            if (!IsKeyboardVisible)
            {
                return;
            }

            var rayTest = args.TopRaycastHit;
            Assert.That(rayTest != null);

            // The hit counts as inside the keyboard when the keyboard root sits under the hit
            // canvas.
            bool isInKeyboard = false;
            if (rayTest.Canvas != null
                && _keyboardView.KeyboardView.Root.transform.IsChildOf(rayTest.Canvas.transform))
            {
                isInKeyboard = true;
            }

            bool hitSelf = false;
            // Showing the keyboard through Show(true) with no selection leaves this reference
            // null, so the selected field is checked before its transform is read.
            if (rayTest.gameObject != null && _selectedInputField != null
                && rayTest.gameObject.transform.IsChildOf(_selectedInputField.transform))
            {
                hitSelf = true;
            }

            // A press on the field itself changes nothing; the close key is excluded because
            // CloseKeyPressed already unselects.
            if (!isInKeyboard && !hitSelf)
            {
                UnselectCurrentField();
            }
            else if (isInKeyboard && _selectedInputField != null)
            {
                bool isCloseKey = args.TargetControl == _keyboardView.KeyboardView.CloseButton
                    || args.TargetControl == _keyboardView.KeyboardView.CloseButtonLabel;
                if (!isCloseKey)
                {
                    _asyncProcessor.Process(RefocusCurrentInputField());
                }
            }
        }

        private async Task RefocusCurrentInputField()
        {
            _inputManager.SetFocus(_selectedInputField);
            _selectedInputField.MoveTextEnd(false);
            // The caret is moved again after the frame ends, and the null check covers an unselect
            // that happens during the await.
            await Awaiters.EndOfFrame;
            _selectedInputField?.MoveTextEnd(false);
        }

        private void OnInputFieldFocusGained(IMgFocusGainedArgs args)
        {
            SetSelectedInputField(args.TargetControl as IMgInputField);
        }

        private void SetSelectedInputField(IMgInputField field)
        {
            // Focusing the same field again keeps its existing subscriptions instead of rebuilding
            // them.
            if (_selectedInputField == field)
            {
                return;
            }

            _selectedInputField = field;

            _focusedFieldSubscriptions.Flush();
            _keyboardView.CloseKeyPressed.Subscribe(val => UnselectCurrentField()).AddTo(_focusedFieldSubscriptions);
            _keyboardView.BackspaceKeyPressed.Subscribe(val => BackspacePressed()).AddTo(_focusedFieldSubscriptions);
            _keyboardView.StringKeyPressed.Subscribe(AppendStringToField).AddTo(_focusedFieldSubscriptions);

            RecenterCanvas();
            IsKeyboardVisible = true;
        }

        private void AppendStringToField(string appendedString)
        {
            var newText = _selectedInputField.Text + appendedString;
            _selectedInputField.SetTextModified(newText);
        }

        private void BackspacePressed()
        {
            // Returning on empty text keeps Substring from getting a length of -1; for "abc" the
            // result is "ab".
            if (_selectedInputField.Text.Length == 0)
            {
                return;
            }

            string newText = _selectedInputField.Text.Substring(0, _selectedInputField.Text.Length - 1);
            _selectedInputField.SetTextModified(newText);
        }

        private void UnselectCurrentField()
        {
            _focusedFieldSubscriptions.Flush();
            _selectedInputField = null;

            IsKeyboardVisible = false;
        }

        /// <summary>
        /// Shows or hides without selecting a field, so keys stay unbound until a field gains
        /// focus.
        /// </summary>
        public void Show(bool show)
        {
            IsKeyboardVisible = show;
        }
    }
}
