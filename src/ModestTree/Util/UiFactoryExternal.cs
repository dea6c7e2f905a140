/*
 * Binds one UI key to a UiBuilder so callers can build and despawn that UI without passing the
 * key; builds under a parent reuse a pooled instance for the key when one exists.
 */
using UnityEngine;
using Zenject;

namespace ModestTree.Util
{
    public class UiFactoryExternal : IUiFactory
    {
        readonly UiBuilder _uiBuilder;
        readonly string _uiKey;

        [Inject]
        public UiFactoryExternal(string uiKey, UiBuilder uiBuilder)
        {
            _uiBuilder = uiBuilder;
            _uiKey = uiKey;
        }

        public string Key
        {
            get { return _uiKey; }
        }

        public IUiRegistry Create()
        {
            return Create(null);
        }

        public IUiRegistry Create(Transform parent)
        {
            return _uiBuilder.BuildUi(parent, _uiKey);
        }

        public void Despawn(IUiRegistry reg)
        {
            // The cast requires a registry built by a UiBuilder, such as one returned by Create.
            _uiBuilder.Despawn(_uiKey, (UiObjectRegistry)reg);
        }

        /// <summary>
        /// Zenject factory whose string argument becomes the constructor's uiKey.
        /// </summary>
        public class Factory : PlaceholderFactory<string, UiFactoryExternal>
        {
        }
    }
}
