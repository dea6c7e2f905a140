/*
 * Adds Copy and Paste entries to a property's context menu that move the property's value through
 * the clipboard as XML. The decorator is pooled: OnSpawned stores the property, Initialize then
 * looks up the same property's context menu decorator and registers both items, and OnDespawned
 * clears the property. Initialize depends on the property set in OnSpawned, so it must run after
 * it. Copying serializes the current value. Pasting deserializes the clipboard text and assigns
 * the result inside an undo scope, or shows an error and leaves the value alone if parsing fails.
 */
using System;
using ModestTree;
using ModestTree.DorriZa;
using ModestTree.Common;
using ModestTree.Util;
using UniRx;
using Zenject;

namespace ModestTree.Mellevo
{
    public class CopyPasteValueDecorator : IEditPropertyDecorator
    {
        readonly PropertyDecoratorClipboardHelper _clipboardHelper;
        readonly ICommonPopupHandler _popupHandler;
        readonly UndoWrapper _undoWrapper;
        readonly SerializationManager _serializationManager;
        readonly EditPropertyDecoratorManager _decoratorManager;
        readonly Pool _pool;

        EditProperty _property;

        public CopyPasteValueDecorator(
            Pool pool,
            EditPropertyDecoratorManager decoratorManager,
            SerializationManager serializationManager,
            UndoWrapper undoWrapper,
            ICommonPopupHandler popupHandler,
            PropertyDecoratorClipboardHelper clipboardHelper)
        {
            _clipboardHelper = clipboardHelper;
            _popupHandler = popupHandler;
            _undoWrapper = undoWrapper;
            _serializationManager = serializationManager;
            _decoratorManager = decoratorManager;
            _pool = pool;

            SetDefaults();
        }

        void SetDefaults()
        {
            _property = null;
        }

        public EditProperty EditProperty
        {
            get { return _property; }
        }

        public void OnSpawned(EditProperty property, PropertyEditor editor)
        {
            // The decorator must have been despawned, which clears _property, before it is spawned
            // again.
            Assert.IsNull(_property);

            _property = property;
        }

        public void OnDespawned()
        {
            SetDefaults();
        }

        void CopyValue()
        {
            // If the value cannot be read, copying does nothing and leaves the clipboard
            // unchanged.
            if (_property.Context.CanGetValue)
            {
                Clipboard.Text = _serializationManager.SerializeToXml(
                    "PropertyValue", _property.Context.Value).ToString();
            }
        }

        void PasteValue()
        {
            object pastedVal;

            try
            {
                // Any exception from deserialization is logged and shown in a popup, and the
                // method returns before the property is touched.
                pastedVal = _serializationManager.DeserializeFromXml(Clipboard.Text);
            }
            catch (Exception e)
            {
                Log.Error("Failed to deserialize pasted value! {0}", e);
                _popupHandler.DisplayMessage("Paste Error", "Failed to paste the value from clipboard!  Value is unchanged.");
                return;
            }

            // The using scope records the assignment as one undo step labelled with the property's
            // name.
            using (_undoWrapper.Start("Changed '{0}' by pasting value", _property.Name))
            {
                _property.Context.Value = pastedVal;
            }
        }

        /// <summary>
        /// Passed to AddItem as a callback rather than a fixed value, so the enabled state is
        /// worked out by the context menu and not frozen at Initialize.
        /// </summary>
        ContextMenuPropertyDecorator.MenuItemProperties GetMenuPropertiesForCopy()
        {
            return new ContextMenuPropertyDecorator.MenuItemProperties()
            {
                IsEnabled = CanCopy()
            };
        }

        ContextMenuPropertyDecorator.MenuItemProperties GetMenuPropertiesForPaste()
        {
            return new ContextMenuPropertyDecorator.MenuItemProperties()
            {
                IsEnabled = CanPaste()
            };
        }

        /// <summary>
        /// Copy needs a readable, non-null value whose type the clipboard helper accepts.
        /// </summary>
        bool CanCopy()
        {
            return _property.Context.CanGetValue
                && _property.Context.Value != null
                && _clipboardHelper.CanCopyFromType(_property.Context.ValueType);
        }

        /// <summary>
        /// Paste only checks that the property is writable and that the helper accepts its type;
        /// bad clipboard contents are caught later in PasteValue.
        /// </summary>
        bool CanPaste()
        {
            return !_property.Context.IsReadOnly
                && _clipboardHelper.CanPasteToType(_property.Context.ValueType);
        }

        public void Initialize()
        {
            // Requires a ContextMenuPropertyDecorator on the same property; the installer
            // registers it as a global decorator.
            var contextMenu = _decoratorManager.Get<ContextMenuPropertyDecorator>(_property);
            // The type name goes into both labels, so a property whose type name is Foo shows
            // "Copy (Foo)" and "Paste (Foo)".
            var valueTypeName = _property.Context.ValueType.PrettyName();

            contextMenu.AddItem(
                "Copy ({0})".Fmt(valueTypeName), CopyValue, GetMenuPropertiesForCopy);
            contextMenu.AddItem(
                "Paste ({0})".Fmt(valueTypeName), PasteValue, GetMenuPropertiesForPaste);
        }

        public void Despawn()
        {
            // Returns this instance to its pool, which leads to OnDespawned clearing the property.
            _pool.Despawn(this);
        }

        public void Update()
        {
        }

        public class Pool : EditPropertyDecoratorPool<CopyPasteValueDecorator>
        {
        }
    }
}
