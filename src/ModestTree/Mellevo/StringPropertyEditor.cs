/*
 * String editor that adds a right-click menu with Cut, Copy, Paste, Delete and Select All on top
 * of the primitive text editing. A right click on the root panel opens the menu asynchronously.
 * After the menu closes, the field is reactivated with the earlier selection put back, and then
 * the chosen action runs. Actions that change the text write the whole field text to the context
 * inside their own BeginChange scope.
 */
using System;
using System.Collections.Generic;
using ModestTree.DorriZa;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class StringPropertyEditor : PrimitivePropertyEditor<string>
    {
        ContextMenuHandler _contextMenuHandler;

        /// <summary>
        /// Kept separate from the base class's private group, and flushed after the base class
        /// despawns.
        /// </summary>
        readonly DisposeGroup _subscriptions = new DisposeGroup();

        [Inject]
        public void Construct(ContextMenuHandler contextMenuHandler)
        {
            _contextMenuHandler = contextMenuHandler;
        }

        public override void OnSpawned(EditProperty property, Transform parent)
        {
            base.OnSpawned(property, parent);

            RootPanel.MouseClickStream
                .Subscribe(OnMouseClick)
                .AddTo(_subscriptions);
        }

        public override void OnDespawned(Transform inactiveParent)
        {
            base.OnDespawned(inactiveParent);
            _subscriptions.Flush();
        }

        void OnMouseClick(MgMouseClickArgs args)
        {
            if (args.Button == MouseButtons.Right)
            {
                // The click is consumed before the menu is shown.
                args.Use();
                DisplayMenu(args.Mouse.ScreenPosition);
            }
        }

        async void DisplayMenu(Vector2 screenPos)
        {
            // Clipboard might be empty, so don't allow users to paste
            var canPaste = !string.IsNullOrEmpty(Clipboard.Text);
            var hasSelection = InputField.HasSelection;

            var actions = new List<string> { "Cut", "Copy", "Paste", "Delete", "Select All" };
            // Flags match the actions by index and enable entries: Cut, Copy and Delete need a
            // selection, Paste needs clipboard text, and Select All is always enabled.
            var flags = new List<bool> { hasSelection, hasSelection, canPaste, hasSelection, true };

            // The selection is recorded before the menu opens and restored after the field is
            // reactivated.
            int selStart = InputField.SelectionFocusPosition;
            int selEnd = InputField.SelectionAnchorPosition;

            // Returns the index of the chosen action, or no value when the menu is dismissed.
            var selectedAction = await _contextMenuHandler.Show(screenPos, actions, flags);
            InputField.ActivateInputField();
            InputField.SelectionFocusPosition = selStart;
            InputField.SelectionAnchorPosition = selEnd;

            if (!selectedAction.HasValue)
            {
                return;
            }

            // The case numbers are positions in the actions list: 0 Cut, 1 Copy, 2 Paste, 3
            // Delete, 4 Select All.
            switch (selectedAction.Value)
            {
                case 0:
                    {
                        Clipboard.Text = InputField.GetSelectedString();
                        InputField.DeleteSelection();

                        // The whole resulting text is written in its own change scope, and only
                        // when the context value is readable.
                        if (Property.Context.CanGetValue)
                        {
                            using (Property.Context.BeginChange())
                            {
                                Property.Context.Value = InputField.text;
                            }
                        }

                        break;
                    }
                case 1:
                    {
                        // Copy leaves both the text and the context unchanged.
                        Clipboard.Text = InputField.GetSelectedString();
                        break;
                    }
                case 2:
                    {
                        InputField.ReplaceSelectionWith(Clipboard.Text);

                        if (Property.Context.CanGetValue)
                        {
                            using (Property.Context.BeginChange())
                            {
                                Property.Context.Value = InputField.text;
                            }
                        }

                        break;
                    }
                case 3:
                    {
                        InputField.DeleteSelection();

                        if (Property.Context.CanGetValue)
                        {
                            using (Property.Context.BeginChange())
                            {
                                Property.Context.Value = InputField.text;
                            }
                        }

                        break;
                    }
                case 4:
                    {
                        // Select All changes only the selection, so nothing is written to the
                        // context.
                        InputField.SelectAll();
                        break;
                    }
            }
        }
    }
}
