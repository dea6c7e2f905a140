/*
 * Builds the shared parts of a dialog popup: the title, one button per option, and a stream of
 * integer results. A subclass spawns its own view and calls Initialize with it and its factory
 * args. Initialize then clones the matching button template for each option and subscribes to its
 * press, so that a click, the submit key and the cancel key all push an index into the result
 * stream. Dispose destroys the cloned buttons.
 */
using System;
using System.Collections.Generic;
using ModestTree.Dalrelor;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;
using Zenject;
using UnityEngine.EventSystems;
using ModestTree.Util;
using UniRx;
using Button = ModestTree.Dalrelor.Unity.Button;
using Image = UnityEngine.UI.Image;

namespace ModestTree.DorriZa
{
    public abstract class DialogPopupHandlerBase : PopupWithKeyActions
    {
        const float MinimumTextPadding = 24.0f;

        DialogPopupViewBase _view;
        FactoryArgsBase _args;
        /// <summary>
        /// Stays 0 when no option is marked as priority, so the submit key then reports the first
        /// option.
        /// </summary>
        int _priorityResultIndex;
        readonly List<DialogOptionView> _dialogOptionViews = new List<DialogOptionView>();
        /// <summary>
        /// Subscribers see every index pushed by a click, the submit key or the cancel key for as
        /// long as the popup lives.
        /// </summary>
        readonly Subject<int> _resultStream = new Subject<int>();

        public IObservableRx<int> ResultStream
        {
            get { return _resultStream; }
        }

        public override IMgControl PopupBody
        {
            get { return _view.Root; }
        }

        /// <summary>
        /// Must run once, after the view is spawned and before Show; the args must have a non-null
        /// DialogOptions list.
        /// </summary>
        protected void Initialize(DialogPopupViewBase view, FactoryArgsBase args)
        {
            _view = view;
            _args = args;
            _closeOnSubmit = true;

            _view.Title.text = _args.Title;
            _view.Title.Color = _view.PanelAccentColor;

            // Buttons are created from the last option to the first, but each keeps its own list
            // index as its result.
            for (int i = _args.DialogOptions.Count - 1; i >= 0; i--)
            {
                DialogButtonOption.Settings choiceData = _args.DialogOptions[i];

                var popupButton = SpawnDialogButtonPrefab(choiceData.Type);
                var dialogOptionView = popupButton.GetComponent<DialogOptionView>();

                _dialogOptionViews.Add(dialogOptionView);

                dialogOptionView.Label.text = choiceData.Text;
                dialogOptionView.OutlineImage.color = choiceData.IsPriority
                    ? _view.ButtonAccentColor : _view.DefaultOutlineColor;

                float fixedButtonWidth = dialogOptionView.Button.RectTransform.rect.width;
                // A button only grows: with a 150-unit label and a 160-unit button, 150 + 24 = 174
                // exceeds 160, so the width becomes 174; a 100-unit label keeps 160.
                float expandedButtonWidth = dialogOptionView.Label.PreferredWidth + MinimumTextPadding;
                if (expandedButtonWidth > fixedButtonWidth)
                {
                    dialogOptionView.Button.RectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, expandedButtonWidth);
                }

                // The index is copied into a local so each subscription keeps its own value.
                int resultIndex = i;
                // AddTo ties the click subscription to this popup's lifetime.
                dialogOptionView.Button.Events.ControlPress
                    .Subscribe(_ => OnOptionClicked(resultIndex))
                    .AddTo(this);

                // The clone is switched on explicitly, since it copies the template's active
                // state.
                popupButton.SetActive(true);

                // The loop runs from the last option to the first, so if several options are
                // marked as priority, the one with the lowest index wins.
                if (choiceData.IsPriority)
                {
                    _priorityResultIndex = resultIndex;
                }
            }
        }

        void OnOptionClicked(int optionIndex)
        {
            _resultStream.OnNext(optionIndex);
        }

        protected override void OnCancel()
        {
            // -1 means dismissed without selecting an option
            _resultStream.OnNext(-1);
            // The result is published before the base class handles the cancel.
            base.OnCancel();
        }

        protected override void OnSubmit()
        {
            // Submit reports the priority option as if its button had been clicked.
            _resultStream.OnNext(_priorityResultIndex);
            base.OnSubmit();
        }

        public override void Dispose()
        {
            base.Dispose();

            foreach (var dialogOptionView in _dialogOptionViews)
            {
                // Unity's null check also skips buttons whose objects have already been destroyed.
                if (dialogOptionView != null)
                {
                    UnityEngine.Object.Destroy(dialogOptionView.gameObject);
                }
            }

            // Clearing the list leaves nothing to destroy if Dispose is called again.
            _dialogOptionViews.Clear();
        }

        /// <summary>
        /// Each clone is parented next to its template, so it appears in the same container as the
        /// template prefab.
        /// </summary>
        GameObject SpawnDialogButtonPrefab(DialogButtonOptionType buttonType)
        {
            if (buttonType == DialogButtonOptionType.Highlight)
            {
                return UnityEngine.Object.Instantiate(_view.HighlightDialogButtonPrefab, _view.HighlightDialogButtonPrefab.transform.parent);
            }

            return UnityEngine.Object.Instantiate(_view.DefaultDialogButtonPrefab, _view.DefaultDialogButtonPrefab.transform.parent);
        }

        public class DialogButtonOption
        {
            public struct Settings
            {
                public string Text;
                public DialogButtonOptionType Type;
                public bool IsPriority;
            }
        }

        public enum DialogButtonOptionType
        {
            Default,
            Highlight
        }

        public abstract class FactoryArgsBase
        {
            public RectTransform Parent;
            public string Title;
            public List<DialogButtonOption.Settings> DialogOptions;
        }
    }
}
