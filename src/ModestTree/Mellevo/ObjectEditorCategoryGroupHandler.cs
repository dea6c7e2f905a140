/*
 * Manages one pooled, collapsible category group of property rows inside an object editor. The
 * pool's Reinitialize calls OnSpawned, which builds the view under the owner's root panel and
 * spawns a row handler for each property that is not hidden. It also subscribes to visibility,
 * mouse and toggle streams. OnDespawned undoes all of this so the instance can be reused. A
 * right-click opens a menu that copies the category's writable values to the clipboard as XML, or
 * pastes such XML back into matching properties inside one undo scope. Update forwards to the
 * spawned row handlers.
 */
#pragma warning disable 649

using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree;
using ModestTree.Dalrelor;
using UnityEngine;
using Zenject;
using UniRx;
using ModestTree.Util;
using ModestTree.DorriZa;

namespace ModestTree.Mellevo
{
    public class ObjectEditorCategoryGroupHandler
    {
        /// <summary>
        /// Holds every subscription made in OnSpawned. It is flushed in OnDespawned, and OnSpawned
        /// asserts that it is empty, so a pooled instance never keeps stale callbacks.
        /// </summary>
        readonly DisposeGroup _subscriptions = new DisposeGroup();
        readonly ContextMenuHandler _contextMenuHandler;
        readonly UndoWrapper _undoWrapper;
        readonly SignalBus _signalBus;
        readonly SerializationManager _serializationManager;
        readonly PropertyDecoratorClipboardHelper _clipboardHelper;
        readonly PropertyCommonSettings _commonSettings;
        readonly CommonPropertyEditorHandler.Pool _rowHandlerPool;
        readonly IUiFactory _uiFactory;

        /// <summary>
        /// The same root name is written by CopyContents and checked by CanPasteIntoCategory, so
        /// changing one side alone would disable pasting.
        /// </summary>
        const string CategoryContentsCopyRootXmlName = "PropertyCategoryContents";

        ObjectEditor _owner;
        bool _isMouseOver;
        /// <summary>
        /// Captured from the freshly populated view. It is restored when the mouse leaves and at
        /// despawn.
        /// </summary>
        Color _initialBackgroundColor;
        PropertyCategoryInfo _info;

        readonly View _view = new View();

        /// <summary>
        /// Only non-hidden properties get a row handler here. Visibility, copy and paste work over
        /// the full _properties list instead.
        /// </summary>
        readonly List<CommonPropertyEditorHandler> _rowHandlers = new List<CommonPropertyEditorHandler>();
        readonly List<EditProperty> _properties = new List<EditProperty>();

        public ObjectEditorCategoryGroupHandler(
            IUiFactory uiFactory,
            CommonPropertyEditorHandler.Pool rowHandlerPool,
            PropertyCommonSettings commonSettings,
            PropertyDecoratorClipboardHelper clipboardHelper,
            SerializationManager serializationManager,
            SignalBus signalBus,
            UndoWrapper undoWrapper,
            ContextMenuHandler contextMenuHandler)
        {
            _contextMenuHandler = contextMenuHandler;
            _undoWrapper = undoWrapper;
            _signalBus = signalBus;
            _serializationManager = serializationManager;
            _clipboardHelper = clipboardHelper;
            _commonSettings = commonSettings;
            _rowHandlerPool = rowHandlerPool;
            _uiFactory = uiFactory;
        }

        public RectTransform ContentPanel
        {
            get { return _view.PropertyGroup; }
        }

        public string CategoryName
        {
            get { return _info.Name; }
        }

        public IReadOnlyList<CommonPropertyEditorHandler> RowHandlers
        {
            get { return _rowHandlers; }
        }

