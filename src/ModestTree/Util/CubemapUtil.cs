/*
 * Resamples an equirectangular panorama into six square face textures and builds a six-sided
 * skybox material from them through SkyboxUtil.CreateSkyboxMaterial. For each face, GetCoords
 * places every face pixel on a cube spanning -1..1. CreateTextureForFace turns that point into
 * longitude and latitude, then into source coordinates, and blends the four nearest source pixels.
 * Faces are built one after another, each with its per-pixel loop on a worker task.
 */
using System.Threading.Tasks;
using UnityEngine;
using System.Collections.Generic;
using System;

namespace ModestTree.Util
{
    public static class CubemapUtil
    {
        public static async Task<Material> ConvertEquirectangularToCubemap(Texture2D texture)
        {
            int equirectangularWidth = texture.width;
            // A quarter of the source width, so a 2048-wide panorama gives 512-pixel faces; the
            // sampling below also assumes the source is half as tall as it is wide.
            int cubeWidth = equirectangularWidth / 4;
            // Each face is awaited before the next one starts, so the six faces are computed in
            // sequence, not in parallel.
            var frontTex = await CreateTextureForFace(CubeFace.Front, cubeWidth, texture);
            var backTex = await CreateTextureForFace(CubeFace.Back, cubeWidth, texture);
            var leftTex = await CreateTextureForFace(CubeFace.Left, cubeWidth, texture);
            var rightTex = await CreateTextureForFace(CubeFace.Right, cubeWidth, texture);
            var upTex = await CreateTextureForFace(CubeFace.Up, cubeWidth, texture);
            var downTex = await CreateTextureForFace(CubeFace.Down, cubeWidth, texture);
            return await SkyboxUtil.CreateSkyboxMaterial(
                frontTex, backTex,
                leftTex, rightTex,
                upTex, downTex);
        }

        static async Task<Texture2D> CreateTextureForFace(CubeFace face, int cubeWidth, Texture2D texture)
        {
            var cubeTexture = new Texture2D(cubeWidth, cubeWidth, TextureFormat.RGBA32, false);
            List<Color> colors = new List<Color>();
            // The pixel copy is taken before the worker task starts, so the loop reads only this
            // array and does plain math.
            Color[] sourcePixels = texture.GetPixels();
            int sourceWidth = texture.width;
            int sourceHeight = texture.height;
            await Task.Run(() =>
            {
                for (int y = 0; y < cubeWidth; y++)
                {
                    for (int x = 0; x < cubeWidth; x++)
                    {
                        Vector3 faceCoords = GetCoords(x, y, face, cubeWidth);
                        float theta = Mathf.Atan2(faceCoords.y, faceCoords.x);
                        float r = Mathf.Sqrt(faceCoords.x * faceCoords.x + faceCoords.y * faceCoords.y);
                        float phi = Mathf.Atan2(faceCoords.z, r);

                        // source img coords from 0 - width/height
                        float uf = 2.0f * cubeWidth * (theta + Mathf.PI) / Mathf.PI;
                        // uf spans 0..4·cubeWidth and vf spans 0..2·cubeWidth; the Front face
                        // centre has theta = phi = 0, so a 2048×1024 source gives uf = 1024 and vf
                        // = 512, the image centre.
                        float vf = 2.0f * cubeWidth * (Mathf.PI / 2.0f - phi) / Mathf.PI;

                        // Use bilinear interpolation between the four surrounding pixels
                        int ui = Mathf.FloorToInt(uf);
                        int vi = Mathf.FloorToInt(vf);
                        int u2 = ui + 1; // Coordinates of the pixel to the upper right	
                        int v2 = vi + 1;
                        float mu = uf - ui; // Fraction of way across pixel
                        float nu = vf - vi;
                        // Columns wrap with % so samples at the seam blend the last and first
                        // columns, while rows are clamped at the top and bottom edges.
                        Color A = sourcePixels[Mathf.Clamp(vi, 0, sourceHeight - 1) * sourceWidth + ui % sourceWidth];
                        Color B = sourcePixels[Mathf.Clamp(vi, 0, sourceHeight - 1) * sourceWidth + u2 % sourceWidth];
                        Color C = sourcePixels[Mathf.Clamp(v2, 0, sourceHeight - 1) * sourceWidth + ui % sourceWidth];
                        Color D = sourcePixels[Mathf.Clamp(v2, 0, sourceHeight - 1) * sourceWidth + u2 % sourceWidth];

                        // Interpolate between the four surrounding pixels
                        Color interpolatedColor = new Color(
                            A.r * (1 - mu) * (1 - nu) + B.r * mu * (1 - nu) + C.r * (1 - mu) * nu + D.r * mu * nu,
                            A.g * (1 - mu) * (1 - nu) + B.g * mu * (1 - nu) + C.g * (1 - mu) * nu + D.g * mu * nu,
                            A.b * (1 - mu) * (1 - nu) + B.b * mu * (1 - nu) + C.b * (1 - mu) * nu + D.b * mu * nu);

                        // Colors are appended with y outer and x inner, giving cubeWidth² colors
                        // in the row-major order SetPixels takes; the three-argument Color sets
                        // alpha to 1.
                        colors.Add(interpolatedColor);
                    }
                }
            });

            cubeTexture.SetPixels(colors.ToArray());
            // Clamp keeps samples at a face edge from picking up the opposite edge, which would
            // show as seams between faces.
            cubeTexture.wrapMode = TextureWrapMode.Clamp;
            cubeTexture.Apply();
            return cubeTexture;
        }

        /// <summary>
        /// Shifts (i, j) by the face's cell in a cross-shaped layout, scales by 2/width and
        /// re-centres, so the varying coordinates span -1..1 while the fixed one is ±1; for Front,
        /// i in 0..w becomes 2w..3w and 2i/w - 5 gives -1..1.
        /// </summary>
        static Vector3 GetCoords(
            int i, int j, CubeFace face, int width)
        {
            float pixelSizeX = 2.0f / width;
            float pixelSizeY = 2.0f / width;
            switch (face)
            {
                //                  x  y   z
                case CubeFace.Front: // posx
                    i += width * 2;
                    j += width;
                    return new Vector3(+1.0f, pixelSizeX * i - 1 - 4, 3 - pixelSizeY * (j));
                case CubeFace.Back: // negx
                    j += width;
                    return new Vector3(-1.0f, 1 - (pixelSizeX * i), 3 - (pixelSizeY * (j)));
                case CubeFace.Right: // posy
                    i += width;
                    j += width;
                    return new Vector3(pixelSizeX * i - 3, -1.0f, 3 - (pixelSizeY * (j)));
                case CubeFace.Left: // negy
                    i += width * 3;
                    j += width;
                    return new Vector3(-(pixelSizeX * i - 3 - 4), 1, 3 - (pixelSizeY * (j)));
                case CubeFace.Up: // posz
                    i += width * 2;
                    j += width * 2;
                    return new Vector3(-(pixelSizeY * (j) - 3 - 2), (pixelSizeX * i - 1 - 4), -1);
                case CubeFace.Down: // negz
                    i += width * 2;
                    return new Vector3((pixelSizeY * j - 3 + 2), (pixelSizeX * i - 1 - 4), +1);
            }

            // Reached only for a value outside CubeFace.
            return Vector3.zero;
        }

        enum CubeFace
        {
            Front,
            Back,
            Left,
            Right,
            Up,
            Down,
        }

    }
}
