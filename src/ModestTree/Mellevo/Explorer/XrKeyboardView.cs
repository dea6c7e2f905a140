/*
 * Builds an on-screen keyboard panel on a canvas and turns pointer-down presses on its buttons
 * into string, close and backspace events. Construct creates the UI, wraps each tagged button and
 * its label in a Key kept in _keys, and subscribes a handler to that button's pointer-down stream.
 * Two shared values, the shift state and the symbol state, decide which of up to four texts each
 * Key shows, and SetShiftState and SetSymbolState rewrite every label whenever either changes. A
 * character press emits the label text currently shown, so the emitted string follows the mode,
 * and a one-key shift drops back to off after one press.
 */
using System;
using System.Collections.Generic;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using UnityEngine.UI;
using Zenject;
using Observable = UniRx.Observable;
using Random = System.Random;
using Unit = UniRx.Unit;


namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Consumers listen on the three public subjects; every button subscription is passed to
    /// AddTo(this), so the collector base holds them alongside this view.
    /// </summary>
    public class XrKeyboardView : DisposableCollectorBase
    {
        /// <summary>
        /// Handle set produced by _uiRegistry.CreateView&lt;View&gt;() in Construct; the
        /// two-argument tags pair a "KeyLabel" text with the key button it belongs to, so each
        /// button property has a matching label property.
        /// </summary>
        public class View
        {
            [UiTagRoot] public IMgControl Root {get; private set;}
            
            // colors
            [UiTag("SelectedIconColor")] public Color SelectedIconColor {get; private set;}
            [UiTag("UnselectedIconColor")] public Color UnselectedIconColor {get; private set;}
            
            // buttons
            [UiTag("CloseButton")] public IMgButton CloseButton {get; private set;}
            [UiTag("CloseButtonLabel")] public IMgText CloseButtonLabel {get; private set;}

            [UiTag("Key_Backspace")] public IMgButton BackspaceButton {get; private set;}
            [UiTag("KeyLabel", "Key_Backspace")] public IMgText BackspaceButtonLabel {get; private set;}
            
            [UiTag("Key_Shift")] public IMgButton ShiftButton {get; private set;}
            [UiTag("KeyLabel", "Key_Shift")] public IMgText ShiftButtonLabel {get; private set;}
            /// <summary>
            /// Shown only in CapsLock, where it is tinted with SelectedIconColor behind the shift
            /// icon.
            /// </summary>
            [UiTag("ShiftBackground")] public IMgImage ShiftBackground {get; private set;}
            [UiTag("ShiftIcon")] public IMgImage ShiftIcon {get; private set;}
            
            [UiTag("Key_Symbols")] public IMgButton SymbolsButton {get; private set;}
            [UiTag("KeyLabel", "Key_Symbols")] public IMgText SymbolsButtonLabel {get; private set;}
            
            [UiTag("Key_Space")] public IMgButton Key_Space {get; private set;}
            [UiTag("KeyLabel", "Key_Space")] public IMgText KeyLabel_Space {get; private set;}
            
            [UiTag("Key_A")] public IMgButton Key_A {get; private set;}
            [UiTag("KeyLabel", "Key_A")] public IMgText KeyLabel_A {get; private set;}
            
            [UiTag("Key_B")] public IMgButton Key_B {get; private set;}
            [UiTag("KeyLabel", "Key_B")] public IMgText KeyLabel_B {get; private set;}
            
            [UiTag("Key_C")] public IMgButton Key_C {get; private set;}
            [UiTag("KeyLabel", "Key_C")] public IMgText KeyLabel_C {get; private set;}
            
            [UiTag("Key_D")] public IMgButton Key_D {get; private set;}
            [UiTag("KeyLabel", "Key_D")] public IMgText KeyLabel_D {get; private set;}
            
            [UiTag("Key_E")] public IMgButton Key_E {get; private set;}
            [UiTag("KeyLabel", "Key_E")] public IMgText KeyLabel_E {get; private set;}
            
            [UiTag("Key_F")] public IMgButton Key_F {get; private set;}
            [UiTag("KeyLabel", "Key_F")] public IMgText KeyLabel_F {get; private set;}
            
            [UiTag("Key_G")] public IMgButton Key_G {get; private set;}
            [UiTag("KeyLabel", "Key_G")] public IMgText KeyLabel_G {get; private set;}
            
            [UiTag("Key_H")] public IMgButton Key_H {get; private set;}
            [UiTag("KeyLabel", "Key_H")] public IMgText KeyLabel_H {get; private set;}
            
            [UiTag("Key_I")] public IMgButton Key_I {get; private set;}
            [UiTag("KeyLabel", "Key_I")] public IMgText KeyLabel_I {get; private set;}
            
            [UiTag("Key_J")] public IMgButton Key_J {get; private set;}
            [UiTag("KeyLabel", "Key_J")] public IMgText KeyLabel_J {get; private set;}
            
            [UiTag("Key_K")] public IMgButton Key_K {get; private set;}
            [UiTag("KeyLabel", "Key_K")] public IMgText KeyLabel_K {get; private set;}
            
            [UiTag("Key_L")] public IMgButton Key_L {get; private set;}
            [UiTag("KeyLabel", "Key_L")] public IMgText KeyLabel_L {get; private set;}
            
            [UiTag("Key_M")] public IMgButton Key_M {get; private set;}
            [UiTag("KeyLabel", "Key_M")] public IMgText KeyLabel_M {get; private set;}
            
            [UiTag("Key_N")] public IMgButton Key_N {get; private set;}
            [UiTag("KeyLabel", "Key_N")] public IMgText KeyLabel_N {get; private set;}
            
            [UiTag("Key_O")] public IMgButton Key_O {get; private set;}
            [UiTag("KeyLabel", "Key_O")] public IMgText KeyLabel_O {get; private set;}
            
            [UiTag("Key_P")] public IMgButton Key_P {get; private set;}
            [UiTag("KeyLabel", "Key_P")] public IMgText KeyLabel_P {get; private set;}
            
            [UiTag("Key_Q")] public IMgButton Key_Q {get; private set;}
            [UiTag("KeyLabel", "Key_Q")] public IMgText KeyLabel_Q {get; private set;}
            
            [UiTag("Key_R")] public IMgButton Key_R {get; private set;}
            [UiTag("KeyLabel", "Key_R")] public IMgText KeyLabel_R {get; private set;}
            
            [UiTag("Key_S")] public IMgButton Key_S {get; private set;}
            [UiTag("KeyLabel", "Key_S")] public IMgText KeyLabel_S {get; private set;}
            
            [UiTag("Key_T")] public IMgButton Key_T {get; private set;}
            [UiTag("KeyLabel", "Key_T")] public IMgText KeyLabel_T {get; private set;}
            
            [UiTag("Key_U")] public IMgButton Key_U {get; private set;}
            [UiTag("KeyLabel", "Key_U")] public IMgText KeyLabel_U {get; private set;}
            
            [UiTag("Key_V")] public IMgButton Key_V {get; private set;}
            [UiTag("KeyLabel", "Key_V")] public IMgText KeyLabel_V {get; private set;}
            
            [UiTag("Key_W")] public IMgButton Key_W {get; private set;}
            [UiTag("KeyLabel", "Key_W")] public IMgText KeyLabel_W {get; private set;}
            
            [UiTag("Key_X")] public IMgButton Key_X {get; private set;}
            [UiTag("KeyLabel", "Key_X")] public IMgText KeyLabel_X {get; private set;}
            
            [UiTag("Key_Y")] public IMgButton Key_Y {get; private set;}
            [UiTag("KeyLabel", "Key_Y")] public IMgText KeyLabel_Y {get; private set;}
            
            [UiTag("Key_Z")] public IMgButton Key_Z {get; private set;}
            [UiTag("KeyLabel", "Key_Z")] public IMgText KeyLabel_Z {get; private set;}

            [UiTag("Key_1")] public IMgButton Key_1 {get; private set;}
            [UiTag("KeyLabel", "Key_1")] public IMgText KeyLabel_1 {get; private set;}
            
            [UiTag("Key_2")] public IMgButton Key_2 {get; private set;}
            [UiTag("KeyLabel", "Key_2")] public IMgText KeyLabel_2 {get; private set;}
            
            [UiTag("Key_3")] public IMgButton Key_3 {get; private set;}
            [UiTag("KeyLabel", "Key_3")] public IMgText KeyLabel_3 {get; private set;}
            
            [UiTag("Key_4")] public IMgButton Key_4 {get; private set;}
            [UiTag("KeyLabel", "Key_4")] public IMgText KeyLabel_4 {get; private set;}
            
            [UiTag("Key_5")] public IMgButton Key_5 {get; private set;}
            [UiTag("KeyLabel", "Key_5")] public IMgText KeyLabel_5 {get; private set;}
            
            [UiTag("Key_6")] public IMgButton Key_6 {get; private set;}
            [UiTag("KeyLabel", "Key_6")] public IMgText KeyLabel_6 {get; private set;}
            
            [UiTag("Key_7")] public IMgButton Key_7 {get; private set;}
            [UiTag("KeyLabel", "Key_7")] public IMgText KeyLabel_7 {get; private set;}
            
            [UiTag("Key_8")] public IMgButton Key_8 {get; private set;}
            [UiTag("KeyLabel", "Key_8")] public IMgText KeyLabel_8 {get; private set;}
            
            [UiTag("Key_9")] public IMgButton Key_9 {get; private set;}
            [UiTag("KeyLabel", "Key_9")] public IMgText KeyLabel_9 {get; private set;}
            
            [UiTag("Key_0")] public IMgButton Key_0 {get; private set;}
            [UiTag("KeyLabel", "Key_0")] public IMgText KeyLabel_0 {get; private set;}
            
            [UiTag("Key_At")] public IMgButton Key_At {get; private set;}
            [UiTag("KeyLabel", "Key_At")] public IMgText KeyLabel_At {get; private set;}
            
            [UiTag("Key_Period")] public IMgButton Key_Period {get; private set;}
            [UiTag("KeyLabel", "Key_Period")] public IMgText KeyLabel_Period {get; private set;}
        }

        /// <summary>
        /// Zenject factory: the MgCanvas passed to Create reaches the [Inject] Construct method,
        /// which builds the UI under that canvas.
        /// </summary>
        public class Factory : PlaceholderFactory<MgCanvas, XrKeyboardView>
        {

        }

        /// <summary>
        /// Role of a button. Close, Backspace, Shift and Symbols each get their own pointer-down
        /// handler; Char keys emit their visible label.
        /// </summary>
        public enum KeyFunction
        {
            Close,
            Backspace,
            Shift,
            Symbols,
            Char
        }

        /// <summary>
        /// Off shows lowercase, OneKey applies to the next character press only, and CapsLock stays
        /// on until shift is pressed again.
        /// </summary>
        public enum ShiftState
        {
            Off,
            OneKey,
            CapsLock
        }

        /// <summary>
        /// Alphabet shows letters; Symbols swaps letter keys to their symbol texts and turns the
        /// shift button into a "1/2" / "2/2" page indicator.
        /// </summary>
        public enum SymbolState
        {
            Alphabet,
            Symbols
        }

        /// <summary>
        /// Pairs a button with its label and holds the alternative texts the label switches
        /// between; the texts are fixed at construction, so only the flags passed to
        /// UpdateLabelText change what is shown.
        /// </summary>
        public class Key
        {
            private IMgButton _button;
            private IMgText _label;

            private KeyFunction _keyFunction;

            /// <summary>
            /// Any of these may be null; a null alternative means the key keeps its base text in
            /// that mode.
            /// </summary>
            private string _baseLabelText;
            private string _upperCaseLabelText;
            private string _symbolLabelText;
            private string _symbolShiftText;
            
            public IMgButton Button => _button;
            public IMgText Label => _label;
            public KeyFunction KeyFunction => _keyFunction;

            /// <summary>
            /// Reads and writes the live label text, which PressedKey sends out as the typed
            /// string.
            /// </summary>
            public string LabelText
            {
                get => _label.Text;
                set => _label.Text = value;
            }
            
            
            /// <summary>
            /// Shows the base text immediately, so a new key is consistent before the view applies
            /// the current modes.
            /// </summary>
            public Key(IMgButton button, IMgText label, KeyFunction function, string baseLabelText = null, string upperCaseLabelText = null, string symbolLabelText = null, string symbolShiftText = null)
            {
                _button = button;
                _keyFunction = function;
                _label = label;

                _baseLabelText = baseLabelText;
                _upperCaseLabelText = upperCaseLabelText;
                _symbolLabelText = symbolLabelText;
                _symbolShiftText = symbolShiftText;
                UpdateLabelText(false, false);
            }

            /// <summary>
            /// Picks one text by priority: symbol-shift, then symbol, then uppercase, then base.
            /// For Key_B with shift on and symbols on it shows "©"; symbols on and shift off gives
            /// "/"; shift alone gives "B"; neither gives "b". Key_A has no symbol-shift text, so
            /// symbols plus shift shows "+".
            /// </summary>
            public void UpdateLabelText(bool isShiftEnabled, bool isSymbolsEnabled)
            {
                var newText = _baseLabelText;
                // The symbol-shift text is used only when the key also has a symbol text, so a key
                // with only a symbol-shift text never shows it.
                if (isSymbolsEnabled && _symbolLabelText != null && isShiftEnabled && _symbolShiftText != null)
                {
                    newText = _symbolShiftText;
                }
                else if (isSymbolsEnabled && _symbolLabelText != null)
                {
                    newText = _symbolLabelText;
                }
                else if (isShiftEnabled && _upperCaseLabelText != null)
                {
                    newText = _upperCaseLabelText;
                }
                LabelText = newText;
            }
        }
            
        // events
        public readonly Subject<string> StringKeyPressed = new Subject<string>();
        /// <summary>
        /// Fired with no payload by the close and backspace buttons; StringKeyPressed carries the
        /// text of character keys.
        /// </summary>
        public readonly Subject<Unit> CloseKeyPressed = new Subject<Unit>();
        public readonly Subject<Unit> BackspaceKeyPressed = new Subject<Unit>();

        private readonly IUiFactory _keyboardUiFactory;
        private IUiRegistry _uiRegistry;

        private View _view;

        /// <summary>
        /// Both states are read by every label update, so they must be set before the keys are
        /// refreshed.
        /// </summary>
        private ShiftState _currentShiftState;
        private SymbolState _currentSymbolState;

        /// <summary>
        /// Assigning runs SetSymbolState, which also resets shift to Off and refreshes all labels.
        /// </summary>
        public SymbolState CurrentSymbolState
        {
            get => _currentSymbolState;
            set
            {
                _currentSymbolState = value;
                SetSymbolState(_currentSymbolState);
            }
        }
        
        public View KeyboardView => _view;

        /// <summary>
        /// Filled by both HookupCharKeySubscriptions overloads, so it holds the function keys as
        /// well as the character keys and all of them are relabelled on mode changes.
        /// </summary>
        private List<Key> _keys = new List<Key>();
        
        
        public XrKeyboardView(IUiFactory keyboardUiFactory)
        {
            _keyboardUiFactory = keyboardUiFactory;
        }

        /// <summary>
        /// Called by Zenject after the constructor with the canvas the factory received; _view is
        /// null until this runs, so no other method may be used before it.
        /// </summary>
        [Inject]
        public void Construct(MgCanvas canvas)
        {
            // The registry is created under the canvas transform and then yields the View whose
            // tagged properties name the keyboard's buttons and labels.
            _uiRegistry = _keyboardUiFactory.Create(canvas.transform);
            _view = _uiRegistry.CreateView<View>();
            _view.Root.RectTransform.FillToParent();
            // Turns focus off on the root and every IMgControl below it, inactive ones included,
            // so presses do not move focus onto the keyboard.
            DisableKeyboardFocusable();
            
            // Must run before the state setters below, because they only relabel keys already in
            // _keys.
            HookupKeyboardSubscriptions();

            
            // Sets the initial shift visuals; SetSymbolState then applies Alphabet, resets shift
            // to Off again and writes every label.
            SetShiftState(ShiftState.Off);
            SetSymbolState(SymbolState.Alphabet);
        }

        /// <summary>
        /// Shift press order: Off to OneKey to CapsLock and back to Off.
        /// </summary>
        public void CycleShiftState()
        {
            switch (_currentShiftState)
            {
                case ShiftState.Off:
                    SetShiftState(ShiftState.OneKey);
                    break;
                case ShiftState.OneKey:
                    SetShiftState(ShiftState.CapsLock);
                    break;
                case ShiftState.CapsLock:
                    SetShiftState(ShiftState.Off);
                    break;
            }
        }

        /// <summary>
        /// Toggles between Alphabet and Symbols; each toggle also resets shift to Off through
        /// SetSymbolState.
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
        /// Updates the shift button visuals for the new state, relabels every key with the current
        /// flags, then updates the page label used in symbol mode.
        /// </summary>
        public void SetShiftState(ShiftState newState)
        {
            _currentShiftState = newState;
            
            switch (_currentShiftState)
            {
                // Off tints the icon with SelectedIconColor and hides the background.
                case ShiftState.Off:
                {
                    _view.ShiftBackground.gameObject.SetActive(false);
                    _view.ShiftIcon.Color = _view.SelectedIconColor;
                    break;
                }

                // OneKey hides the background and draws the icon white.
                case ShiftState.OneKey:
                {
                    _view.ShiftBackground.gameObject.SetActive(false);
                    _view.ShiftIcon.Color = Color.white;
                    break;
                }

                // CapsLock shows a tinted background with the icon in UnselectedIconColor for
                // contrast.
                case ShiftState.CapsLock:
                {
                    _view.ShiftBackground.gameObject.SetActive(true);
                    _view.ShiftBackground.Color = _view.SelectedIconColor;
                    _view.ShiftIcon.Color = _view.UnselectedIconColor;
                    break;
                }
            }

            // Any state other than Off counts as shifted for labels, so OneKey and CapsLock show
            // the same texts.
            foreach (var key in _keys)
            {
                key.UpdateLabelText(_currentShiftState != ShiftState.Off, _currentSymbolState == SymbolState.Symbols);
            }
            
            UpdateShiftLabel();
        }

        /// <summary>
        /// Stores the new symbol state, relabels keys, then forces shift to Off; the SetShiftState
        /// call relabels all keys a second time with shift off.
        /// </summary>
        public void SetSymbolState(SymbolState newState)
        {
            _currentSymbolState = newState;

            // This pass still uses the old shift flag; the SetShiftState call below overwrites its
            // result.
            foreach (var key in _keys)
            {
                key.UpdateLabelText(_currentShiftState != ShiftState.Off, _currentSymbolState == SymbolState.Symbols);
            }

            // Switching between letters and symbols always starts with shift off, so the symbol
            // page shows "1/2".
            _currentShiftState = ShiftState.Off;
            SetShiftState(_currentShiftState);
            UpdateShiftLabel();
        }

        /// <summary>
        /// In Alphabet the shift button shows only its icon; in Symbols the icon is hidden and the
        /// label shows the page.
        /// </summary>
        private void UpdateShiftLabel()
        {
            // Reads the property, which returns the field directly without running the setter.
            _view.ShiftIcon.gameObject.SetActive(CurrentSymbolState == SymbolState.Alphabet);
            if (CurrentSymbolState == SymbolState.Alphabet)
            {
                _view.ShiftButtonLabel.gameObject.SetActive(false);
                _view.ShiftButtonLabel.Text = string.Empty;
                return;
            }
            
            // Trace in Symbols: shift press from Off goes to OneKey, this switch turns it into
            // CapsLock and shows "2/2", so a character press does not reset it; the next shift
            // press cycles CapsLock to Off and shows "1/2".
            _view.ShiftButtonLabel.gameObject.SetActive(true);
            switch (_currentShiftState)
            {
                case ShiftState.Off:
                {
                    _view.ShiftButtonLabel.Text = "1/2";
                    break;
                }

                case ShiftState.CapsLock:
                {
                    _view.ShiftButtonLabel.Text = "2/2";
                    break;
                }

                // Changes only the field: the shift visuals and key labels set earlier in
                // SetShiftState stay as they were for OneKey.
                case ShiftState.OneKey:
                {
                    _currentShiftState = ShiftState.CapsLock;
                    _view.ShiftButtonLabel.Text = "2/2";
                    break;
                }
            }
        }

        /// <summary>
        /// Shared pointer-down handler for character keys; the event is passed to args.Use() first,
        /// then the shown text is emitted.
        /// </summary>
        public void PressedKey(IMgPointerDownArgs args, Key key)
        {
            args.Use();
            
            // Sends whatever the label shows now, e.g. "B" when shifted or "©" on the shifted
            // symbol page, not a fixed character.
            StringKeyPressed.OnNext(key.LabelText);

            // One-key shift is spent by a single character press; CapsLock and Off are left as
            // they are.
            if (_currentShiftState == ShiftState.OneKey)
            {
                SetShiftState(ShiftState.Off);
            }
        }

        public void Show()
        {
            _view.Root.gameObject.SetActive(true);
        }

        public void Hide()
        {
            _view.Root.gameObject.SetActive(false);
        }

        /// <summary>
        /// GetComponentsInChildren with true includes inactive children, so controls that are
        /// hidden at setup are covered as well.
        /// </summary>
        private void DisableKeyboardFocusable()
        {
            _view.Root.SetFocusable(false);

            foreach (var control in _view.Root.gameObject.GetComponentsInChildren<IMgControl>(true))
            {
                control.SetFocusable(false);
            }
        }
        
        /// <summary>
        /// Each call creates one Key, adds it to _keys and subscribes its button; the string
        /// arguments give base, uppercase, symbol and symbol-shift texts in that order.
        /// </summary>
        private void HookupKeyboardSubscriptions()
        {
            // setup basic buttons
            HookupCharKeySubscriptions(_view.CloseButton, _view.CloseButtonLabel, KeyFunction.Close, "Close");
            HookupCharKeySubscriptions(_view.BackspaceButton, _view.BackspaceButtonLabel, KeyFunction.Backspace);
            HookupCharKeySubscriptions(_view.ShiftButton, _view.ShiftButtonLabel, KeyFunction.Shift);
            // The Symbols button shows "!?+" in Alphabet and "ABC" in Symbols, since its third
            // text is used as the symbol text.
            HookupCharKeySubscriptions(_view.SymbolsButton, _view.SymbolsButtonLabel, KeyFunction.Symbols, "!?+", null, "ABC");
            
            // setup data-oriented keys
            HookupCharKeySubscriptions(_view.Key_Space, _view.KeyLabel_Space,  " ");
            
            // Keys given only a base text, such as space, "@", "." and the digits, show the same
            // text in every mode.
            HookupCharKeySubscriptions(_view.Key_A, _view.KeyLabel_A, "a", "A", "+");
            // Four texts: keys like this one have a second symbol page text shown when shift is on
            // in Symbols.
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
            HookupCharKeySubscriptions(_view.Key_V, _view.KeyLabel_V, "v", "V", @"\", "÷");
            HookupCharKeySubscriptions(_view.Key_W, _view.KeyLabel_W, "w", "W", "#");
            HookupCharKeySubscriptions(_view.Key_X, _view.KeyLabel_X, "x", "X", "~", "`");
            HookupCharKeySubscriptions(_view.Key_Y, _view.KeyLabel_Y, "y", "Y", "*");
            HookupCharKeySubscriptions(_view.Key_Z, _view.KeyLabel_Z, "z", "Z", "_", "|");
            
            HookupCharKeySubscriptions(_view.Key_At, _view.KeyLabel_At, "@");
            HookupCharKeySubscriptions(_view.Key_Period, _view.KeyLabel_Period, ".");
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
        /// Overload for function buttons: stores them as Keys so their labels follow mode changes,
        /// then picks the handler by the function argument.
        /// </summary>
        private void HookupCharKeySubscriptions(IMgButton button, IMgText text, KeyFunction function, string baseLabel = null, string upperCaseLabel = null, string symbolLabel = null)
        {
            // Has no symbol-shift parameter, so these buttons switch between at most base,
            // uppercase and symbol texts.
            var newKey = new Key(button, text, KeyFunction.Char, baseLabel, upperCaseLabel, symbolLabel);
            _keys.Add(newKey);
            
            switch (function)
            {
                case KeyFunction.Close:
                {
                    // Pointer-down rather than click drives every button, so each action runs as
                    // soon as the press starts.
                    newKey.Button
                        .Events
                        .PointerDown
                        .Subscribe(OnCloseKeyMouseDown)
                        .AddTo(this);

                    break;
                }
                
                case KeyFunction.Backspace:
                {
                    newKey.Button
                        .Events
                        .PointerDown
                        .Subscribe(OnBackspaceKeyMouseDown)
                        .AddTo(this);
                    
                    break;
                }

                case KeyFunction.Shift:
                {
                    newKey.Button
                        .Events
                        .PointerDown
                        .Subscribe(OnShiftKeyMouseDown)
                        .AddTo(this);
                    
                    break;
                }

                case KeyFunction.Symbols:
                {
                    newKey.Button
                        .Events
                        .PointerDown
                        .Subscribe(OnSymbolsKeyMouseDown)
                        .AddTo(this);
                    
                    break;
                }
                
                default:
                    break;
            }
        }

        /// <summary>
        /// Consumes the event and notifies subscribers; closing the panel is left to them, since
        /// Hide is not called here.
        /// </summary>
        private void OnCloseKeyMouseDown(IMgPointerDownArgs args)
        {
            args.Use();
            CloseKeyPressed.OnNext(new Unit());
        }

        private void OnBackspaceKeyMouseDown(IMgPointerDownArgs args)
        {
            args.Use();
            BackspaceKeyPressed.OnNext(new Unit());
        }

        private void OnShiftKeyMouseDown(IMgPointerDownArgs args)
        {
            args.Use();
            CycleShiftState();
        }

        private void OnSymbolsKeyMouseDown(IMgPointerDownArgs args)
        {
            args.Use();
            CycleSymbolState();
        }
        /// <summary>
        /// Overload for character keys; the lambda captures newKey so the shared PressedKey handler
        /// knows which label to read.
        /// </summary>
        private void HookupCharKeySubscriptions(IMgButton button, IMgText text, string baseLabel = null, string upperCaseLabel = null, string symbolLabel = null, string symbolShiftLabel = null)
        {
            // All four texts are passed, so keys given a symbol-shift text can show it.
            var newKey = new Key(button, text, KeyFunction.Char, baseLabel, upperCaseLabel, symbolLabel, symbolShiftLabel);
            _keys.Add(newKey);
            
            // Each press leads to PressedKey, which emits the key's current label and may clear a
            // one-key shift.
            newKey.Button
                .Events
                .PointerDown
                .Subscribe(args =>
                {
                    PressedKey(args, newKey);
                })
                .AddTo(this);
        }
    }
}