        /// <summary>
        /// Each assertion requires the clean state that OnDespawned leaves behind. This method is
        /// reached only through Pool.Reinitialize.
        /// </summary>
        void OnSpawned(PropertyCategoryInfo info, List<EditProperty> properties, ObjectEditor owner)
        {
            Assert.IsNull(_info);
            Assert.That(_subscriptions.IsEmpty);
            Assert.That(_rowHandlers.Count == 0);
            Assert.That(_properties.Count == 0);
            Assert.IsNull(_owner);

            _owner = owner;
            _info = info;

            // PopulateView fills the tagged View properties, so everything below that reads _view
            // depends on this step running first.
            _uiFactory.Create(owner.RootPanel.transform).PopulateView(_view);

            _initialBackgroundColor = _view.Background.color;

            _properties.AddRange(properties);

            _view.Toggle.isOn = info.OpenByDefault;
            _view.Title.text = info.Name;

            for (int i = 0; i < properties.Count; i++ )
            {
                // A property is skipped if any of its "Hidden" bool hints is true. For example,
                // hints [false, true] hide it, while no hints at all give Any() == false, so a row
                // is spawned.
                if (!properties[i].Hints.GetAll<bool>("Hidden").Any(x => x))
                {
                    _rowHandlers.Add(_rowHandlerPool.Spawn(true, properties[i], _view.PropertyGroup));
                }
            }

            // Merging every property's IsVisibleStream means a change to any one of them reruns
            // CheckVisibility over the whole list.
            properties.Select(x => x.IsVisibleStream).Merge().Subscribe(CheckVisibility).AddTo(_subscriptions);

            _view.Toggle.MouseEnterStream.Subscribe(OnMouseEnter).AddTo(_subscriptions);
            _view.Toggle.MouseExitStream.Subscribe(OnMouseExit).AddTo(_subscriptions);
            _view.Toggle.MouseClickStream.Subscribe(OnMouseClick).AddTo(_subscriptions);

            // StartWith fires OnToggled once straight away, so the property panel's active state
            // matches the OpenByDefault value set above.
            _view.Toggle.ValueChangeStream
                .DiscardParameter()
                .StartWith(Unit.Default)
                .Subscribe(OnToggled).AddTo(_subscriptions);

            UpdateBackgroundColor();
            // Sets the root panel's state up front rather than waiting for the first visibility
            // change.
            CheckVisibility();
        }

        void OnMouseClick(MgMouseClickArgs args)
        {
            // Only the right button is handled. The event is consumed and the menu opens at the
            // cursor.
            if (args.Button == MouseButtons.Right)
            {
                args.Use();
                DisplayMenu(args.Mouse.ScreenPosition);
            }
        }

        bool CanPasteIntoCategory()
        {
            // Pasting is offered only when the clipboard holds this category's XML root, that XML
            // can become a string-to-object dictionary, and at least one property is writable.
            return _clipboardHelper.ClipboardHasXmlRootElement(CategoryContentsCopyRootXmlName)
                && _clipboardHelper.CanPasteToType(typeof(Dictionary<string, object>))
                && _properties.Where(x => !x.Context.IsReadOnly).Any();
        }

        void PasteContents()
        {
            // The whole paste runs inside one undo scope, so every assigned value is reverted
            // together.
            using (_undoWrapper.Start("Pasted values into category '{0}'", _info.Name))
            {
                var fields = _serializationManager.DeserializeFromXml<Dictionary<string, object>>(Clipboard.Text);

                PasteContentsRecursivly(_properties, fields);
            }
        }

        /// <summary>
        /// Matches properties by Name against dictionary keys and skips hidden or absent names. A
        /// parent whose value is a dictionary recurses into its children. If the value is not a
        /// dictionary, the parent itself is considered for direct assignment.
        /// </summary>
        void PasteContentsRecursivly(
            IReadOnlyList<EditProperty> properties, Dictionary<string, object> values)
        {
            for (int i = 0; i < properties.Count; i++)
            {
                object value;

                if (properties[i].IsVisible && values.TryGetValue(properties[i].Name, out value))
                {
                    if (properties[i].Children.Count != 0)
                    {
                        var valueDict = value as Dictionary<string, object>;

                        if (valueDict != null)
                        {
                            PasteContentsRecursivly(
                                properties[i].Children, valueDict);
                            continue;
                        }
                    }

                    // Assignment needs a writable property and either a non-null value whose type
                    // passes DerivesFromOrEqual against ValueType, or a null value with a
                    // primitive ValueType.
                    if (!properties[i].Context.IsReadOnly
                        && ((value != null && value.GetType().DerivesFromOrEqual(properties[i].Context.ValueType))
                            || (value == null && properties[i].Context.ValueType.IsPrimitive)))
                    {
                        properties[i].Context.Value = value;
                    }
                }
            }
        }

        void CopyContents()
        {
            var values = GetCopyContentsRecursivly(_properties);
            Clipboard.Text = _serializationManager.SerializeToXml(CategoryContentsCopyRootXmlName, values).ToString();
            // values.Count counts only top-level entries, so a parent with five children is
            // reported as one value.
            _signalBus.Fire(new StatusBarMessageSignal("Copied {0} values from category '{1}'".Fmt(values.Count, _info.Name)));
        }

