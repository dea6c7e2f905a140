/*
 * Builds skybox materials from Unity shaders: panoramic and palette materials from an existing
 * texture, and six-sided materials whose face textures are generated from colors. Generate
 * dispatches on CustomSkyboxTypes to one of two paths. One makes flat row gradients and solid
 * faces; the other is GenerateSphereMaterial, which evaluates a direction-to-color function over
 * six face grids. Both paths finish in CreateSkyboxMaterial, which CubemapUtil also uses, and
 * every generated texture goes through MakeTexture.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace ModestTree.Util
{
    /// <summary>
    /// Selects how Generate fills the faces: one row gradient shared by the side faces, or a color
    /// computed per direction, optionally scaled by distance from the cube centre.
    /// </summary>
    public enum CustomSkyboxTypes
    {
        RectangularGrid,
        SphericalSmoothGrid,
        SphericalFlatGrid,
        SphericalInvertedFlatGrid,
    }

    public static class SkyboxUtil
    {
        /// <summary>
        /// Copies sourceMaterial when one is given, otherwise builds a fresh material; Shader.Find
        /// returns null when the shader is not included in the build. The passed texture's wrap,
        /// filter and anisotropy settings are changed in place, which affects every other user of
        /// that texture.
        /// </summary>
        public static Material GeneratePanoramicMaterial(string name, Texture texture, Material sourceMaterial, Color tint, float exposure, float rotation)
        {
            Material material;
            if (sourceMaterial != null)
            {
                material = new Material(sourceMaterial);
            }
            else
            {
                var shader = Shader.Find("Skybox/Panoramic");
                Assert.IsNotNull(shader, $"Could not find skybox shader 'Skybox/Panoramic'!");

                material = new Material(shader);
            }

            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Trilinear;
            texture.anisoLevel = 0;

            material.name = name;
            material.SetTexture("_MainTex", texture);
            material.SetColor("_Tint", tint);
            material.SetFloat("_Exposure", exposure);
            material.SetFloat("_Rotation", rotation);

            return material;
        }

        /// <summary>
        /// The offset is passed as separate X and Y floats, and the texture is switched to repeat
        /// wrap in place.
        /// </summary>
        public static Material GeneratePaletteMaterial(string name, Texture texture, Vector2 uvOffset, float uvScale, float angle)
        {
            var shader = Shader.Find("Gradient/Palette/Vertical/Solid Blend");
            Assert.IsNotNull(shader, $"Could not find skybox shader 'Gradient/Palette/Vertical/Solid Blend'!");

            texture.wrapMode = TextureWrapMode.Repeat;

            var material = new Material(shader);
            material.name = name;
            material.SetTexture("_PaletteTex", texture);
            material.SetFloat("_UVXOffset", uvOffset.x);
            material.SetFloat("_UVYOffset", uvOffset.y);
            material.SetFloat("_UVScale", uvScale);
            material.SetFloat("_Angle", angle);

            return material;
        }

        /// <summary>
        /// Two-color form fades from color1 at the top to color2 at the bottom; cornerStrength is
        /// used only by the two flat-grid types.
        /// </summary>
        public static Task<Material> Generate(
            CustomSkyboxTypes skyboxType,
            int resolution, Color color1, Color color2, float cornerStrength)
        {
            return GenerateInternal(
                skyboxType, resolution, color1, color2, cornerStrength);
        }

        /// <summary>
        /// Three-color form adds a middle color: color1 at the top, color2 at the horizon and
        /// color3 at the bottom.
        /// </summary>
        public static Task<Material> Generate(
            CustomSkyboxTypes skyboxType,
            int resolution, Color color1, Color color2, Color color3, float cornerStrength)
        {
            return GenerateInternal(
                skyboxType, resolution, color1, color2, color3, cornerStrength);
        }

        static Task<Material> GenerateInternal(
            CustomSkyboxTypes skyboxType,
            int resolution, Color color1, Color color2, float cornerStrength)
        {
            switch (skyboxType)
            {
                case CustomSkyboxTypes.RectangularGrid:
                    // The four side faces share one gradient texture object; the up face is solid
                    // color1 and the down face solid color2.
                    var solidTexture = GenerateSolidTexture(resolution, color1);
                    var solidTexture2 = GenerateSolidTexture(resolution, color2);
                    var gridTexture = GenerateRectGridTexture(resolution, color1, color2);
                    return CreateSkyboxMaterial(
                        gridTexture, gridTexture, gridTexture, gridTexture, solidTexture, solidTexture2);
                case CustomSkyboxTypes.SphericalSmoothGrid:
                    return GenerateSphereMaterial(resolution, (point) =>
                    {
                        // Vector3.Angle runs from 0° straight up to 180° straight down, so
                        // angle/180 runs 0..1: up is color1, the horizon an even mix, and down
                        // color2.
                        var angle = Vector3.Angle(Vector3.up, point);
                        return Color.Lerp(color1, color2, angle / 180);
                    });
                case CustomSkyboxTypes.SphericalFlatGrid:
                    return GenerateSphereMaterial(resolution, (point) =>
                    {
                        var angle = Vector3.Angle(Vector3.up, point.normalized);
                        // Sample points lie on a cube of half-size 0.5, so magnitude runs from 0.5
                        // at a face centre to about 0.866 at a corner; with cornerStrength 2 the
                        // centre keeps its color and corners brighten by about 1.73. The scalar
                        // product scales alpha too.
                        return Color.Lerp(color1, color2, angle / 180) * (point.magnitude * cornerStrength);
                    });
                case CustomSkyboxTypes.SphericalInvertedFlatGrid:
                    return GenerateSphereMaterial(resolution, (point) =>
                    {
                        var angle = Vector3.Angle(Vector3.up, point.normalized);
                        // The inverse factor runs from 2 at a face centre to about 1.155 at a
                        // corner, so corners are darker than centres; cornerStrength 0.5 leaves
                        // the centre unchanged.
                        return Color.Lerp(color1, color2, angle / 180) * ((1 / point.magnitude) * cornerStrength);
                    });
            }

            // Reached only for values outside the enum.
            throw new NotSupportedException();
        }
        static Task<Material> GenerateInternal(
            CustomSkyboxTypes skyboxType,
            int resolution, Color color1, Color color2, Color color3, float cornerStrength)
        {
            switch (skyboxType)
            {
                case CustomSkyboxTypes.RectangularGrid:
                    var solidTexture = GenerateSolidTexture(resolution, color1);
                    var solidTexture2 = GenerateSolidTexture(resolution, color3);
                    var gridTexture = GenerateRectGridTexture(resolution, color1, color2, color3);
                    return CreateSkyboxMaterial(
                        gridTexture, gridTexture, gridTexture, gridTexture, solidTexture, solidTexture2);
                case CustomSkyboxTypes.SphericalSmoothGrid:
                    return GenerateSphereMaterial(resolution, (point) =>
                    {
                        // Maps 0°..180° to -1..1: 45° from up gives -0.5, a color halfway between
                        // color2 and color1, and 135° gives 0.5, halfway toward color3.
                        var angle = Vector3.Angle(Vector3.up, point) / 90 - 1;
                        if (angle >= 0)
                        {
                            return Color.Lerp(color2, color3, angle);
                        }
                        else
                        {
                            return Color.Lerp(color2, color1, -angle);
                        }
                    });
                case CustomSkyboxTypes.SphericalFlatGrid:
                    return GenerateSphereMaterial(resolution, (point) =>
                    {
                        var angle = Vector3.Angle(Vector3.up, point.normalized) / 90 - 1;

                        var color = angle < 0
                            ? Color.Lerp(color2, color1, -angle)
                            : Color.Lerp(color2, color3, angle);
                        // Same scaling by distance from the centre as the two-color flat grid.
                        return color * point.magnitude * cornerStrength;
                    });
                case CustomSkyboxTypes.SphericalInvertedFlatGrid:
                    return GenerateSphereMaterial(resolution, (point) =>
                    {
                        var angle = Vector3.Angle(Vector3.up, point.normalized) / 90 - 1;

                        var color = angle < 0
                            ? Color.Lerp(color2, color1, -angle)
                            : Color.Lerp(color2, color3, angle);
                        return color * (1 / point.magnitude) * cornerStrength;
                    });
            }

            throw new NotSupportedException();
        }

        /// <summary>
        /// Builds the material synchronously and returns it as an already completed task, so it
        /// fits the same awaitable signature as the generators.
        /// </summary>
        public static Task<Material> CreateSkyboxMaterial(
            Texture2D frontTex, Texture2D backTex,
            Texture2D leftTex, Texture2D rightTex,
            Texture2D upTex, Texture2D downTex)
        {
            var shader = Shader.Find("Skybox/6 Sided");
            Assert.IsNotNull(shader, $"Could not find skybox shader 'Skybox/6 Sided'!");
            var skyboxMaterial = new Material(shader);
            skyboxMaterial.SetTexture("_FrontTex", frontTex);
            skyboxMaterial.SetTexture("_BackTex", backTex);
            skyboxMaterial.SetTexture("_LeftTex", leftTex);
            skyboxMaterial.SetTexture("_RightTex", rightTex);
            skyboxMaterial.SetTexture("_UpTex", upTex);
            skyboxMaterial.SetTexture("_DownTex", downTex);

            return System.Threading.Tasks.Task.FromResult<Material>(skyboxMaterial);
        }

        /// <summary>
        /// Calls mapping once per texel of each face on a worker task, so mapping runs off the
        /// calling thread and should use only plain math; the textures are made after the await. x
        /// and y step evenly from -0.5 to 0.5, so resolution 3 gives -0.5, 0 and 0.5; resolution
        /// must be at least 2, because the step divides by resolution - 1.
        /// </summary>
        public static async Task<Material> GenerateSphereMaterial(
                    int resolution, Func<Vector3, Color> mapping)
                {
                    Color[] colorsF = new Color[resolution * resolution];
                    Color[] colorsB = new Color[colorsF.Length];
                    Color[] colorsL = new Color[colorsF.Length];
                    Color[] colorsR = new Color[colorsF.Length];
                    Color[] colorsU = new Color[colorsF.Length];
                    Color[] colorsD = new Color[colorsF.Length];

                    await Task.Run(() =>
                    {
                        for (int i = 0; i < resolution; i++)
                        {
                            for (int j = 0; j < resolution; j++)
                            {
                                float x = j / ((float)resolution - 1) - 0.5f;
                                float y = i / ((float)resolution - 1) - 0.5f;
                                // Each face fixes one coordinate at ±0.5, which places all six
                                // grids on a unit cube centred at the origin.
                                var pointF = new Vector3(x, y, 0.5f);
                                var pointB = new Vector3(-x, y, -0.5f);
                                var pointL = new Vector3(0.5f, y, -x);
                                var pointR = new Vector3(-0.5f, y, x);
                                var pointU = new Vector3(x, 0.5f, -y);
                                var pointD = new Vector3(x, -0.5f, y);

                                // Row i, column j in row-major order, the pixel layout SetPixels
                                // uses.
                                var index = i * resolution + j;
                                colorsF[index] = mapping(pointF);
                                colorsB[index] = mapping(pointB);
                                colorsL[index] = mapping(pointL);
                                colorsR[index] = mapping(pointR);
                                colorsU[index] = mapping(pointU);
                                colorsD[index] = mapping(pointD);
                            }
                        }
                    });

                    var frontTex = MakeTexture(resolution, colorsF);
                    var backTex = MakeTexture(resolution, colorsB);
                    var leftTex = MakeTexture(resolution, colorsL);
                    var rightTex = MakeTexture(resolution, colorsR);
                    var upTex = MakeTexture(resolution, colorsU);
                    var downTex = MakeTexture(resolution, colorsD);
                    return await CreateSkyboxMaterial(
                        frontTex, backTex, leftTex, rightTex, upTex, downTex);
                }

        public static Texture2D GenerateSolidTexture(int resolution, Color solidColor)
        {
            Color[] colors = new Color[resolution * resolution];
            for (int i = 0; i < colors.Length; ++i)
            {
                colors[i] = solidColor;
            }

            return MakeTexture(resolution, colors);
        }

        public static Texture2D GenerateRectGridTexture(int resolution, Color topColor, Color bottomColor)
        {
            Color[] colors = new Color[resolution * resolution];
            for (int i = 0; i < resolution; ++i)
            {
                // Row 0 gets 1, bottomColor, and the last row gets 0, topColor; SetPixels fills
                // from the bottom row up, so the colors sit where their names say. Needs
                // resolution of at least 2.
                var normalized = 1 - (float)i / (resolution - 1);
                var color = Color.Lerp(topColor, bottomColor, normalized);

                for (int j = 0; j < resolution; ++j)
                {
                    colors[i * resolution + j] = color;
                }
            }

            return MakeTexture(resolution, colors);
        }

        public static Texture2D GenerateRectGridTexture(int resolution, Color topColor, Color midColor, Color bottomColor)
        {
            Color[] colors = new Color[resolution * resolution];
            for (int i = 0; i < resolution; ++i)
            {
                // Runs from 1 at row 0 through 0 at the middle row to -1 at the last: resolution 5
                // gives 1, 0.5, 0, -0.5 and -1, that is bottomColor, a blend, midColor, a blend
                // and topColor.
                var normalized = 1 - (float)(i * 2) / (resolution - 1);
                var color = normalized < 0 ? Color.Lerp(midColor, topColor, -normalized)
                    : Color.Lerp(midColor, bottomColor, normalized);

                for (int j = 0; j < resolution; ++j)
                {
                    colors[i * resolution + j] = color;
                }
            }

            return MakeTexture(resolution, colors);
        }

        /// <summary>
        /// Clamp wrap keeps edge samples from picking up the opposite edge, and Apply uploads the
        /// pixels so the texture can be rendered.
        /// </summary>
        static Texture2D MakeTexture(int resolution, Color[] colors)
        {
            var tex = new Texture2D(resolution, resolution);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels(colors);
            tex.Apply();
            return tex;
        }
    }
}
