/*
 * Loads UI JSON text, sprites and textures from a path given without an extension. It first checks
 * for a file on disk beside the project data folder and otherwise loads from Unity Resources. Disk
 * lookups append ".json" or ".png"; Resources lookups use the bare path and return null when
 * nothing is found. Each Resources loader asserts that exactly one asset matched. The three public
 * loaders are virtual, so a subclass can replace any of them.
 */
using System.IO;
using System.Linq;
using ModestTree;
using UnityEngine;

namespace ModestTree.Util
{
    // Default context using resources
    // Note that this cannot do any async yet
    public class UiResourceLoaderResources : IUiResourceLoader
    {
        /// <summary>
        /// Resolves against the parent of Application.dataPath. Example: dataPath "/Game/Assets",
        /// path "Atlas/Atlas" and extension ".json" give "/Game/Atlas/Atlas.json".
        /// </summary>
        string GetFullPath(string path, string extension)
        {
            path = Path.Combine(Path.GetFullPath(Path.Combine(Application.dataPath, "..")),
                                path + extension);
            return path;
        }

        // Note that path should not contain file extension, because different
        // extensions are required for different types of assets (ie. .json and .png)
        public virtual string LoadJson(string path)
        {
            bool EnableLoadExternalJson = false;
            // first try external load
            if (File.Exists(GetFullPath(path, ".json")))
            {
                EnableLoadExternalJson = true;
            }

            if (EnableLoadExternalJson)
            {
                return LoadJsonExternal(GetFullPath(path, ".json"));
            }
            else
            {
                return LoadJsonInternal(path);
            }
        }

        string LoadJsonExternal(string path)
        {
            // The text is returned unparsed; callers such as SpriteAtlasManager deserialize it
            // themselves.
            return File.ReadAllText(path);
        }

        string LoadJsonInternal(string path)
        {
            // LoadAll returns every TextAsset at the path under any Resources folder. An empty
            // result gives null, which SpriteAtlasManager treats as having no atlas index.
            var assets = Resources.LoadAll<TextAsset>(path);

            if (assets.Length == 0)
            {
                return null;
            }

            Assert.That(assets.Length == 1, "Found multiple UI exports at path '{0}'", path);
            return assets.Single().text;
        }

        public virtual Sprite LoadSprite(string path)
        {
            bool EnableLoadExternalSprite = false;
            // first try external load
            if (File.Exists(GetFullPath(path, ".png")))
            {
                EnableLoadExternalSprite = true;
            }

            if (EnableLoadExternalSprite)
            {
                return LoadSpriteExternal(GetFullPath(path, ".png"));
            }
            else
            {
                return LoadSpriteInternal(path);
            }
        }

        Sprite LoadSpriteExternal(string path)
        {
            return UnityTextureUtil.LoadAsSprite(path);
        }

        Sprite LoadSpriteInternal(string path)
        {
            // Returning null here lets SpriteAtlasManager's assertion report the missing sprite
            // path.
            var assets = Resources.LoadAll<Sprite>(path);

            if (assets.Length == 0)
            {
                return null;
            }

            Assert.That(assets.Length == 1, "Found multiple UI sprites at path '{0}'", path);
            return assets.Single();
        }

        /// <summary>
        /// The disk check looks only for ".png", so an atlas page stored on disk must be a PNG
        /// file.
        /// </summary>
        public virtual Texture2D LoadTexture2D(string path)
        {
            bool EnableLoadExternalSprite = false;
            // first try external load
            if (File.Exists(GetFullPath(path, ".png")))
            {
                EnableLoadExternalSprite = true;
            }

            if (EnableLoadExternalSprite)
            {
                return LoadTexture2DExternal(GetFullPath(path, ".png"));
            }
            else
            {
                return LoadTexture2DInternal(path);
            }
        }

        Texture2D LoadTexture2DExternal(string path)
        {
            return UnityTextureUtil.LoadAsTexture2D(path);
        }

        Texture2D LoadTexture2DInternal(string path)
        {
            // This is the lookup used for atlas pages such as "Atlas/Atlas_0". A null result makes
            // SpriteAtlasManager fall back to the image file.
            var assets = Resources.LoadAll<Texture2D>(path);

            if (assets.Length == 0)
            {
                return null;
            }

            Assert.That(assets.Length == 1, "Found multiple UI sprites at path '{0}'", path);
            return assets.Single();
        }
    }
}
