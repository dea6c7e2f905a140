/*
 * Shows a shared VR keyboard canvas when an MgInputField gains focus, and hides it when focus
 * moves to any other control or the close key is pressed. The canvas is sorted above the curved UI
 * canvas and placed at a tilted offset from that UI's transform. Key streams from the view feed
 * the selected field through a per-field CompositeDisposable, which is cleared on every field
 * change or unselect.
 */
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;
using Zenject;
using UniRx;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Presents a system-wide virtual keyboard that can be used to enter unicode text in vr.
    /// </summary>
    public class VrKeyboard : DisposableCollectorBase, IInitializable
    {
        private readonly MgInputManager _inputManager;
        private readonly MgCanvas _canvas;
        private readonly MtCamera _camera;
        private VrKeyboardView _keyboardView;
        private readonly VrKeyboardView.Factory _keyboardViewFactory;
        private readonly Transform _curvedUiTransform;

        private MgInputField _selectedInputField;
        /// <summary>
        /// Offsets in the curved UI's local frame: 0.1 down, 0.4 forward, tilted 35 degrees about
        /// x.
        /// </summary>
        public float _displayDistance = -0.1f;
        public float _contentVerticalOffset = 0.4f;
        public float _keyboardRotation = 35f;

        CompositeDisposable _focusedFieldSubscriptions = new CompositeDisposable();

        /// <summary>
        /// Visibility is the canvas's active state; setting it recenters first, even when hiding.
        /// </summary>
        public bool IsKeyboardVisible
        {
            get { return _canvas.gameObject.activeSelf; }
            set
            {
                RecenterCanvas();
                _canvas.gameObject.SetActive(value);

            }
        }

        public VrKeyboard(
            MgInputManager inputManager,
            MgCanvas canvas,
            MtCamera camera,
            VrKeyboardView.Factory keyboardViewFactory,
            [Inject(Id = "UiGameObject")] Transform curvedUiTransform)
        {
            _inputManager = inputManager;
            _canvas = canvas;
            _camera = camera;
            _keyboardViewFactory = keyboardViewFactory;
            _curvedUiTransform = curvedUiTransform;
        }

        public void Initialize()
        {
            // One above the curved UI canvas, so the keyboard draws on top of it; the transform
            // needs a Canvas component.
            var parentOrderAboveKeyboard = _curvedUiTransform.GetComponent<Canvas>().sortingOrder + 1;
            _canvas.SetSortingOrder(parentOrderAboveKeyboard);
            _keyboardView = _keyboardViewFactory.Create(_canvas);
            RecenterCanvas();

            _inputManager.AllControlEvents.FocusGainedStream.
                Subscribe(OnFocusChanged).AddTo(this);

            IsKeyboardVisible = false;
        }
        
        void RecenterCanvas()
        {
            // Both the tilt and the (0,-0.1,0.4) offset are rotated by the curved UI's rotation,
            // so the keyboard follows the UI's orientation.
            var rotation = _curvedUiTransform.rotation * Quaternion.Euler(_keyboardRotation, 0f, 0f);
            var position = new Vector3(0f, _displayDistance, _contentVerticalOffset);

            _canvas.Transform.rotation = rotation;
            _canvas.Transform.position =
                _curvedUiTransform.position +
                _curvedUiTransform.rotation * position;
        }

        void OnFocusChanged(IMgControl control)
        {
            if (control is MgInputField)
            {
                SetSelectedInputField((MgInputField) control);
            }
            else
            {
                UnselectCurrentField();
            }
        }

        void SetSelectedInputField(MgInputField field)
        {
            _selectedInputField = field;
            // Without this clear, each field switch would add another set of subscriptions, and
            // one key press would edit the field once per set.
            _focusedFieldSubscriptions.Clear();

            _keyboardView.CloseKeyPressed.Subscribe(_ => UnselectCurrentField())
                .AddTo(_focusedFieldSubscriptions);

            _keyboardView.BackspaceKeyPressed.Subscribe(_ => BackspacePressed())
                .AddTo(_focusedFieldSubscriptions);

            _keyboardView.StringKeyPressed.Subscribe(AppendStringToField)
                .AddTo(_focusedFieldSubscriptions);
            RecenterCanvas();
            IsKeyboardVisible = true;
        }

        void AppendStringToField(string appendedString)
        {
            if(_selectedInputField == null)
            {
                return;
            }

            _selectedInputField.text += appendedString;
        }

        void BackspacePressed()
        {
            // Does nothing when no field is selected or the text is empty; otherwise removes one
            // char, so "abc" becomes "ab".
            if(_selectedInputField == null || _selectedInputField.text.Length < 1)
            {
                return;
            }

            _selectedInputField.text =
                _selectedInputField.text.Substring(0, _selectedInputField.text.Length - 1);
        }

        void UnselectCurrentField()
        {
            _selectedInputField = null;
            // Key presses are dropped until another input field gains focus.
            _focusedFieldSubscriptions.Clear();
            IsKeyboardVisible = false;   
        }
    }
}
