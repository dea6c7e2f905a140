/*
 * Shows a dialog with a single-line input field, an optional label and the shared option buttons.
 * After Zenject builds it, Initialize spawns the view from the prefab factory, lets the base class
 * create the buttons, then fills in the field settings and moves input focus to the field. Callers
 * read InputFieldText after a result arrives.
 */
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Unity;
using UnityEngine;
using UnityEngine.UI;
using Zenject;
using ModestTree.Util;

namespace ModestTree.DorriZa
{
    public class InputDialogPopupHandler : DialogPopupHandlerBase
    {
        readonly IUiPrefabFactory _inputDialogPrefabFactory;
        readonly Factory.Args _args;
        InputDialogPopupView _view;

        public string InputFieldText
        {
            // Reads the field's current text, so it is only meaningful while the view exists.
            get { return _view.BodyInputField.text; }
        }

        public InputDialogPopupHandler(
            [Inject(Id = "PopupView")]
            IUiPrefabFactory inputDialogPrefabFactory,
            Factory.Args args)
        {
            _inputDialogPrefabFactory = inputDialogPrefabFactory;
            _args = args;
        }

        [Inject]
        public void Initialize()
        {
            _view = _inputDialogPrefabFactory.Spawn<InputDialogPopupView>(_args.Parent);
            Initialize(_view, _args);

            // The character limit comes from the args and is 1024 unless the caller sets another
            // value.
            _view.BodyInputField.CharacterLimit = _args.CharacterLimit;
            _view.BodyInputField.Text = _args.InitialValue;
            SetPlaceHolderText(_args.PlaceholderText);
            SetInputFieldLabel(_args.LabelText);

            _inputManager.SetFocus(_view.BodyInputField);
        }

        public void SetPlaceHolderText(string placeHolderText)
        {
            var placeholderText = ((IMgInputField)_view.BodyInputField).Placeholder as IMgText;
            // The placeholder is always set in italics, whatever text it holds.
            placeholderText.FontStyle = FontStyle.Italic;
            placeholderText.Text = placeHolderText;
        }

        void SetInputFieldLabel(string labelText)
        {
            // Unity's bool conversion is false when the view has no label object, and in that case
            // the method does nothing.
            if (!_view.BodyInputFieldLabel)
            {
                return;
            }

            // A null or empty label hides the label object instead of showing blank text.
            if (string.IsNullOrEmpty(labelText))
            {
                _view.BodyInputFieldLabel.gameObject.SetActive(false);
                return;
            }

            _view.BodyInputFieldLabel.Text = labelText;
            _view.BodyInputFieldLabel.gameObject.SetActive(true);
        }

        // index 0 - user clicked on okay button
        // index 1 - user clicked on cancel button
        // index -1 - user dismissed popup
        public class Factory : PlaceholderFactory<Factory.Args, InputDialogPopupHandler>
        {
            public class Args : FactoryArgsBase
            {
                public string PlaceholderText;
                public string LabelText;
                public string InitialValue;
                public int CharacterLimit = 1024;
            }
        }
    }
}
