/*
 * Provides an abstract property editor that shows a reference value as text inside a drop target.
 * Subclasses decide which drag data is accepted and how the value is formatted. OnSpawned creates
 * the view and subscribes to drag enter, drop, mouse click and value-change streams, and
 * OnDespawned flushes those subscriptions and returns the view. A drop writes the extracted value
 * inside a change scope, and a right-click menu offers Clear, which resets the value to its type's
 * default. The text turns red for an invalid reference, half-transparent for an empty Guid, and
 * uses the original colour otherwise.
 */
using System;
using System.Collections.Generic;
using ModestTree;
using ModestTree.Dalrelor;
using UnityEngine;
using System.Threading.Tasks;
using UnityEngine.UI;
using Zenject;
using UniRx;
using ModestTree.DorriZa;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public abstract class ObjectReferenceEditor : PropertyEditorSimple
    {
        /// <summary>
        /// Read from the "UnsetValueDisplayText" hint for use by subclasses. It is reset to null at
        /// despawn.
        /// </summary>
        protected string _unsetText;
        protected ContextMenuHandler _contextMenuHandler;
        protected AsyncProcessor _asyncProcessor;

        PropertyUiFactories _uiFactories;
        EditProperty _property;
        readonly View _view = new View();
        readonly DisposeGroup _subscriptions = new DisposeGroup();
        Color _originalTextColor;
        /// <summary>
        /// Used only when the value is an empty Guid.
        /// </summary>
        Color _originalTextColorTransparent;

        [Inject]
        public void Construct(
            PropertyUiFactories uiFactories,
            ContextMenuHandler contextMenuHandler,
            AsyncProcessor asyncProcessor)
        {
            _contextMenuHandler = contextMenuHandler;
            _uiFactories = uiFactories;
            _asyncProcessor = asyncProcessor;
        }

        /// <summary>
        /// Called on drag enter only to decide acceptance, with the extracted value discarded, and
        /// again on drop, where the value is assigned.
        /// </summary>
        protected abstract bool ValidateAndExtractDragData(object dragData, out object value);
        protected abstract string FormatContextValue();

        public override void SetBackgroundColor(Color color)
        {
            _view.Background.color = color;
        }

        /// <summary>
        /// Subclasses override this to show the red missing-reference text. The base class never
        /// flags a reference.
        /// </summary>
        protected virtual bool IsInvalidReference
        {
            get
            {
                return false;
            }
        }

        public override MgUiControl RootPanel
        {
            get
            {
                return _view.RootPanel;
            }
        }

        public override void OnSpawned(EditProperty property, Transform parent)
        {
            Assert.That(_subscriptions.IsEmpty);

            _property = property;
            _property.Hints.TryGet("UnsetValueDisplayText", out _unsetText);

            _uiFactories.DropTarget.Create(parent).PopulateView(_view);

            // Both colours keep the view's RGB and force the alpha to 1 and 0.5. For example, a
            // text colour of (0.2, 0.2, 0.2, 0.8) yields (0.2, 0.2, 0.2, 1) and (0.2, 0.2, 0.2,
            // 0.5).
            _originalTextColor = new Color(_view.Text.color.r, _view.Text.color.g, _view.Text.color.b, 1.0f);
            _originalTextColorTransparent = new Color(_view.Text.color.r, _view.Text.color.g, _view.Text.color.b, 0.5f);

            _view.RootPanel.DragDestEnterStream.Subscribe(OnDragEnter).AddTo(_subscriptions);
            _view.RootPanel.DragDestDropStream.Subscribe(OnDragDrop).AddTo(_subscriptions);

            _view.RootPanel.MouseClickStream.Subscribe(OnMouseClick).AddTo(_subscriptions);

            // StartWith renders the current value immediately instead of waiting for the first
            // change.
            _property.Context.ValueChangeStream.StartWith(Unit.Default).Subscribe(OnValueChanged).AddTo(_subscriptions);
        }

        void OnDragEnter(MgDragEnterArgs args)
        {
            object data;

            // The event is marked used only when the subclass accepts the dragged data.
            if (ValidateAndExtractDragData(args.DragData, out data))
            {
                args.Use();
            }
        }

        protected virtual void OnMouseClick(MgMouseClickArgs args)
        {
            if (args.Button == Zenject.MouseButtons.Right)
            {
                args.Use();
                // The handler is synchronous, so the menu task is handed to _asyncProcessor rather
                // than awaited here.
                _asyncProcessor.Process(DisplayMenu(args.Mouse.ScreenPosition));
            }
        }

        protected virtual async Task DisplayMenu(Vector2 screenPos)
        {
            var menuOption = await _contextMenuHandler.Show(
                 screenPos,
                 new List<string>() { "Clear" },
                 null);

            // A dismissed menu gives no value. Index 0 is the only option, Clear.
            if (menuOption.HasValue && menuOption.Value == 0)
            {
                using (_property.Context.BeginChange())
                {
                    // Clearing writes the type's default. For a Guid property that is Guid.Empty,
                    // which OnValueChanged then shows in the half-transparent colour.
                    _property.Context.Value = TypeExtensions.GetDefaultValue(_property.Context.ValueType);
                }
            }
        }

        void OnDragDrop(MgDragDropArgs args)
        {
            object data;

            if (ValidateAndExtractDragData(args.DragData, out data))
            {
                args.Use();

                using (_property.Context.BeginChange())
                {
                    _property.Context.Value = data;
                }
            }
        }

        void OnValueChanged()
        {
            var displayText = FormatContextValue();

            if (IsInvalidReference)
            {
                _view.Text.color = Color.red;
                _view.Text.text = "Missing reference (Previously set to {0})".Fmt(displayText);
            }
            else
            {
                // CanGetValue is checked before the value is unboxed to Guid.
                if (_property.Context.ValueType == typeof(Guid) && _property.Context.CanGetValue && (Guid)(_property.Context.Value) == Guid.Empty)
                {
                    _view.Text.color = _originalTextColorTransparent;
                    _view.Text.text = displayText;
                    return;
                }

                _view.Text.color = _originalTextColor;
                _view.Text.text = displayText;
            }
        }

        public override void OnDespawned(Transform inactiveParent)
        {
            // Subscriptions are flushed before the view is despawned so no callback touches a
            // returned view.
            _subscriptions.Flush();
            _uiFactories.DropTarget.DespawnView(_view);
            _unsetText = null;
            _property = null;
        }

        /// <summary>
        /// Filled by PopulateView on the drop-target factory's UI, matching the tagged elements by
        /// name.
        /// </summary>
        public class View
        {
            [UiTagRoot]
            public MgUiControl RootPanel
            {
                get;
                private set;
            }

            [UiTag("Content")]
            public MgText Text
            {
                get;
                private set;
            }

            [UiTag("Background")]
            public MgImage Background
            {
                get;
                private set;
            }

            [UiTagRegistry]
            public UiObjectRegistry Registry
            {
                get;
                private set;
            }
        }
    }
}
