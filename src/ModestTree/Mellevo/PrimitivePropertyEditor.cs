/*
 * Shows a property value of type TValue as text in an input field and writes parsed edits back to
 * the edit context. OnSpawned builds the view from a single-line or multi-line string UI factory,
 * fills in the text, and subscribes to the field's value and focus streams and to the context's
 * change stream; OnDespawned closes any open change and tears all of this down. Gaining focus
 * opens a change operation and records the starting value. While that operation is open, each
 * keystroke that parses is written to the context, and outside changes do not overwrite the text.
 * Losing focus restores the starting value and cancels the undo command if the text does not
 * parse, then closes the operation and reformats the field.
 */
using System;
using System.Globalization;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class PrimitivePropertyEditor<TValue> : PropertyEditorSimple
    {
        /// <summary>
        /// Set by injection through Construct; it must be set before OnSpawned, which picks a
        /// factory from it.
        /// </summary>
        PropertyUiFactories _uiFactories;

        EditProperty _property;

        /// <summary>
        /// Holds the change opened by Context.BeginChange from focus gained until focus lost; null
        /// means no edit is in progress. It also acts as a gate: OnEditValueChanged ignores text
        /// while it is null, and MakeDirty and OnContextValueChanged skip refreshing while it is
        /// set.
        /// </summary>
        IDisposable _changeOperation;
        IUiFactory _uiFactory;
        /// <summary>
        /// Context value captured when focus is gained, and written back when focus is lost with
        /// text that does not parse.
        /// </summary>
        TValue _beginEditValue;

        /// <summary>
        /// Optional text from the "UnsetValueDisplayText" hint, shown in place of an empty
        /// formatted value.
        /// </summary>
        string _unsetText;
        /// <summary>
        /// Set by MakeDirty and consumed by Update, so a refresh is applied once, on the next
        /// Update.
        /// </summary>
        bool _isDirty;

        /// <summary>
        /// Holds the four stream subscriptions made in OnSpawned; they are flushed in OnDespawned.
        /// </summary>
        readonly DisposeGroup _subscriptions = new DisposeGroup();

        [Inject]
        public void Construct(PropertyUiFactories uiFactories)
        {
            _uiFactories = uiFactories;
        }

        protected EditProperty Property
        {
            get { return _property; }
        }

        IEditContext Context
        {
            get
            {
                return _property.Context;
            }
        }

        /// <summary>
        /// Filled by PopulateView from the UI the factory creates, matched through the UiTag
        /// attributes below, and handed back through DespawnView.
        /// </summary>
        readonly View _view = new View();

        public class View
        {
            [UiTagRoot]
            public MgUiControl RootPanel
            {
                get; private set;
            }
            [UiTag("Background")]
            public MgImage Background
            {
                get; private set;
            }
            [UiTag("inputfield_input", "Content")]
            public MgInputField InputField
            {
                get; private set;
            }
            [UiTagRegistry]
            public UiObjectRegistry Registry
            {
                get; private set;
            }
            [UiTagRootSize]
            public Vector2 Size
            {
                get; private set;
            }
        }

        public override MgUiControl RootPanel
        {
            get { return _view.RootPanel; }
        }

        public MgImage Background
        {
            get { return _view.Background; }
        }

        protected MgInputField InputField
        {
            get { return _view.InputField; }
        }

        public override void SetBackgroundColor(Color color)
        {
            _view.Background.color = color;
        }

        public override void OnSpawned(EditProperty property, Transform parent)
        {
            // These checks ensure the previous spawn was fully despawned before this instance is
            // reused.
            Assert.IsNull(_changeOperation);
            Assert.That(_subscriptions.IsEmpty);
            Assert.IsNull(_property);

            Assert.DerivesFromOrEqual(typeof(TValue), property.Context.ValueType);

            // The "MultiLine" hint selects the multi-line factory. The chosen factory is kept so
            // that OnDespawned returns the view to the same one.
            if (property.Hints.HasHint("MultiLine"))
            {
                _uiFactory = _uiFactories.MultiLineString;
            }
            else
            {
                _uiFactory = _uiFactories.String;
            }

            _uiFactory.Create(parent).PopulateView(_view);

            _property = property;
            _property.Hints.TryGet("UnsetValueDisplayText", out _unsetText);

            // Size comes from the root size tagged in the view.
            _view.RootPanel.RectTransform.sizeDelta = _view.Size;

            var inputField = _view.InputField;

            inputField.text = GetTextValueFromContext();

            inputField.ValueChangeStream
                .Subscribe(OnEditValueChanged).AddTo(_subscriptions);

            inputField.FocusGainedStream
                .Subscribe(OnEditGainedFocus).AddTo(_subscriptions);

            inputField.FocusLostStream
                .Subscribe(OnEditLostFocus).AddTo(_subscriptions);

            property.Context.ValueChangeStream
                .Subscribe(OnContextValueChanged).AddTo(_subscriptions);

            inputField.interactable = !property.Context.IsReadOnly;
        }

        public override void OnDespawned(Transform inactiveParent)
        {
            // An edit still open at despawn, with the field focused, is closed here, because the
            // focus-lost handler cannot run once the subscriptions are flushed.
            if (_changeOperation != null)
            {
                _changeOperation.Dispose();
                _changeOperation = null;
            }

            _subscriptions.Flush();

            _property = null;
            _unsetText = null;

            _uiFactory.DespawnView(_view);
            _uiFactory = null;
        }

        public override void Update()
        {
            base.Update();

            if (_isDirty)
            {
                _view.InputField.text = GetTextValueFromContext();
                _isDirty = false;
            }
        }

        public void MakeDirty()
        {
            // Ignored while the user is editing, so their text is not replaced mid-typing.
            if (_changeOperation == null)
            {
                _isDirty = true;
            }
        }

        string GetTextValueFromContext()
        {
            // "-" is shown when the context cannot provide a value.
            if (!Context.CanGetValue)
            {
                return "-";
            }

            var textValue = GetTextValueFromContextValue(Context.GetValue<TValue>());

            // For example, a null string formats as "", so the unset text is shown if the hint
            // supplied one.
            if (string.IsNullOrEmpty(textValue)
                && !string.IsNullOrEmpty(_unsetText))
            {
                return _unsetText;
            }

            return textValue;
        }

        protected virtual string GetTextValueFromContextValue(TValue value)
        {
            // Default formatting: null becomes "", and anything else uses ToString. Subclasses can
            // override this.
            return value == null ? "" : value.ToString();
        }

        void OnEditGainedFocus(IMgControl control)
        {
            Assert.IsNull(_changeOperation);
            // The assertion catches focus being gained twice without a loss in between.
            _changeOperation = Context.BeginChange();

            // An unreadable or null value records default(TValue) as the starting value.
            if (Context.CanGetValue && Context.Value != null)
            {
                _beginEditValue = (TValue)Context.Value;
            }
            else
            {
                _beginEditValue = default(TValue);
            }
        }

        void OnEditLostFocus(IMgControl control)
        {
            TValue value;
            // The text is parsed again here. Keystrokes only write values that parse, so the
            // context may hold a partial value. For example, typing "1.5x" into a float field
            // leaves 1.5 in the context; the parse fails here, and the starting value is restored.
            var parseResult = TryParseValue(_view.InputField.text, out value);

            // Even if the textbox value didn't change (because it was invalid), we want to change the editContext value
            if (Context.CanGetValue && !parseResult)
            {
                Context.Value = _beginEditValue;
            }

            // On a failed parse, the undo command is cancelled before the operation is disposed.
            if (_changeOperation is IUndoCommand undoCmd && !parseResult)
            {
                undoCmd.Cancel();
            }

            _changeOperation.Dispose();
            _changeOperation = null;

            // The text is reformatted from the context so the field shows what was actually
            // stored.
            _view.InputField.text = GetTextValueFromContext();
        }

        /// <summary>
        /// Hook applied to every parsed or defaulted value before it is written to the context.
        /// </summary>
        protected virtual TValue ProcessUserGivenValue(TValue value)
        {
            return value;
        }

        protected virtual bool TryParseValue(string value, out TValue result)
        {
            // Parsing uses the current culture, so the decimal separator follows the user's
            // locale.
            return UnityStringParser.TryParse(value, CultureInfo.CurrentCulture, out result);
        }

        void OnContextValueChanged()
        {
            // External changes update the text only when no edit is open.
            if (_changeOperation == null)
            {
                _view.InputField.text = GetTextValueFromContext();
            }
        }

        void OnEditValueChanged(string text)
        {
            // Text changes made while the field is not being edited, such as programmatic updates,
            // are ignored.
            if (_changeOperation == null)
            {
                return;
            }

            var inputField = _view.InputField;

            // Empty text in a non-string field writes default(TValue), for example 0 for a float.
            // Strings instead go through TryParseValue.
            if (string.IsNullOrEmpty(inputField.text) && typeof(TValue) != typeof(string))
            {
                var value = ProcessUserGivenValue(default(TValue));
                Context.Value = value;
                return;
            }

            TValue result;
            if (TryParseValue(inputField.text, out result))
            {
                var value = ProcessUserGivenValue(result);
                Context.Value = value;
            }
        }
    }
}
