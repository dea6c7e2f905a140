/*
 * Loads UI sprites, preferring to cut them from shared atlas textures described by one JSON index
 * and falling back to standalone image files. Every sprite, however it was obtained, is cached
 * under the key pair text plus "@" plus the resource name, so repeat requests return the same
 * Sprite object. The index is read on the first atlas request. If it is missing, atlas use is
 * switched off and never comes back on. Atlas textures load lazily by index and are shared by all
 * sprites cut from them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ModestTree;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Util
{
    public class SpriteAtlasManager : IDisposable
    {
        private readonly IUiResourceLoader _resourceLoader;

        public const string ImagesDirName = "Images";
        public const string AtlasDirName = "Atlas";

        /// <summary>
        /// Set once the index entries are added, so the JSON is read at most once while atlas use
        /// stays on.
        /// </summary>
        bool _isJSonLoaded = false;
        readonly List<AtlasDeserializer.AtlasInfo> _loadedAtlasInfoes = new List<AtlasDeserializer.AtlasInfo>();
        /// <summary>
        /// Keyed by AtlasIndex; Dispose destroys every texture held here.
        /// </summary>
        readonly Dictionary<int, Texture2D> _loadedAtlasTextures = new Dictionary<int, Texture2D>();
        readonly Dictionary<string, Sprite> _spritepool = new Dictionary<string, Sprite>();

        /// <summary>
        /// Cleared when the index JSON is missing or by DisableAtlasAndCleanCache; nothing sets it
        /// back to true.
        /// </summary>
        bool _useAtlas = true;

        public SpriteAtlasManager(
            IUiResourceLoader resourceLoader)
        {
            _resourceLoader = resourceLoader;
        }

        public void Dispose()
        {
            _loadedAtlasInfoes.Clear();
            _spritepool.Clear();
            foreach (var item in _loadedAtlasTextures)
            {
                GameObject.Destroy(item.Value);
            }
        }

        public Sprite LoadSprite(UiKeyPair keyPair, string resName)
        {
            Sprite retval;
            if (_spritepool.TryGetValue(keyPair + "@" + resName, out retval))
                return retval;

            // Example: FileId "Main", GlobalId "Win" and resName "btn" give
            // "<RootResourceDir>/Main/Win/Images/btn", with no extension.
            var path = ModestTree.StringExtensions.Fmt(
                "{0}/{1}/{2}/{3}/{4}", UiBuilder.RootResourceDir,
                keyPair.FileId, keyPair.GlobalId, ImagesDirName, resName);

            retval = _resourceLoader.LoadSprite(path);

            Assert.IsNotNull(retval, "Could not find sprite resource at '{0}'", path);
            _spritepool[keyPair + "@" + resName] = retval;
            return retval;
        }

        public Sprite LoadSpriteFromAtlas(UiKeyPair keyPair, string resName)
        {
            Sprite retval;
            if (_spritepool.TryGetValue(keyPair + "@" + resName, out retval))
                return retval;

            if (!_useAtlas)
                return LoadSprite(keyPair, resName);

            // The index path is "Atlas/Atlas". Finding no JSON there disables atlas use, so every
            // later call goes straight to image files.
            if (!_isJSonLoaded)
            {
                var atlasPath = ModestTree.StringExtensions.Fmt(
                    "{0}/Atlas", AtlasDirName);
                var jsonStr = _resourceLoader.LoadJson(atlasPath);
                if (jsonStr == null)
                {
                    _useAtlas = false;
                    return LoadSprite(keyPair, resName);
                }
                _loadedAtlasInfoes.AddRange(AtlasDeserializer.DeserializeAtlas(jsonStr));
                _isJSonLoaded = true;
            }

            // All three fields must match, ignoring case.
            var infos = _loadedAtlasInfoes.Where(cur => cur.FileName.CaseInsensitiveEquals(keyPair.FileId)
                                                && cur.GlobalId.CaseInsensitiveEquals(keyPair.GlobalId)
                                                && cur.ImageName.CaseInsensitiveEquals(resName));

            // infos is a lazy query, so each Count() and the Single() call below rescan the whole
            // entry list.
            if (infos.Count() == 0)
                return LoadSprite(keyPair, resName);
            if (infos.Count() > 1)
            {
                Log.Warn("Find ambiguous atlasinfo of {0} in {1}. Load sprite from image instead.".Fmt(resName, keyPair));
                return LoadSprite(keyPair, resName);
            }

            // Exactly one entry matches at this point, so Single cannot fail.
            var info = infos.Single();

            Texture2D atlas;
            // Load texture
            if (!_loadedAtlasTextures.TryGetValue(info.AtlasIndex, out atlas))
            {
                var atlasPath = ModestTree.StringExtensions.Fmt(
                    "{0}/Atlas_{1}", AtlasDirName, info.AtlasIndex);
                atlas = _resourceLoader.LoadTexture2D(atlasPath);

                // A failed load is not cached, so the next sprite from the same atlas retries it.
                if (atlas == null)
                {
                    Log.Warn("Failed to load atlas texture id {0}. Load sprite from image instead.".Fmt(resName, keyPair));
                    return LoadSprite(keyPair, resName);
                }

                Log.Info("Texture Size: {0} {1}".Fmt(atlas.width, atlas.height));

                _loadedAtlasTextures.Add(info.AtlasIndex, atlas);
            }

            // The pivot is the centre of the rect, given in the normalised units that
            // Sprite.Create expects.
            retval = Sprite.Create(atlas, info.Rect, new Vector2(0.5f, 0.5f));

            // This shares the key that LoadSprite uses, so LoadSprite for the same pair and name
            // also returns the atlas-cut sprite.
            _spritepool[keyPair + "@" + resName] = retval;
            return retval;
        }

        /// <summary>
        /// Drops the index entries, texture references and cached sprites. Later calls on either
        /// load method then load from image files.
        /// </summary>
        public void DisableAtlasAndCleanCache()
        {
            _useAtlas = false;
            _loadedAtlasInfoes.Clear();
            _loadedAtlasTextures.Clear();
            _spritepool.Clear();
        }


    }


}
