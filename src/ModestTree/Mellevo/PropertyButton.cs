/*
 * Builds a button from a named UI file under a given parent as soon as it is constructed, and
 * exposes the button and its text label. The button must contain an MgText child, or construction
 * fails the assertion. Dispose destroys the button's game object. The nested Factory supplies the
 * file name and parent.
 */
using System;
using ModestTree;
using ModestTree.Dalrelor;
using ModestTree.Util;
using Zenject;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public class PropertyButton : IDisposable
    {
        readonly string _uiFile;
        readonly Transform _parent;
        readonly UiBuilder _uiBuilder;
        MgButton _button;
        MgText _text;

        public PropertyButton(
            string uiFile,
            Transform parent,
            UiBuilder uiBuilder)
        {
            _uiFile = uiFile;
            _parent = parent;
            _uiBuilder = uiBuilder;
            Initialize();
        }

        public MgButton Button
        {
            get
            {
                return _button;
            }
        }

        public MgText Text
        {
            get
            {
                return _text;
            }
        }

        public void Dispose()
        {
            GameObject.Destroy(_button.gameObject);
        }

        void Initialize()
        {
            // An external factory is made for each button from the given file, so each
            // PropertyButton can load a different layout.
            IUiFactory uiFactory = new UiFactoryExternal(_uiFile, _uiBuilder);
            _button = uiFactory.Create(_parent).GetRoot<MgButton>();
            // The text is searched for under the button, so the label may sit at any depth in the
            // loaded UI.
            _text = _button.GetComponentInChildren<MgText>();
            Assert.That(_text != null, "A button for property decorator must have text");
        }

        public class Factory : PlaceholderFactory<string, Transform, PropertyButton>
        {
        }
    }
}
