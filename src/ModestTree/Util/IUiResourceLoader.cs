using UnityEngine;

namespace ModestTree.Util
{
    // This loader is used to laod resources used by the ui importer
    // for example, sprites, fonts, etc.
    public interface IUiResourceLoader
    {
        /// <summary>
        /// Each loader method takes a path whose format is left to the implementation; the
        /// interface says nothing about missing files or null results.
        /// </summary>
        Sprite LoadSprite(string path);
        Texture2D LoadTexture2D(string path);
        string LoadJson(string path);
    }
}
