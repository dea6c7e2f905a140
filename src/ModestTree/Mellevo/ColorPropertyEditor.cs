/*
 * Edits a Color property through a preview swatch that opens a color picker popup when clicked.
 * OnSpawned fills the view and subscribes to preview clicks and context value changes. GetColor
 * opens the picker, with alpha or without it depending on a "HasAlpha" hint. Every color the
 * picker streams is written into the edit context inside one BeginChange scope, and that scope
 * ends only when the popup is disposed. OnDespawned flushes the subscriptions, closes any open
 * popup and returns the view, so the instance can be spawned again.
 */
using UniRx;
using ModestTree;
using ModestTree.Util;
using ModestTree.Dalrelor;
using Zenject;
using System;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public class ColorPropertyEditor : PropertyEditorSimple
    {
        /// <summary>
        /// One view object is reused across spawns: each OnSpawned fills it and each OnDespawned
        /// hands it back to the factory.
        /// </summary>
        readonly View _view = new View();

        readonly PropertyUiFactories _uiFactories;
        readonly ColorPickerMenu.Factory _popupColorPickerFactory;
        readonly ColorPickerWithoutAlphaMenu.Factory _popupColorPickerWithoutAlphaFactory;

        /// <summary>
        /// Non-null only while a picker is open; the popup's DisposedStream handler sets it back to
        /// null, and both GetColor and OnDespawned assert on that.
        /// </summary>
        ColorPickerMenuBase _colorPopup;

        EditProperty _property;
        DisposeGroup _subscriptions = new DisposeGroup();

        public ColorPropertyEditor(
            PropertyUiFactories uiFactories, ColorPickerMenu.Factory popupColorPickerFactory,
            ColorPickerWithoutAlphaMenu.Factory popupColorPickerWithoutAlphaFactory)
        {
            _popupColorPickerFactory = popupColorPickerFactory;
            _popupColorPickerWithoutAlphaFactory = popupColorPickerWithoutAlphaFactory;
            _uiFactories = uiFactories;
        }

        public override void SetBackgroundColor(Color color)
        {
            _view.Background.color = color;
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
            // A second spawn without an OnDespawned in between fails here, because OnDespawned is
            // what clears _property and flushes the subscriptions.
            Assert.IsNull(_property);
            Assert.That(_subscriptions.IsEmpty);
            _property = property;

            _uiFactories.Image.Create(parent).PopulateView(_view);
            _view.MultipleSelectedText.UseRaycastEvent = false;

            _view.PreviewImage.MouseClickStream
                .Subscribe(OnClickedPreview).AddTo(_subscriptions);

            _property.Context.ValueChangeStream
                .Subscribe(OnContextValueChanged).AddTo(_subscriptions);

            // Called once directly so the swatch matches the current value before any change is
            // published.
            OnContextValueChanged();
        }        

        public override object ParseDefaultValueText(string text)
        {
            // Default-value text is read as a hex color string.
            return UnityHelper.HexToColor(text);
        }

        void OnClickedPreview(MgMouseClickArgs args)
        {
            args.Use();
            GetColor();
        }

        void GetColor()
        {
            // Only one popup can be open at a time; clicking the preview while a picker is open
            // fails this assertion.
            Assert.IsNull(_colorPopup);

            // The picker starts at white when the context has no readable value.
            var color = _property.Context.CanGetValue ? _property.Context.GetValue<Color>() : Color.white;

            bool hasAlpha;

            // The alpha picker is used only when the hint exists and is true; a missing hint or
            // false picks the picker without alpha.
            if (_property.Hints.TryGet("HasAlpha", out hasAlpha) && hasAlpha)
            {
                _colorPopup = _popupColorPickerFactory.Create(color);
            }
            else
            {
                _colorPopup = _popupColorPickerWithoutAlphaFactory.Create(color);
            }

            _colorPopup.Show(_view.PreviewImage.CalculateFlatRectTransform());

            // The scope opens before subscribing and stays open until the popup is disposed, so
            // every color picked in one session falls inside a single change.
            var undo = _property.Context.BeginChange();
            _colorPopup.ColorStream
                .Subscribe((newColor) => _property.Context.Value = newColor)
                .AddTo(_colorPopup);

            _colorPopup.DisposedStream
                .Subscribe(() =>
                {
                    // Ending the change scope and clearing the field lets the next click open a
                    // new picker.
                    undo.Dispose();
                    _colorPopup = null;
                }).AddTo(_colorPopup);
        }

        void OnContextValueChanged()
        {
            var valueExists = _property.Context.CanGetValue;
            _view.MultipleSelectedText.gameObject.SetActive(!valueExists);

            if (valueExists)
            {
                var color = _property.Context.GetValue<Color>();
                // Alpha is forced to 1 so the swatch is always opaque; a stored (1, 0, 0, 0.2)
                // shows as solid red. Only the local copy is altered, not the stored value.
                color.a = 1.0f;
                _view.PreviewImage.color = color;
            }
            else
            {
                // With no readable value the swatch is made clear and the multiple-selected text
                // shows in its place.
                _view.PreviewImage.color = Color.clear;
            }
        }

        public override void OnDespawned(Transform inactiveParent)
        {
            _subscriptions.Flush();

            if (_colorPopup != null)
            {
                // Close(true) is expected to dispose the popup at once, which runs the
                // DisposedStream handler that nulls _colorPopup, as the next assertion checks.
                _colorPopup.Close(true);
                Assert.IsNull(_colorPopup);
            }

            _uiFactories.Image.DespawnView(_view);
            _property = null;
        }

        public class View
        {
            [UiTagRoot]
            public MgUiControl RootPanel
            {
                get;
                private set;
            }

            [UiTag("txt_MultipleSelected")]
            public MgText MultipleSelectedText
            {
                get;
                private set;
            }

            [UiTag("Content")]
            public MgImage PreviewImage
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