        /// <summary>
        /// Mirrors the paste format. A visible parent always becomes a nested dictionary, even an
        /// empty one when all its children are read-only. Visible writable leaves store their
        /// current value, and hidden or read-only leaves are left out.
        /// </summary>
        Dictionary<string, object> GetCopyContentsRecursivly(IReadOnlyList<EditProperty> properties)
        {
            var output = new Dictionary<string, object>();

            for (int i = 0; i < properties.Count; i++)
            {
                if (properties[i].IsVisible)
                {
                    if (properties[i].Children.Count != 0)
                    {
                        output.Add(properties[i].Name, GetCopyContentsRecursivly(properties[i].Children));
                    }
                    else if (!properties[i].Context.IsReadOnly)
                    {
                        output.Add(properties[i].Name, properties[i].Context.Value);
                    }
                }
            }

            return output;
        }

        async void DisplayMenu(Vector2 screenPos)
        {
            // Menu indices follow the list order: 0 is copy and 1 is paste. Paste is enabled by
            // CanPasteIntoCategory, evaluated as the menu opens.
            var menuOption = await _contextMenuHandler.Show(
                 screenPos, new List<string>() { "Copy Category Contents", "Paste Category Contents" }, new List<bool>() { true, CanPasteIntoCategory() });

            // A null result means no option was chosen.
            if (menuOption == null)
            {
                return;
            }

            switch (menuOption.Value)
            {
                case 0:
                    CopyContents();
                    break;
                case 1:
                    PasteContents();
                    break;
                default:
                    throw Assert.CreateException();
            }
        }

        void CheckVisibility()
        {
            var panelThing = _view.RootPanel.gameObject;
            // The group stays shown while at least one property, hidden-hint or not, reports
            // IsVisible.
            var shouldEnable = _properties.Any(x => x.IsVisible);

            // The owner is notified only when the active state actually flips, and before the
            // panel changes.
            if (shouldEnable != panelThing.activeSelf)
            {
                _owner.TriggerHighlightChanged();
                panelThing.SetActive(shouldEnable);
            }
        }

        void OnMouseExit(MgMouseExitArgs args)
        {
            _isMouseOver = false;
            UpdateBackgroundColor();
        }

        void UpdateBackgroundColor()
        {
            _view.Background.color = _isMouseOver ? _commonSettings.ToggleHighlight : _initialBackgroundColor;
        }

        void OnMouseEnter(MgMouseEnterArgs args)
        {
            args.Use();
            _isMouseOver = true;
            UpdateBackgroundColor();
        }

        /// <summary>
        /// Only spawned row handlers are updated, so properties with a true "Hidden" hint get no
        /// per-row update.
        /// </summary>
        public void Update()
        {
            for (int i = 0; i < _rowHandlers.Count; i++)
            {
                _rowHandlers[i].Update();
            }
        }

        void OnToggled()
        {
            // Collapsing just deactivates the property panel. The row handlers stay spawned.
            _view.PropertyGroup.gameObject.SetActive(_view.Toggle.isOn);
        }

        void OnDespawned()
        {
            // Subscriptions are flushed first so no stream callback runs against a half-torn-down
            // group.
            _subscriptions.Flush();

            _properties.Clear();

            for (int i = 0; i < _rowHandlers.Count; i++)
            {
                _rowHandlers[i].Despawn();
            }

            _rowHandlers.Clear();

            _owner = null;
            _isMouseOver = false;
            // Resetting the colour before the view is despawned means a reused view starts without
            // the hover highlight.
            _view.Background.color = _initialBackgroundColor;

            _uiFactory.DespawnView(_view);

            // Cleared last, which satisfies the IsNull assertion on the next spawn.
            _info = null;
        }

        /// <summary>
        /// Connects Zenject's pooled spawn and despawn to OnSpawned and OnDespawned, passing the
        /// category info, its properties and the owning editor.
        /// </summary>
        public class Pool : MemoryPool<PropertyCategoryInfo, List<EditProperty>, ObjectEditor, ObjectEditorCategoryGroupHandler>
        {
            protected override void Reinitialize(
                PropertyCategoryInfo info,
                List<EditProperty> properties, ObjectEditor owner, ObjectEditorCategoryGroupHandler controller)
            {
                controller.OnSpawned(info, properties, owner);
            }

            protected override void OnDespawned(ObjectEditorCategoryGroupHandler controller)
            {
                controller.OnDespawned();
            }
        }

        /// <summary>
        /// Filled by PopulateView from tagged UI elements, so each tag string must match an element
        /// in the created UI.
        /// </summary>
        public class View
        {
            [UiTagRoot]
            public MgUiControl RootPanel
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

            [UiTag("Background")]
            public MgImage Background
            {
                get;
                private set;
            }

            [UiTag("Content")]
            public MgText Title
            {
                get;
                private set;
            }

            [UiTag("toggle")]
            public MgToggle Toggle
            {
                get;
                private set;
            }

            [UiTag("pnl_Properties")]
            public RectTransform PropertyGroup
            {
                get;
                private set;
            }
        }
    }
}
