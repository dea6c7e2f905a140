/*
 * Maps file names, extensions and project paths to an MtFileTypes category. GetFileType checks for
 * a trailing slash first, then passes the path to GetFileTypeFromFileName. That method pulls out
 * the extension and hands it to GetFileTypeFromExtension, which strips the dot and looks it up in
 * one shared, case-insensitive table. An empty extension yields None, while an extension missing
 * from the table yields Unknown.
 */
using System;
using System.Collections.Generic;
using System.IO;

using ModestTree;

namespace ModestTree.Mellevo
{
    public static class MtFileTypesUtil
    {
        /// <summary>
        /// Same text as the lookup key that maps to VsClass, so a name built with this extension
        /// resolves to that type.
        /// </summary>
        public const string VsTemplateGroupExtension = "mtclass";
        public const string VsSnippetSnippetExtension = "mtsnippet";

        /// <summary>
        /// Path.GetExtension keeps the leading dot, e.g. "Chair.FBX" gives ".FBX", which the lookup
        /// then matches to Fbx despite the case.
        /// </summary>
        public static MtFileTypes GetFileTypeFromFileName(string fileName)
        {
            var extension = Path.GetExtension(fileName);

            // Names without an extension, or ending in a dot such as "notes.", give an empty
            // extension and map to None rather than Unknown.
            if (extension.Length == 0)
            {
                return MtFileTypes.None;
            }

            return GetFileTypeFromExtension(extension);
        }

        public static MtFileTypes GetFileTypeFromExtension(string extension)
        {
            // Only one leading dot is removed, so the method accepts both ".png" and "png".
            if (extension.StartsWith("."))
            {
                extension = extension.Substring(1);
            }

            MtFileTypes fileType;

            // Any extension absent from the table, including one that still starts with a dot
            // after stripping, falls back to Unknown.
            if (!ExtensionToFileTypeLookup.TryGetValue(extension, out fileType))
            {
                fileType = MtFileTypes.Unknown;
            }

            return fileType;
        }

        public static MtFileTypes GetFileType(string projectPath)
        {
            // Only a trailing forward slash marks a folder; "art/models/" gives Folder, while a
            // path ending in a backslash goes through extension matching instead.
            if (projectPath.EndsWith("/"))
            {
                return MtFileTypes.Folder;
            }

            return MtFileTypesUtil.GetFileTypeFromFileName(projectPath);
        }

        /// <summary>
        /// Keys are compared ignoring case, so "JPG" and "jpg" hit the same entry. Several model
        /// exchange formats and zip all share the Fbx type. All callers read this one static
        /// instance.
        /// </summary>
        public static Dictionary<string, MtFileTypes> ExtensionToFileTypeLookup = new Dictionary<string, MtFileTypes>(StringComparer.OrdinalIgnoreCase)
        {
            // 3d model
            { "m3dmodel", MtFileTypes.MtModel },
            { "mtmodel", MtFileTypes.MtModel },

            { "mtmat", MtFileTypes.MtMaterial },
            { "mtmesh", MtFileTypes.MtMesh },
            { "mtimage", MtFileTypes.MtImage },
            { "mtanim", MtFileTypes.MtAnimation },

            { "fbx", MtFileTypes.Fbx },
            { "obj", MtFileTypes.Fbx },
            { "dxf", MtFileTypes.Fbx },
            { "dae", MtFileTypes.Fbx },
            { "zip", MtFileTypes.Fbx },

            { "abscene", MtFileTypes.AbScene },
            { "teak", MtFileTypes.TeakScript },
            { "model", MtFileTypes.AbModel },
            { "abmodel", MtFileTypes.AbModel },
            { "unity3d", MtFileTypes.AbModel },
            { "abinfo", MtFileTypes.AbModelInfo },
            { "effect", MtFileTypes.ParticleEffect },
            { "abimage", MtFileTypes.AbImage },
            { "absound", MtFileTypes.AbSound },

            { "jpeg", MtFileTypes.Image },
            { "jpg", MtFileTypes.Image },
            { "png", MtFileTypes.Image },

            { "wav", MtFileTypes.Audio },
            { "mp3", MtFileTypes.Audio },
            { "ogg", MtFileTypes.Audio },

            { "mp4", MtFileTypes.Video },
            { "avi", MtFileTypes.Video },
            { "ogv", MtFileTypes.Video },
            { "m4v", MtFileTypes.Video },
            { "mov", MtFileTypes.Video },
            { "mpg", MtFileTypes.Video },
            { "mpeg", MtFileTypes.Video },
            { "webm", MtFileTypes.Video },
            { "wmv", MtFileTypes.Video },

            // Vs Templates
            { "mttemplate", MtFileTypes.VsTemplate },
            { "mtclass", MtFileTypes.VsClass },

            // lesson
            { "lesson", MtFileTypes.Lesson },
            { "pub", MtFileTypes.PublishedLesson },
            { "exl", MtFileTypes.ExplorerLesson },
            { "exp", MtFileTypes.ExplorerPublish },

            // doc types
            { "csv", MtFileTypes.CSV },
            { "txt", MtFileTypes.Text },

            // unity types
            { "unitypackage", MtFileTypes.UnityPackage },
            { "assets" , MtFileTypes.SharedAssets },
            { "mtsbd", MtFileTypes.ElvaZoDefinition },
            { "mtsb", MtFileTypes.ElvaZo },
        };
    }

    /// <summary>
    /// Members have implicit values counting up from Unknown at zero, so inserting one shifts the
    /// numbers of all later members. Folder and None come from the helper methods rather than the
    /// table, and some members have no extension in the table at all.
    /// </summary>
    public enum MtFileTypes
    {
        Unknown,
        None,
        Folder,

        Fbx,
        Image,
        Audio,

        // New 3d model format
        MtModel,
        MtMaterial,
        MtAnimation,
        MtImage,
        MtMesh,

        ParticleEffect,

        // Unity types
        AbModelInfo,
        AbModel,
        AbScene,
        AbImage,
        AbSound,
        UnityPackage,
        UnityScene,
        UnityModel,

        // Viz studio types
        VsTemplate,
        VsClass,

        // Z-Tree
        Lesson,
        State,
        PublishedLesson,
        TeakScript,

        // Misc cloud interactions
        ExplorerLesson,
        ExplorerPublish,

        Video,
        Text,
        CSV,

        MtMeta,

        SharedAssets,

        // Skybox
        ElvaZoDefinition,
        ElvaZo,
    }
}
