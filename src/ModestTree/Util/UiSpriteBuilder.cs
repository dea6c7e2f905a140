/*
 * Produces a Sprite for the layout, loading it from a sprite atlas through the injected
 * SpriteAtlasManager when a ResourceName property is given.
 */
using System.Collections.Generic;
using ModestTree.Dalrelor;
using Zenject;
using UnityEngine;

namespace ModestTree.Util
{
    // $Id="aipv2rra"
    public class UiSpriteBuilder : ExtendableDataObjectBuilder<Sprite>
    {
        private readonly SpriteAtlasManager _spriteAtlasManager;

        [Inject]
        public UiSpriteBuilder(SpriteAtlasManager spriteAtlasManager)
        {
            _spriteAtlasManager = spriteAtlasManager;
        }

        public static class PropertyNames
        {
            public const string ResourceName = "ResourceName";
        }

        protected override void GetValidProperties(
            HashSet<string> properties)
        {
            base.GetValidProperties(properties);
            properties.Add(PropertyNames.ResourceName);
        }

        protected override void InitObject(
            ref Sprite obj, UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
        {
            var atlasResourceName = info.TryGetProperty<string>(PropertyNames.ResourceName);

            if (atlasResourceName != null)
            {
                // The loaded sprite replaces whatever obj held on entry.
                obj = _spriteAtlasManager.LoadSpriteFromAtlas(rootKeyPair, atlasResourceName);
            }

            // Without ResourceName the incoming obj is kept, so either it was already set or the
            // atlas load must return a sprite; a null sprite fails this assertion.
            Assert.IsNotNull(obj);
        }
    }
}
