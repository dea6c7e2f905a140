/*
 * Builds an on-screen keyboard inside a canvas, turning tagged button and label elements into Key
 * objects and republishing their presses as reactive events. Construct creates the UI, wires each
 * button through HookupKeyboardSubscriptions and then sets the shift and symbol modes, so the key
 * list is filled before any relabeling runs. Shift and symbol state live in two fields that all
 * keys depend on. Each change to either field walks the whole key list and asks each Key to pick
 * its label for the new mode. Character presses emit the label currently shown, while close and
 * backspace presses only emit a signal, leaving any text editing to subscribers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UniRx;
using Zenject;
using ModestTree.Util;
using ModestTree.Dalrelor;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Owns the keyboard's mode state and key list. Construct must run before Show, Hide or any
    /// state setter, since all of them reach into _view.
    /// </summary>
    public class VrKeyboardView : DisposableCollectorBase
    {
        #region Internal Classes

        /// <summary>
        /// Selects how a special key's press is wired in the first HookupCharKeySubscriptions
        /// overload; Char has no case there.
        /// </summary>
        public enum KeyFunction
        {
            Close,
            Backspace,
            Shift,
            Symbols,
            Char
        }

        public enum SymbolState
        {
            Alphabet,
            Symbols
        };

        /// <summary>
        /// OneKey is cleared by PressedKey after one character press, while CapsLock stays until
        /// shift is pressed again. In symbol mode the states serve as page numbers instead.
        /// </summary>
        public enum ShiftState
        {
            Off,
            OneKey,
            CapsLock
        }

        /// <summary>
        /// Couples one button and its label with up to four texts, one per keyboard mode. A null
        /// text means the key has no variant for that mode and falls back down the chain in
        /// UpdateLabelText.
        /// </summary>
        public class Key
        {
            MgButton _button;
            MgText _label;
            /// <summary>
            /// Every shown caller passes Char here, including the special keys, whose function
            /// argument only decides how their button is wired.
            /// </summary>
            KeyFunction _keyFunction;

            string _baseLabelText;
            string _upperCaseLabelText;
            string _symbolLabelText;
            string _symbolShiftText;

            public MgButton Button => _button;
            public MgText Label => _label;
            public KeyFunction KeyFunction => _keyFunction;

            /// <summary>
            /// Reads and writes the label element directly, so the text emitted on a press is
            /// whatever the label shows at that moment.
            /// </summary>
            public string LabelText
            {
                get => _label.text;
                set => _label.text = value;
            }

            public Key(
            MgButton button,
            MgText label,
            KeyFunction function,
            string baseLabelText = null,
            string upperCaseLabelText = null,
            string symbolLabelText = null,
            string symbolShiftText = null)
            {
                _button = button;
                _keyFunction = function;
                _label = label;

                _baseLabelText = baseLabelText;
                _upperCaseLabelText = upperCaseLabelText;
                _symbolLabelText = symbolLabelText;
                _symbolShiftText = symbolShiftText;

                // Starts the key in lower-case alphabet mode, so its label shows the base text
                // before any state is applied.
                UpdateLabelText(false, false);
            }

            /// <summary>
            /// Picks the label by priority: shifted symbol, then symbol, then upper case, then
            /// base. Trace for B (b, B, /, ©): shift and symbols on gives ©, symbols only gives /,
            /// shift only gives B, and neither gives b. For A, which has no shifted symbol, shift
            /// plus symbols falls through to +.
            /// </summary>
            public void UpdateLabelText(bool isShiftEnabled, bool isSymbolsEnabled)
            {
                string labelText = _baseLabelText;
                if (isSymbolsEnabled && _symbolLabelText != null
                && isShiftEnabled && (_symbolShiftText != null))
                {
                    labelText = _symbolShiftText;
                }
                // setting symbols over uppercase
                else if (isSymbolsEnabled && _symbolLabelText != null)
                {
                    labelText = _symbolLabelText;
                }
                else if (isShiftEnabled && _upperCaseLabelText != null)
                {
                    labelText = _upperCaseLabelText;
                }

                LabelText = labelText;
            }
        }

        /// <summary>
        /// Holds the keyboard's UI elements, filled by CreateView from each property's tag. Key
        /// labels all share the "KeyLabel" tag and carry their button's tag as a second argument to
        /// tell them apart.
        /// </summary>
        public class View
        {
            [UiTagRoot]
            public MgMonoControl Root { get; private set; }

            /// <summary>
            /// Colors that SetShiftState uses to draw the shift icon and background for each shift
            /// state.
            /// </summary>
            [UiTag("SelectedIconColor")]
            public Color SelectedIconColor { get; private set; }
            [UiTag("UnselectedIconColor")]
            public Color UnselectedIconColor { get; private set; }

            [UiTag("CloseButton")]
            public MgButton CloseButton { get; private set; }
            [UiTag("CloseButtonLabel")]
            public MgText CloseButtonLabel { get; private set; }

            [UiTag("Key_Backspace")]
            public MgButton BackspaceButton { get; private set; }
            [UiTag("KeyLabel", "Key_Backspace")]
            public MgText BackspaceButtonLabel { get; private set; }

            [UiTag("Key_Shift")]
            public MgButton ShiftButton { get; private set; }
            [UiTag("KeyLabel", "Key_Shift")]
            public MgText ShiftButtonLabel { get; private set; }
            [UiTag("ShiftBackground")]
            public MgImage ShiftBackground { get; private set; }
            [UiTag("ShiftIcon")]
            public MgImage ShiftIcon { get; private set; }

            [UiTag("Key_Symbols")]
            public MgButton SymbolsButton { get; private set; }
            [UiTag("KeyLabel", "Key_Symbols")]
            public MgText SymbolsButtonLabel { get; private set; }

            [UiTag("Key_Space")]
            public MgButton Key_Space { get; private set; }
            [UiTag("KeyLabel", "Key_Space")]
            public MgText KeyLabel_Space { get; private set; }

            [UiTag("Key_A")]
            public MgButton Key_A { get; private set; }
            [UiTag("KeyLabel", "Key_A")]
            public MgText KeyLabel_A { get; private set; }

            [UiTag("Key_B")]
            public MgButton Key_B { get; private set; }
            [UiTag("KeyLabel", "Key_B")]
            public MgText KeyLabel_B { get; private set; }

            [UiTag("Key_C")]
            public MgButton Key_C { get; private set; }
            [UiTag("KeyLabel", "Key_C")]
            public MgText KeyLabel_C { get; private set; }

            [UiTag("Key_D")]
            public MgButton Key_D { get; private set; }
            [UiTag("KeyLabel", "Key_D")]
            public MgText KeyLabel_D { get; private set; }

            [UiTag("Key_E")]
            public MgButton Key_E { get; private set; }
            [UiTag("KeyLabel", "Key_E")]
            public MgText KeyLabel_E { get; private set; }

            [UiTag("Key_F")]
            public MgButton Key_F { get; private set; }
            [UiTag("KeyLabel", "Key_F")]
            public MgText KeyLabel_F { get; private set; }

            [UiTag("Key_G")]
            public MgButton Key_G { get; private set; }
            [UiTag("KeyLabel", "Key_G")]
            public MgText KeyLabel_G { get; private set; }

            [UiTag("Key_H")]
            public MgButton Key_H { get; private set; }
            [UiTag("KeyLabel", "Key_H")]
            public MgText KeyLabel_H { get; private set; }

            [UiTag("Key_I")]
            public MgButton Key_I { get; private set; }
            [UiTag("KeyLabel", "Key_I")]
            public MgText KeyLabel_I { get; private set; }

            [UiTag("Key_J")]
            public MgButton Key_J { get; private set; }
            [UiTag("KeyLabel", "Key_J")]
            public MgText KeyLabel_J { get; private set; }

            [UiTag("Key_K")]
            public MgButton Key_K { get; private set; }
            [UiTag("KeyLabel", "Key_K")]
            public MgText KeyLabel_K { get; private set; }

            [UiTag("Key_L")]
            public MgButton Key_L { get; private set; }
            [UiTag("KeyLabel", "Key_L")]
            public MgText KeyLabel_L { get; private set; }

            [UiTag("Key_M")]
            public MgButton Key_M { get; private set; }
            [UiTag("KeyLabel", "Key_M")]
            public MgText KeyLabel_M { get; private set; }

            [UiTag("Key_N")]
            public MgButton Key_N { get; private set; }
            [UiTag("KeyLabel", "Key_N")]
            public MgText KeyLabel_N { get; private set; }

            [UiTag("Key_O")]
            public MgButton Key_O { get; private set; }
            [UiTag("KeyLabel", "Key_O")]
            public MgText KeyLabel_O { get; private set; }

            [UiTag("Key_P")]
            public MgButton Key_P { get; private set; }
            [UiTag("KeyLabel", "Key_P")]
            public MgText KeyLabel_P { get; private set; }

            [UiTag("Key_Q")]
            public MgButton Key_Q { get; private set; }
            [UiTag("KeyLabel", "Key_Q")]
            public MgText KeyLabel_Q { get; private set; }

            [UiTag("Key_R")]
            public MgButton Key_R { get; private set; }
            [UiTag("KeyLabel", "Key_R")]
            public MgText KeyLabel_R { get; private set; }

            [UiTag("Key_S")]
            public MgButton Key_S { get; private set; }
            [UiTag("KeyLabel", "Key_S")]
            public MgText KeyLabel_S { get; private set; }

            [UiTag("Key_T")]
            public MgButton Key_T { get; private set; }
            [UiTag("KeyLabel", "Key_T")]
            public MgText KeyLabel_T { get; private set; }

            [UiTag("Key_U")]
            public MgButton Key_U { get; private set; }
            [UiTag("KeyLabel", "Key_U")]
            public MgText KeyLabel_U { get; private set; }

            [UiTag("Key_V")]
            public MgButton Key_V { get; private set; }
            [UiTag("KeyLabel", "Key_V")]
            public MgText KeyLabel_V { get; private set; }

            [UiTag("Key_W")]
            public MgButton Key_W { get; private set; }
            [UiTag("KeyLabel", "Key_W")]
            public MgText KeyLabel_W { get; private set; }

            [UiTag("Key_X")]
            public MgButton Key_X { get; private set; }
            [UiTag("KeyLabel", "Key_X")]
            public MgText KeyLabel_X { get; private set; }

            [UiTag("Key_Y")]
            public MgButton Key_Y { get; private set; }
            [UiTag("KeyLabel", "Key_Y")]
            public MgText KeyLabel_Y { get; private set; }

            [UiTag("Key_Z")]
            public MgButton Key_Z { get; private set; }
            [UiTag("KeyLabel", "Key_Z")]
            public MgText KeyLabel_Z { get; private set; }

            [UiTag("Key_1")]
            public MgButton Key_1 { get; private set; }
            [UiTag("KeyLabel", "Key_1")]
            public MgText KeyLabel_1 { get; private set; }

            [UiTag("Key_2")]
            public MgButton Key_2 { get; private set; }
            [UiTag("KeyLabel", "Key_2")]
            public MgText KeyLabel_2 { get; private set; }

            [UiTag("Key_3")]
            public MgButton Key_3 { get; private set; }
            [UiTag("KeyLabel", "Key_3")]
            public MgText KeyLabel_3 { get; private set; }

            [UiTag("Key_4")]
            public MgButton Key_4 { get; private set; }
            [UiTag("KeyLabel", "Key_4")]
            public MgText KeyLabel_4 { get; private set; }

            [UiTag("Key_5")]
            public MgButton Key_5 { get; private set; }
            [UiTag("KeyLabel", "Key_5")]
            public MgText KeyLabel_5 { get; private set; }

            [UiTag("Key_6")]
            public MgButton Key_6 { get; private set; }
            [UiTag("KeyLabel", "Key_6")]
            public MgText KeyLabel_6 { get; private set; }

            [UiTag("Key_7")]
            public MgButton Key_7 { get; private set; }
            [UiTag("KeyLabel", "Key_7")]
            public MgText KeyLabel_7 { get; private set; }

            [UiTag("Key_8")]
            public MgButton Key_8 { get; private set; }
            [UiTag("KeyLabel", "Key_8")]
            public MgText KeyLabel_8 { get; private set; }

            [UiTag("Key_9")]
            public MgButton Key_9 { get; private set; }
            [UiTag("KeyLabel", "Key_9")]
            public MgText KeyLabel_9 { get; private set; }

            [UiTag("Key_0")]
            public MgButton Key_0 { get; private set; }
            [UiTag("KeyLabel", "Key_0")]
            public MgText KeyLabel_0 { get; private set; }

            [UiTag("Key_At")]
            public MgButton Key_At { get; private set; }
            [UiTag("KeyLabel", "Key_At")]
            public MgText KeyLabel_At { get; private set; }

            [UiTag("Key_Period")]
            public MgButton Key_Period { get; private set; }
            [UiTag("KeyLabel", "Key_Period")]
            public MgText KeyLabel_Period { get; private set; }
        }

        /// <summary>
        /// Zenject factory whose MgCanvas argument is the canvas passed into Construct.
        /// </summary>
        public class Factory : PlaceholderFactory<MgCanvas, VrKeyboardView>
        {
        }

        #endregion

        #region Reactive Events
        /// <summary>
        /// Carries the label text of a character key at the moment it was pressed, for example "B"
        /// when shift is on.
        /// </summary>
        public readonly Subject<String> StringKeyPressed = new Subject<String>();
        /// <summary>
        /// Only signals the press; the view does not hide itself, so closing is up to subscribers.
        /// </summary>
        public readonly Subject<Unit> CloseKeyPressed = new Subject<Unit>();
        /// <summary>
        /// Only signals the press; removing text is up to subscribers.
        /// </summary>
        public readonly Subject<Unit> BackspaceKeyPressed = new Subject<Unit>();
        #endregion

        #region Private Variables
        private readonly MgInputManager inputManager;
        private readonly IUiFactory _keyboardUiFactory;

        /// <summary>
        /// Created in Construct from the injected factory and used there to build the View.
        /// </summary>
        private IUiRegistry _uiRegistry;
        private View _view;

        /// <summary>
        /// Every key built by the hookup methods, special keys included, in creation order. Each
        /// state change relabels all of them.
        /// </summary>
        private List<Key> _keys = new List<Key>();


        /// <summary>
        /// Off, OneKey or CapsLock. In symbol mode UpdateShiftLabel keeps it at Off or CapsLock,
        /// which stand for the two symbol pages.
        /// </summary>
        private ShiftState _currentShiftState;
        private SymbolState _currentSymbolState;

        #endregion

        #region Accessors
        public SymbolState CurrentSymbolState
        {
            get => _currentSymbolState;
            // Assigning goes through SetSymbolState, so it also relabels every key and resets
            // shift to Off.
            set
            {
                _currentSymbolState = value;
                SetSymbolState(_currentSymbolState);
            }
        }
        #endregion
        /// <summary>
        /// Only stores the factory. The UI is created later in Construct, so _view is null until
        /// then.
        /// </summary>
        public VrKeyboardView(
            IUiFactory keyboardUiFactory)
        {
            _keyboardUiFactory = keyboardUiFactory;
        }

        /// <summary>
        /// Called by Zenject after construction. Order matters: the registry and view must exist
        /// before wiring, and wiring fills _keys before the two state setters relabel them.
        /// SetSymbolState also resets shift to Off, so the keyboard starts in lower-case alphabet
        /// mode.
        /// </summary>
        [Inject]
        public void Construct(MgCanvas canvas)
        {
            _uiRegistry = _keyboardUiFactory.Create(canvas.transform);
            _view = _uiRegistry.CreateView<View>();

            // Stretches the keyboard root to cover the canvas transform it was created under.
            _view.Root.RectTransform.FillToParent();

            HookupKeyboardSubscriptions();

            SetShiftState(ShiftState.Off);
            SetSymbolState(SymbolState.Alphabet);
        }

        #region Toggles
        /// <summary>
        /// Advances Off, OneKey, CapsLock and back to Off. In symbol mode UpdateShiftLabel promotes
        /// OneKey to CapsLock at once, so presses there only alternate between the 1/2 and 2/2
        /// pages.
        /// </summary>
        public void CycleShiftState()
        {
            switch (_currentShiftState)
            {
                case ShiftState.Off:
                    {
                        SetShiftState(ShiftState.OneKey);
                        break;
                    }
                case ShiftState.OneKey:
                    {
                        SetShiftState(ShiftState.CapsLock);
                        break;
                    }
                case ShiftState.CapsLock:
                    {
                        SetShiftState(ShiftState.Off);
                        break;
                    }
            }
        }

        /// <summary>
        /// Flips between the two symbol states. Either way shift ends up Off, because
        /// SetSymbolState resets it.
        /// </summary>
        public void CycleSymbolState()
        {
            switch (_currentSymbolState)
            {
                case SymbolState.Alphabet:
                    {
                        SetSymbolState(SymbolState.Symbols);
                        break;
                    }
                case SymbolState.Symbols:
                    {
                        SetSymbolState(SymbolState.Alphabet);
                        break;
                    }
            }
        }

        /// <summary>
        /// Applies the shift visuals and relabels every key, then refreshes the shift key's page
        /// text, which in symbol mode may change _currentShiftState again.
        /// </summary>
        public void SetShiftState(ShiftState newState)
        {
            _currentShiftState = newState;

            switch (_currentShiftState)
            {
                case ShiftState.Off:
                    {
                        _view.ShiftBackground.gameObject.SetActive(false);
                        _view.ShiftIcon.color = _view.SelectedIconColor;
                        break;
                    }
                // OneKey differs from Off only by the white icon; the background stays hidden.
                case ShiftState.OneKey:
                    {
                        _view.ShiftBackground.gameObject.SetActive(false);
                        _view.ShiftIcon.color = Color.white;
                        break;
                    }
                // Caps lock inverts the look: the background is filled with the selected color and
                // the icon is drawn in the unselected color.
                case ShiftState.CapsLock:
                    {
                        _view.ShiftBackground.gameObject.SetActive(true);
                        _view.ShiftBackground.color = _view.SelectedIconColor;
                        _view.ShiftIcon.color = _view.UnselectedIconColor;
                        break;
                    }
            }

            // Shift counts as on for both OneKey and CapsLock, so labels do not distinguish the
            // two.
            foreach (Key key in _keys)
            {
                key.UpdateLabelText(_currentShiftState != ShiftState.Off, _currentSymbolState == SymbolState.Symbols);
            }

            UpdateShiftLabel();
        }

        /// <summary>
        /// Relabels the keys, then forces shift Off through SetShiftState, which relabels again
        /// with shift off and updates the shift key. Changing modes therefore always lands on lower
        /// case or on symbol page 1.
        /// </summary>
        public void SetSymbolState(SymbolState newState)
        {
            _currentSymbolState = newState;

            // This pass uses the current shift state. SetShiftState below repeats the pass with
            // shift off, so the final labels come from that second pass.
            foreach (Key key in _keys)
            {
                key.UpdateLabelText(_currentShiftState != ShiftState.Off, _currentSymbolState == SymbolState.Symbols);
            }

            // Resetting here means a caps lock held in alphabet mode does not carry into symbol
            // mode, and a page-2 selection does not carry back.
            _currentShiftState = ShiftState.Off;
            SetShiftState(_currentShiftState);

            UpdateShiftLabel();
        }

        /// <summary>
        /// In alphabet mode the shift key shows its icon and no text. In symbol mode the icon is
        /// hidden and a page number is shown instead.
        /// </summary>
        private void UpdateShiftLabel()
        {
            _view.ShiftIcon.gameObject.SetActive(CurrentSymbolState == SymbolState.Alphabet);

            if (CurrentSymbolState == SymbolState.Alphabet)
            {
                _view.ShiftButtonLabel.gameObject.SetActive(false);
                _view.ShiftButtonLabel.text = String.Empty;
            }
            else
            {
                _view.ShiftButtonLabel.gameObject.SetActive(true);
                switch (_currentShiftState)
                {
                    case ShiftState.Off:
                        {
                            _view.ShiftButtonLabel.text = "1/2";
                            break;
                        }
                    // OneKey cannot persist in symbol mode: it is promoted to CapsLock without
                    // redrawing, so PressedKey never drops back to page 1 after a character.
                    // Trace: Off shows 1/2; a shift press moves to OneKey, which is promoted here
                    // and shows 2/2; the next press cycles CapsLock to Off and shows 1/2.
                    case ShiftState.OneKey:
                    case ShiftState.CapsLock:
                        {
                            _currentShiftState = ShiftState.CapsLock;
                            _view.ShiftButtonLabel.text = "2/2";
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Emits the displayed text first and only then clears a one-shot shift, so the capital is
        /// sent before the labels return to lower case. CapsLock is left on.
        /// </summary>
        public void PressedKey(Key key)
        {
            StringKeyPressed.OnNext(key.LabelText);

            if (_currentShiftState == ShiftState.OneKey)
            {
                SetShiftState(ShiftState.Off);
            }
        }

        #endregion

        #region Lifecycle
        /// <summary>
        /// Shows the whole keyboard by activating its root. This works only after Construct has
        /// built the view.
        /// </summary>
        public void Show()
        {
            _view.Root.gameObject.SetActive(true);
        }

        /// <summary>
        /// Hides the keyboard by deactivating the root; the key subscriptions and mode state stay
        /// as they were.
        /// </summary>
        public void Hide()
        {
            _view.Root.gameObject.SetActive(false);
        }
        #endregion

        #region Setup Code
        /// <summary>
        /// Registers special keys first, then letters, then digits. The string arguments are the
        /// base, upper-case, symbol and shifted-symbol texts, in that order. Space, @, period and
        /// the digits have only a base text, so they look and type the same in every mode.
        /// </summary>
        void HookupKeyboardSubscriptions()
        {
            // Special Keys
            HookupCharKeySubscriptions(_view.CloseButton, _view.CloseButtonLabel, KeyFunction.Close, "Close");
            HookupCharKeySubscriptions(_view.BackspaceButton, _view.BackspaceButtonLabel, KeyFunction.Backspace);
            HookupCharKeySubscriptions(_view.ShiftButton, _view.ShiftButtonLabel, KeyFunction.Shift);
            // The symbols key shows !?+ in alphabet mode and ABC in symbol mode, because its label
            // swaps to the symbol text whenever symbols are on.
            HookupCharKeySubscriptions(_view.SymbolsButton, _view.SymbolsButtonLabel, KeyFunction.Symbols, "!?+", null, "ABC");

            // Alphabet Keys
            HookupCharKeySubscriptions(_view.Key_Space, _view.KeyLabel_Space, " ");
            HookupCharKeySubscriptions(_view.Key_A, _view.KeyLabel_A, "a", "A", "+");
            HookupCharKeySubscriptions(_view.Key_B, _view.KeyLabel_B, "b", "B", "/", "©");
            HookupCharKeySubscriptions(_view.Key_C, _view.KeyLabel_C, "c", "C", ":", ";");
            HookupCharKeySubscriptions(_view.Key_D, _view.KeyLabel_D, "d", "D", "=");
            HookupCharKeySubscriptions(_view.Key_E, _view.KeyLabel_E, "e", "E", "$");
            HookupCharKeySubscriptions(_view.Key_F, _view.KeyLabel_F, "f", "F", "<");
            HookupCharKeySubscriptions(_view.Key_G, _view.KeyLabel_G, "g", "G", ">");
            HookupCharKeySubscriptions(_view.Key_H, _view.KeyLabel_H, "h", "H", "[");
            HookupCharKeySubscriptions(_view.Key_I, _view.KeyLabel_I, "i", "I", "(");
            HookupCharKeySubscriptions(_view.Key_J, _view.KeyLabel_J, "j", "J", "]");
            HookupCharKeySubscriptions(_view.Key_K, _view.KeyLabel_K, "k", "K", "{");
            HookupCharKeySubscriptions(_view.Key_L, _view.KeyLabel_L, "l", "L", "}");
            HookupCharKeySubscriptions(_view.Key_M, _view.KeyLabel_M, "m", "M", ",", ".");
            HookupCharKeySubscriptions(_view.Key_N, _view.KeyLabel_N, "n", "N", "?", "&");
            HookupCharKeySubscriptions(_view.Key_O, _view.KeyLabel_O, "o", "O", ")");
            HookupCharKeySubscriptions(_view.Key_P, _view.KeyLabel_P, "p", "P", "'");
            HookupCharKeySubscriptions(_view.Key_Q, _view.KeyLabel_Q, "q", "Q", "!");
            HookupCharKeySubscriptions(_view.Key_R, _view.KeyLabel_R, "r", "R", "%");
            HookupCharKeySubscriptions(_view.Key_S, _view.KeyLabel_S, "s", "S", "-");
            HookupCharKeySubscriptions(_view.Key_T, _view.KeyLabel_T, "t", "T", "^");
            HookupCharKeySubscriptions(_view.Key_U, _view.KeyLabel_U, "u", "U", "\"");
            HookupCharKeySubscriptions(_view.Key_V, _view.KeyLabel_V, "v", "V", "\\", "÷");
            HookupCharKeySubscriptions(_view.Key_W, _view.KeyLabel_W, "w", "W", "#");
            HookupCharKeySubscriptions(_view.Key_X, _view.KeyLabel_X, "x", "X", "~", "`");
            HookupCharKeySubscriptions(_view.Key_Y, _view.KeyLabel_Y, "y", "Y", "*");
            HookupCharKeySubscriptions(_view.Key_Z, _view.KeyLabel_Z, "z", "Z", "_", "|");
            HookupCharKeySubscriptions(_view.Key_At, _view.KeyLabel_At, "@");
            HookupCharKeySubscriptions(_view.Key_Period, _view.KeyLabel_Period, ".");

            // Number Keys
            HookupCharKeySubscriptions(_view.Key_1, _view.KeyLabel_1, "1");
            HookupCharKeySubscriptions(_view.Key_2, _view.KeyLabel_2, "2");
            HookupCharKeySubscriptions(_view.Key_3, _view.KeyLabel_3, "3");
            HookupCharKeySubscriptions(_view.Key_4, _view.KeyLabel_4, "4");
            HookupCharKeySubscriptions(_view.Key_5, _view.KeyLabel_5, "5");
            HookupCharKeySubscriptions(_view.Key_6, _view.KeyLabel_6, "6");
            HookupCharKeySubscriptions(_view.Key_7, _view.KeyLabel_7, "7");
            HookupCharKeySubscriptions(_view.Key_8, _view.KeyLabel_8, "8");
            HookupCharKeySubscriptions(_view.Key_9, _view.KeyLabel_9, "9");
            HookupCharKeySubscriptions(_view.Key_0, _view.KeyLabel_0, "0");
        }

        /// <summary>
        /// Builds a special key. The Key itself is recorded as Char like every other key, and
        /// function only chooses what the button's mouse-down triggers. There is no shifted-symbol
        /// parameter, so special keys have at most three texts.
        /// </summary>
        void HookupCharKeySubscriptions(MgButton button,
        MgText text,
        KeyFunction function,
        string baseLabel = null,
        string upperCaseLabel = null,
        string symbolLabel = null)
        {
            Key newKey = new Key(button, text, KeyFunction.Char, baseLabel, upperCaseLabel, symbolLabel);
            _keys.Add(newKey);

            // A function value with no case, such as Char, still adds the key to _keys for
            // relabeling but wires no press handler.
            switch (function)
            {
                case KeyFunction.Close:
                    {
                        // Each subscription is registered with this object via AddTo, like every
                        // other key subscription.
                        newKey.Button.MouseDownStream.Use()
                        .Subscribe(() =>
                        {
                            CloseKeyPressed.OnNext(Unit.Default);
                        })
                        .AddTo(this);
                        break;
                    }
                case KeyFunction.Backspace:
                    {
                        newKey.Button.MouseDownStream.Use()
                        .Subscribe(() =>
                        {
                            BackspaceKeyPressed.OnNext(Unit.Default);
                        })
                        .AddTo(this);
                        break;
                    }
                case KeyFunction.Shift:
                    {
                        // Shift and symbols change state inside the view instead of emitting an
                        // event.
                        newKey.Button.MouseDownStream.Use()
                        .Subscribe(() =>
                        {
                            CycleShiftState();
                        })
                        .AddTo(this);
                        break;
                    }
                case KeyFunction.Symbols:
                    {
                        newKey.Button.MouseDownStream.Use()
                        .Subscribe(() =>
                        {
                            CycleSymbolState();
                        })
                        .AddTo(this);
                        break;
                    }
            }
        }

        /// <summary>
        /// Builds a character key whose press goes through PressedKey, which emits the label the
        /// key shows at that moment. Example: Z with symbols and shift on shows and emits |.
        /// </summary>
        void HookupCharKeySubscriptions(MgButton button,
        MgText text,
        string baseLabel = null,
        string upperCaseLabel = null,
        string symbolLabel = null,
        string symbolShiftLabel = null)
        {
            Key newKey = new Key(button, text, KeyFunction.Char, baseLabel, upperCaseLabel, symbolLabel, symbolShiftLabel);
            _keys.Add(newKey);
            newKey.Button.MouseDownStream.Use()
            .Subscribe(() =>
            {
                // The lambda captures newKey, so each handler emits from its own key.
                PressedKey(newKey);
            })
            .AddTo(this);
        }

        #endregion
    }
}
