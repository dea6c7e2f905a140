/*
 * Turns imported Mt data into Unity runtime objects. An MtMaterial becomes a Material on a
 * Standard-family shader, with its blend state, keywords and properties set. An MtMesh becomes a
 * Mesh with its submeshes, and an MtAnimation becomes a legacy AnimationClip whose normalized
 * keyframe times are scaled back by the animation length. A comparer is also provided for ordering
 * MtInfo lists so that MtModelInfo entries come first.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using ModestTree;
using System;

namespace ModestTree.Mellevo
{
    public class MtModelUtil
    {
        /// <summary>
        /// Orders MtModelInfo entries before every other MtInfo and treats any two of the same kind
        /// as equal, e.g. sorting [camera, model] gives [model, camera]. It sets no order within
        /// either group.
        /// </summary>
        public class MtInfoCompareHelper : IComparer<MtInfo>
        {
            public int Compare(MtInfo x, MtInfo y)
            {
                bool mtModelInfoX = x is MtModelInfo;
                bool mtModelInfoY = y is MtModelInfo;

                if (mtModelInfoX && mtModelInfoY)
                {
                    return 0;
                }
                else if (mtModelInfoX && !mtModelInfoY)
                {
                    return -1;
                }
                else if (!mtModelInfoX && mtModelInfoY)
                {
                    return 1;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Picks the shader from the workflow, applies the blend state, sets the feature keywords,
        /// then copies the scalar and colour properties. GI flags are adjusted last, because they
        /// depend on whether emission is enabled. Shader.Find only finds shaders included in the
        /// build, which the assert checks.
        /// </summary>
        public static Material CreateUnityMaterial(MtMaterial mtMaterial)
        {
            var shaderName = "";
            switch (mtMaterial.Workflow)
            {
                case MtMaterial.WorkflowModes.Specular:
                    shaderName = "Standard (Specular setup)";
                    break;
                case MtMaterial.WorkflowModes.Metallic:
                    shaderName = "Standard";
                    break;
                case MtMaterial.WorkflowModes.Glow:
                    shaderName = "Heathen/Standard [SG basic]";
                    break;
                default:
                    shaderName = "Standard";
                    break;
            }

            var shader = Shader.Find(shaderName);
            Assert.IsNotNull(shader, "Shader '{0}' not included in the build!", shaderName);

            var material = new Material(shader);
            material.name = mtMaterial.Name;
            if (mtMaterial.Workflow == MtMaterial.WorkflowModes.Glow)
            {
                ApplyBlendModeGlow(mtMaterial, material);
            }
            else
            {
                ApplyBlendMode(mtMaterial, material);
            }

            // A detail normal map alone is enough to turn on _NORMALMAP, because the detail normal
            // is sampled through the same keyword.
            bool normalMap = mtMaterial.BumpMapGuid != Guid.Empty || mtMaterial.DetailNormalMapGuid != Guid.Empty;
            // The specular and metallic map keywords each depend on the workflow, so a leftover
            // map GUID from the other workflow is ignored.
            bool specularMap = mtMaterial.Workflow == MtMaterial.WorkflowModes.Specular && mtMaterial.SpecularMapGuid != Guid.Empty;
            bool metallicMap = mtMaterial.Workflow == MtMaterial.WorkflowModes.Metallic && mtMaterial.MetallicMapGuid != Guid.Empty;
            bool heightMap = mtMaterial.HeightMapGuid != Guid.Empty;
            bool detailMap = mtMaterial.DetailAlbedoMapGuid != Guid.Empty || mtMaterial.DetailNormalMapGuid != Guid.Empty;
            bool emissionEnabled = IsEmissionColorEnabled(mtMaterial.EmissionColor);

            SetKeyword(material, "_NORMALMAP", normalMap);
            SetKeyword(material, "_SPECGLOSSMAP", specularMap);
            SetKeyword(material, "_METALLICGLOSSMAP", metallicMap);
            SetKeyword(material, "_PARALLAXMAP", heightMap);
            SetKeyword(material, "_DETAIL_MULX2", detailMap);
            SetKeyword(material, "_EMISSION", emissionEnabled);

            // The blend mode's numeric enum value is written into _Mode as a float. This puts the
            // choice made in ApplyBlendMode on the material.
            material.SetFloat("_Mode", (float)mtMaterial.BlendMode);
            // Albedo and specular colours are scaled by their factor after gamma conversion; see
            // GetColorWithFactor.
            material.SetColor("_Color", GetColorWithFactor(mtMaterial.AlbedoColor, mtMaterial.AlbedoFactor));
            material.SetFloat("_Cutoff", mtMaterial.AlphaCutoff);
            material.SetColor("_SpecColor", GetColorWithFactor(mtMaterial.SpecularColor, mtMaterial.SpecularFactor));
            material.SetFloat("_Metallic", mtMaterial.Metallic);
            material.SetFloat("_Glossiness", mtMaterial.Smoothness);
            // The same Smoothness drives both the slider value and the scale applied when a gloss
            // map is present.
            material.SetFloat("_GlossMapScale", mtMaterial.Smoothness);
            material.SetFloat("_BumpScale", mtMaterial.BumpScale);
            material.SetFloat("_Parallax", mtMaterial.HeightMapScale);
            material.SetFloat("_OcclusionStrength", mtMaterial.OcclusionStrength);
            // The multiplication scales all four channels, alpha included, by EmissionFactor.
            material.SetColor("_EmissionColor", mtMaterial.EmissionColor * mtMaterial.EmissionFactor);
            material.SetFloat("_UVSec", mtMaterial.SecondaryUvSet);

            // The flags are only changed when baked or realtime emission is requested.
            // EmissiveIsBlack is cleared first and set again only when the emission colour counts
            // as disabled.
            MaterialGlobalIlluminationFlags giFlags = material.globalIlluminationFlags;
            if ((giFlags & (MaterialGlobalIlluminationFlags.BakedEmissive | MaterialGlobalIlluminationFlags.RealtimeEmissive)) != 0)
            {
                giFlags &= ~MaterialGlobalIlluminationFlags.EmissiveIsBlack;
                if (!emissionEnabled)
                {
                    giFlags |= MaterialGlobalIlluminationFlags.EmissiveIsBlack;
                }
                material.globalIlluminationFlags = giFlags;
            }

            return material;
        }

        /// <summary>
        /// Sets source and destination blend, depth writes, alpha keywords and render queue for
        /// each blend mode. Opaque uses queue -1, the shader default, and Cutout uses alpha testing
        /// at 2450. Fade blends by source alpha, and Transparent uses premultiplied blending (One,
        /// OneMinusSrcAlpha) at 3000. A value outside these four leaves the material unchanged.
        /// </summary>
        private static void ApplyBlendMode(MtMaterial mtMaterial, Material material)
        {
            switch (mtMaterial.BlendMode)
            {
                case MtMaterial.BlendModes.Opaque:
                    material.SetOverrideTag("RenderType", "");
                    material.SetInt("_SrcBlend", (int)BlendMode.One);
                    material.SetInt("_DstBlend", (int)BlendMode.Zero);
                    material.SetInt("_ZWrite", 1);
                    material.DisableKeyword("_ALPHATEST_ON");
                    material.DisableKeyword("_ALPHABLEND_ON");
                    material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                    material.renderQueue = -1;
                    break;
                case MtMaterial.BlendModes.Cutout:
                    material.SetOverrideTag("RenderType", "TransparentCutout");
                    material.SetInt("_SrcBlend", (int)BlendMode.One);
                    material.SetInt("_DstBlend", (int)BlendMode.Zero);
                    material.SetInt("_ZWrite", 1);
                    material.EnableKeyword("_ALPHATEST_ON");
                    material.DisableKeyword("_ALPHABLEND_ON");
                    material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                    material.renderQueue = 2450;
                    break;
                case MtMaterial.BlendModes.Fade:
                    material.SetOverrideTag("RenderType", "Transparent");
                    material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                    material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                    material.SetInt("_ZWrite", 0);
                    material.DisableKeyword("_ALPHATEST_ON");
                    material.EnableKeyword("_ALPHABLEND_ON");
                    material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                    material.renderQueue = 3000;
                    break;
                case MtMaterial.BlendModes.Transparent:
                    material.SetOverrideTag("RenderType", "Transparent");
                    material.SetInt("_SrcBlend", (int)BlendMode.One);
                    material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                    material.SetInt("_ZWrite", 0);
                    material.DisableKeyword("_ALPHATEST_ON");
                    material.DisableKeyword("_ALPHABLEND_ON");
                    material.EnableKeyword("_ALPHAPREMULTIPLY_ON");
                    material.renderQueue = 3000;
                    break;
            }
        }

        /// <summary>
        /// Same blend states and queues as ApplyBlendMode, except RenderType is always
        /// "StandardGlow" whatever the blend mode.
        /// </summary>
        private static void ApplyBlendModeGlow(MtMaterial mtMaterial, Material material)
        {
            switch (mtMaterial.BlendMode)
            {
                case MtMaterial.BlendModes.Opaque:
                    material.SetOverrideTag("RenderType", "StandardGlow");
                    material.SetInt("_SrcBlend", (int)BlendMode.One);
                    material.SetInt("_DstBlend", (int)BlendMode.Zero);
                    material.SetInt("_ZWrite", 1);
                    material.DisableKeyword("_ALPHATEST_ON");
                    material.DisableKeyword("_ALPHABLEND_ON");
                    material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                    material.renderQueue = -1;
                    break;
                case MtMaterial.BlendModes.Cutout:
                    material.SetOverrideTag("RenderType", "StandardGlow");
                    material.SetInt("_SrcBlend", (int)BlendMode.One);
                    material.SetInt("_DstBlend", (int)BlendMode.Zero);
                    material.SetInt("_ZWrite", 1);
                    material.EnableKeyword("_ALPHATEST_ON");
                    material.DisableKeyword("_ALPHABLEND_ON");
                    material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                    material.renderQueue = 2450;
                    break;
                case MtMaterial.BlendModes.Fade:
                    material.SetOverrideTag("RenderType", "StandardGlow");
                    material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                    material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                    material.SetInt("_ZWrite", 0);
                    material.DisableKeyword("_ALPHATEST_ON");
                    material.EnableKeyword("_ALPHABLEND_ON");
                    material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                    material.renderQueue = 3000;
                    break;
                case MtMaterial.BlendModes.Transparent:
                    material.SetOverrideTag("RenderType", "StandardGlow");
                    material.SetInt("_SrcBlend", (int)BlendMode.One);
                    material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                    material.SetInt("_ZWrite", 0);
                    material.DisableKeyword("_ALPHATEST_ON");
                    material.DisableKeyword("_ALPHABLEND_ON");
                    material.EnableKeyword("_ALPHAPREMULTIPLY_ON");
                    material.renderQueue = 3000;
                    break;
            }
        }

        /// <summary>
        /// Vertices are assigned before any triangles, because Unity checks triangle indices
        /// against the vertex count. subMeshCount is set before SetTriangles, so each index i is
        /// valid. Normals are recalculated only when none were supplied, and this happens before
        /// RecalculateTangents, which derives tangents from the normals and the first UV set.
        /// Bounds are recalculated last.
        /// </summary>
        public static Mesh CreateUnityMesh(MtMesh input)
        {
            bool recalculateNormals = false;

            Mesh mesh = new Mesh();
            mesh.vertices = input.Vertices;
            mesh.normals = input.Normals;
            mesh.uv = input.Uvs0;
            mesh.uv2 = input.Uvs1;
            mesh.uv3 = input.Uvs2;
            mesh.colors = input.Colors;

            mesh.subMeshCount = input.Submeshes.Count;
            for (int i = 0; i < input.Submeshes.Count; i++)
            {
                mesh.SetTriangles(input.Submeshes[i].Triangles, i);
            }

            if (input.Normals == null)
            {
                recalculateNormals = true;
            }

            if (recalculateNormals)
            {
                mesh.RecalculateNormals();
            }

            mesh.RecalculateTangents();

            mesh.RecalculateBounds();

            return mesh;
        }

        /// <summary>
        /// Builds a legacy clip from each curve. Keyframe times are rescaled by Length, e.g. Length
        /// 2 turns a normalized 0.25 into 0.5. Values and tangents are copied unchanged. After all
        /// curves are added, quaternion continuity is enforced, and then the name and frame rate
        /// are set.
        /// </summary>
        public static AnimationClip CreateUnityAnimation(MtAnimation mtAnimation)
        {
            AnimationClip animationClip = new AnimationClip();
            animationClip.legacy = true;

            foreach (var curve in mtAnimation.Curves)
            {
                //Convert keyframes from normalized to framerate relative.
                //On import mtAnamations have their time normalized between 0 and 1 so animation speed can be adjusted independently for viewing purposes.
                Keyframe[] keyframes = new Keyframe[curve.Keyframes.Length];
                for (int i = 0; i < curve.Keyframes.Length; i++)
                {
                    keyframes[i] = new Keyframe(curve.Keyframes[i].time * mtAnimation.Length,
                                                  curve.Keyframes[i].value, curve.Keyframes[i].inTangent, curve.Keyframes[i].outTangent);
                }
                AnimationCurve animationCurve = new AnimationCurve(keyframes);

                // A curve whose property cannot be resolved or set throws, and the empty catch
                // skips it, so the clip is built from the remaining curves.
                try
                {
                    MtAnimationUtil.CurveProperty curvePropertyEnum = MtAnimationUtil.GetPropertyEnum(curve.Property);
                    animationClip.SetCurve(
                        curve.Path,
                        MtAnimationUtil.GetPropertyType(curvePropertyEnum),
                        MtAnimationUtil.GetPropertyName(curvePropertyEnum),
                        animationCurve);
                }
                catch
                {
                }
            }

            // Runs after every curve is in place, so the rotation curves it adjusts are all
            // present.
            animationClip.EnsureQuaternionContinuity();

            animationClip.name = mtAnimation.Name;
            animationClip.frameRate = mtAnimation.Framerate;

            return animationClip;
        }

        private static void SetKeyword(Material m, string keyword, bool state)
        {
            if (state)
            {
                m.EnableKeyword(keyword);
            }
            else
            {
                m.DisableKeyword(keyword);
            }
        }

        /// <summary>
        /// Emission counts as on only when some colour channel is positive and alpha is positive,
        /// e.g. (0, 0, 0, 1) and (1, 0, 0, 0) are both off.
        /// </summary>
        private static bool IsEmissionColorEnabled(Color color)
        {
            return (color.r > 0.0f || color.g > 0.0f || color.b > 0.0f) && color.a > 0.0f;
        }

        /// <summary>
        /// The factor goes through linear-to-gamma conversion before it multiplies RGB, and alpha
        /// is kept. Factor 1 stays 1, 0 stays 0, and 0.5 becomes about 0.735.
        /// </summary>
        private static Color GetColorWithFactor(Color color, float factor)
        {
            float csf = Mathf.LinearToGammaSpace(factor);
            return new Color(color.r * csf, color.g * csf, color.b * csf, color.a);
        }
    }
}
