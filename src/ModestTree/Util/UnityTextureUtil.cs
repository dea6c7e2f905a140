/*
 * Loads image files or bytes into Unity textures and sprites, and copies render textures into
 * readable Texture2D objects. File-path variants read all bytes and pass them to the byte-array
 * variant, where decoding happens. Variants without format arguments default to ARGB32, no mipmaps
 * and clamp wrapping. Sprite helpers build a rectangle covering the whole texture.
 */
using System;
using System.IO;
using ModestTree;
using UnityEngine;

namespace ModestTree.Util
{
    public static class UnityTextureUtil
    {
        public static Texture2D LoadAsTexture2D(
            string filePath)
        {
            return LoadAsTexture2D(
                filePath, TextureFormat.ARGB32, false, TextureWrapMode.Clamp);
        }

        public static Texture2D LoadAsTexture2D(
            Byte[] bytes)
        {
            return LoadAsTexture2D(
                bytes, TextureFormat.ARGB32, false, TextureWrapMode.Clamp);
        }

        public static Texture2D LoadAsTexture2D(
            string filePath, TextureFormat format, bool mipmaps, TextureWrapMode wrapMode)
        {
            // ReadAllBytes throws if the file cannot be read, before any texture is created.
            return LoadAsTexture2D(File.ReadAllBytes(filePath), format, mipmaps, wrapMode);
        }

        public static Texture2D LoadAsTexture2D(
            byte[] fileData, TextureFormat format, bool mipmaps, TextureWrapMode wrapMode)
        {
            // The 2x2 size is only a starting size; LoadImage resizes the texture to the decoded
            // image's dimensions.
            var texture = new Texture2D(2, 2, format, mipmaps);
            texture.wrapMode = wrapMode;
            texture.LoadImage(fileData);

            return texture;
        }

        public static Sprite LoadAsSprite(string filePath)
        {
            var texture = LoadAsTexture2D(filePath);

            // Pivot (0,0) is the bottom-left corner at 100 pixels per unit, so a 256x128 image
            // gives a 2.56 by 1.28 unit sprite.
            return Sprite.Create(
                    texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0, 0), 100);
        }

        public static Sprite CreateSpriteFromTexture(this Texture2D texture)
        {
            // Pivots at the centre, unlike LoadAsSprite's bottom-left pivot.
            return Sprite.Create(
                texture, new Rect(0, 0, texture.width, texture.height),
                new Vector2(0.5f, 0.5f));
        }

        public static Texture2D ConvertRenderTextureToTexture2d(this RenderTexture renderTexture)
        {
            // ReadPixels copies from the active render texture, so it is set first and cleared to
            // null afterwards.
            RenderTexture.active = renderTexture;
            // RGB24 keeps no alpha channel, so transparency in the render texture is dropped.
            var texture = new Texture2D(
                renderTexture.width, renderTexture.height, TextureFormat.RGB24, false);
            texture.ReadPixels(
                new Rect(0, 0, renderTexture.width, renderTexture.height), 0, 0);
            texture.Apply();
            RenderTexture.active = null;
            return texture;
        }
    }
}
