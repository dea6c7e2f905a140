/*
 * Classifies files as MtFileTypes values by name, extension or MIME type, using two separate
 * tables. The public ExtensionToFileTypeLookup maps bare extensions case-insensitively. It serves
 * GetFileTypeFromFileName, GetFileTypeFromExtension and the GetFileType string extension method,
 * which adds folder detection. The static constructor builds a list of FileTypeAssociation records
 * and indexes it into two private dictionaries, by MIME type and by dotted extension, which serve
 * the three MIME conversions. Because the tables are separate, one extension can resolve
 * differently by route: ".bmp" is Unknown through GetFileTypeFromExtension but Image through
 * GetMimeTypeFromExtension followed by GetFileTypeFromMimeType.
 */
#pragma warning disable 414
#pragma warning disable 169

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ModestTree.Mellevo
{
    public static class MtFileTypesUtil
    {
        /// <summary>
        /// Used as the lookup key for VsClass, so changing it changes which files classify as
        /// VsClass.
        /// </summary>
        public const string VsTemplateGroupExtension = "mtclass";
        public const string VsSnippetSnippetExtension = "mtsnippet";

        /// <summary>
        /// Keys carry no leading dot and compare ignoring case, so "FBX" and "fbx" both map to
        /// Model. Many extensions share one type, and the table is only read from key to type.
        /// Because this is a public static field, anything added to it at runtime changes every
        /// later GetFileTypeFromExtension call.
        /// </summary>
        public static Dictionary<string, MtFileTypes> ExtensionToFileTypeLookup =
            new Dictionary<string, MtFileTypes>(StringComparer.OrdinalIgnoreCase)
        {
            { "m3dmodel", MtFileTypes.MtModel },
            { "mtmodel", MtFileTypes.MtModel },
            { "mtmat", MtFileTypes.MtMaterial },
            { "mtmesh", MtFileTypes.MtMesh },
            { "mtimage", MtFileTypes.MtImage },
            { "mtanim", MtFileTypes.MtAnimation },

            // Model3d
            { "3d", MtFileTypes.Model },
            { "3ds", MtFileTypes.Model },
            { "3mf", MtFileTypes.Model },
            { "ac", MtFileTypes.Model },
            { "acc", MtFileTypes.Model },
            { "amj", MtFileTypes.Model },
            { "ase", MtFileTypes.Model },
            { "ask", MtFileTypes.Model },
            { "b3d", MtFileTypes.Model },
            { "blend", MtFileTypes.Model },
            { "bvh", MtFileTypes.Model },
            { "csm", MtFileTypes.Model },
            { "cob", MtFileTypes.Model },
            { "dae", MtFileTypes.Model },
            { "dxf", MtFileTypes.Model },
            { "enff", MtFileTypes.Model },
            { "fbx", MtFileTypes.Model },
            { "gltf", MtFileTypes.Model },
            { "glb", MtFileTypes.Model },
            { "hmb", MtFileTypes.Model },
            { "ifc", MtFileTypes.Model },
            { "igs", MtFileTypes.Model },
            { "iges", MtFileTypes.Model },
            { "iqm", MtFileTypes.Model },
            { "jt", MtFileTypes.Model },
            { "irr", MtFileTypes.Model },
            { "lwo", MtFileTypes.Model },
            { "lws", MtFileTypes.Model },
            { "lxo", MtFileTypes.Model },
            { "talsalio", MtFileTypes.Model },
            { "md2", MtFileTypes.Model },
            { "md3", MtFileTypes.Model },
            { "md5mesh", MtFileTypes.Model },
            { "mdc", MtFileTypes.Model },
            { "mdl", MtFileTypes.Model },
            { "mot", MtFileTypes.Model },
            { "ms3d", MtFileTypes.Model },
            { "ndo", MtFileTypes.Model },
            { "nff", MtFileTypes.Model },
            { "obj", MtFileTypes.Model },
            { "off", MtFileTypes.Model },
            { "ogex", MtFileTypes.Model },
            { "ply", MtFileTypes.Model },
            { "pmx", MtFileTypes.Model },
            { "prj", MtFileTypes.Model },
            { "q3o", MtFileTypes.Model },
            { "q3s", MtFileTypes.Model },
            { "scn", MtFileTypes.Model },
            { "sib", MtFileTypes.Model },
            { "smd", MtFileTypes.Model },
            { "stp", MtFileTypes.Model },
            { "step", MtFileTypes.Model },
            { "stl", MtFileTypes.Model },
            { "ter", MtFileTypes.Model },
            { "uc", MtFileTypes.Model },
            { "usd", MtFileTypes.Model },
            { "vta", MtFileTypes.Model },
            { "x3d", MtFileTypes.Model },
            { "xgl", MtFileTypes.Model },
            { "zgl", MtFileTypes.Model },
            { "zip", MtFileTypes.Model },

            { "abscene", MtFileTypes.AbScene },
            { "teakscript", MtFileTypes.TeakScript },
            { "teakassembly", MtFileTypes.TeakAssembly },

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

            { "mttemplate", MtFileTypes.VsTemplate },
            { VsTemplateGroupExtension, MtFileTypes.VsClass },
            { "teakgraph", MtFileTypes.VsGraph },
            { "teaksetup", MtFileTypes.SetupNode },
            { "pub", MtFileTypes.PublishedLesson },
            { "exl", MtFileTypes.ExplorerLesson },
            { "exp", MtFileTypes.ExplorerPublish },
            { "csv", MtFileTypes.CSV },
            { "txt", MtFileTypes.Text },
            { "unitypackage", MtFileTypes.UnityPackage },
            { "assets", MtFileTypes.SharedAssets },

            { "mtsbd", MtFileTypes.ElvaZoDefinition },
            { "mtsb", MtFileTypes.ElvaZo },

            { "partdb", MtFileTypes.PartDb },
            { "statedb", MtFileTypes.StateDb },
            { "xml", MtFileTypes.XML },
            { "mtar", MtFileTypes.MtArObject },
            { "arobject", MtFileTypes.ArObject },
            { "pdfdata", MtFileTypes.PdfData },
            { "workcard", MtFileTypes.Workcard },
            { "mtht", MtFileTypes.MtHitpointTemplate },
            { "abshared", MtFileTypes.AbShared },
        };

        /// <summary>
        /// Source for the two private dictionaries below. Its last entry, with an empty extension
        /// and "application/octet-stream", is the fallback that GetMimeTypeFromExtension indexes
        /// directly, so it must stay present.
        /// </summary>
        static readonly List<FileTypeAssociation> _fileAssociations;

        /// <summary>
        /// Uses the default case-sensitive comparer, so the MIME lookups lowercase their input
        /// first.
        /// </summary>
        static readonly Dictionary<string, FileTypeAssociation> _mimeTypeToFileType;
        /// <summary>
        /// Keys are dotted lowercase extensions such as ".jpeg". The default comparer is
        /// case-sensitive, hence the ToLower in GetMimeTypeFromExtension.
        /// </summary>
        static readonly Dictionary<string, FileTypeAssociation> _extensionToFileType;

        static MtFileTypesUtil()
        {
            // Each association pairs dotted extensions with one MIME type and a file type. This
            // list alone drives the MIME conversions, independent of the lookup table above.
            _fileAssociations = new List<FileTypeAssociation>()
            {
                new FileTypeAssociation(new[] { ".jpg", ".jpeg" }, "image/jpeg", MtFileTypes.Image),
                new FileTypeAssociation(new[] { ".png" }, "image/png", MtFileTypes.Image),
                new FileTypeAssociation(new[] { ".bmp" }, "image/bmp", MtFileTypes.Image),
                new FileTypeAssociation(new[] { ".svg" }, "image/svg+xml", MtFileTypes.Image),
                new FileTypeAssociation(new[] { ".ico" }, "image/vnd.microsoft.icon", MtFileTypes.Image),
                new FileTypeAssociation(new[] { ".opus" }, "audio/opus", MtFileTypes.Audio),
                new FileTypeAssociation(new[] { ".wav" }, "audio/wav", MtFileTypes.Audio),
                new FileTypeAssociation(new[] { ".aac" }, "audio/aac", MtFileTypes.Audio),
                new FileTypeAssociation(new[] { ".mp3" }, "audio/mpeg", MtFileTypes.Audio),
                new FileTypeAssociation(new[] { ".mp4" }, "video/mp4", MtFileTypes.Video),
                new FileTypeAssociation(new[] { ".mpeg" }, "video/mpeg", MtFileTypes.Video),
                new FileTypeAssociation(new[] { ".avi" }, "video/x-msvideo", MtFileTypes.Video),
                new FileTypeAssociation(new[] { ".txt" }, "text/plain", MtFileTypes.Text),
                new FileTypeAssociation(new[] { ".pdf" }, "application/pdf", MtFileTypes.PdfData),
                new FileTypeAssociation(new[] { ".zip" }, "application/zip", MtFileTypes.Model),
                new FileTypeAssociation(new[] { string.Empty }, "application/octet-stream", MtFileTypes.None)
            };

            _mimeTypeToFileType = new Dictionary<string, FileTypeAssociation>();
            _extensionToFileType = new Dictionary<string, FileTypeAssociation>();

            DotNetExtensions.AddRange(
                _mimeTypeToFileType, _fileAssociations.Select(x => new KeyValuePair<string, FileTypeAssociation>(x.MimeType, x)));

            foreach (var a in _fileAssociations)
            {
                foreach (var ext in a.Extensions)
                {
                    // Dictionary.Add throws on a repeated key. An extension listed in two
                    // associations would therefore make this static constructor fail and leave the
                    // class unusable with a TypeInitializationException.
                    _extensionToFileType.Add(ext, a);
                }
            }
        }

        /// <summary>
        /// Extensions include the leading dot, and the first one is preferred, since
        /// GetFileExtensionFromMimeType returns Extensions[0].
        /// </summary>
        class FileTypeAssociation
        {
            public string[] Extensions
            {
                get;
                private set;
            }

            public string MimeType
            {
                get;
                private set;
            }

            public MtFileTypes FileType
            {
                get;
                private set;
            }

            public FileTypeAssociation(
                string[] extensions,
                string mimeType,
                MtFileTypes fileType)
            {
                Extensions = extensions;
                MimeType = mimeType;
                FileType = fileType;
            }
        }

        public static MtFileTypes GetFileTypeFromFileName(string fileName)
        {
            // Path.GetExtension yields the dot plus extension or an empty string, e.g.
            // "a/b/model.FBX" gives ".FBX" and then Model, while "README" gives None. fileName
            // must not be null, because the null that GetExtension returns would fail on Length.
            string ext = Path.GetExtension(fileName);

            // An empty extension covers both names without a dot and names ending in a dot, e.g.
            // "file." gives None.
            if (ext.Length == 0)
            {
                return MtFileTypes.None;
            }

            return GetFileTypeFromExtension(ext);
        }

        /// <summary>
        /// Accepts the extension with or without one leading dot, e.g. ".mtmodel" and "mtmodel"
        /// both give MtModel. A key not in the table gives Unknown, unlike the None returned for
        /// names with no extension.
        /// </summary>
        public static MtFileTypes GetFileTypeFromExtension(string extension)
        {
            if (extension.StartsWith("."))
            {
                extension = extension.Substring(1);
            }

            MtFileTypes fileType;
            if (!ExtensionToFileTypeLookup.TryGetValue(extension, out fileType))
            {
                fileType = MtFileTypes.Unknown;
            }

            return fileType;
        }

        // Like GetFileTypeFromFileName, but also accepts project folder paths
        public static MtFileTypes GetFileType(this string projectPath)
        {
            // Only a trailing forward slash marks a folder; any other path is classified by its
            // extension.
            if (projectPath.EndsWith("/"))
            {
                return MtFileTypes.Folder;
            }

            return GetFileTypeFromFileName(projectPath);
        }

        /// <summary>
        /// The extension must start with a dot and is lowercased, so ".PNG" yields "image/png". An
        /// unmatched one such as ".gif" logs a warning and returns the empty-extension entry's
        /// "application/octet-stream".
        /// </summary>
        public static string GetMimeTypeFromExtension(string extension)
        {
            Assert.That(extension.StartsWith("."));
            FileTypeAssociation formatAssociation;
            if (_extensionToFileType.TryGetValue(extension.ToLower(), out formatAssociation))
            {
                return formatAssociation.MimeType;
            }
            Log.Warn("Cannot determine the file mime type from given extension: '" + extension.ToLower() + "'");
            // Indexes the empty key directly, which resolves only because the fallback association
            // lists string.Empty as its extension.
            return _extensionToFileType[string.Empty].MimeType;
        }

        /// <summary>
        /// Returns the association's first extension, so "image/jpeg" gives ".jpg" and never
        /// ".jpeg". An unknown MIME type logs a warning and returns an empty string, the same value
        /// "application/octet-stream" maps to.
        /// </summary>
        public static string GetFileExtensionFromMimeType(string mimeType)
        {
            FileTypeAssociation formatAssociation;
            if (_mimeTypeToFileType.TryGetValue(mimeType.ToLower(), out formatAssociation))
            {
                Assert.That(formatAssociation.Extensions.Length > 0);
                return formatAssociation.Extensions[0];
            }
            Log.Warn("Cannot determine the file extension from given mime type: '" + mimeType.ToLower() + "'");
            return string.Empty;
        }

        /// <summary>
        /// Lowercases before lookup, so "APPLICATION/ZIP" gives Model. An unknown MIME type logs a
        /// warning and returns None, the same value the octet-stream entry maps to.
        /// </summary>
        public static MtFileTypes GetFileTypeFromMimeType(string mimeType)
        {
            FileTypeAssociation formatAssociation;
            if (_mimeTypeToFileType.TryGetValue(mimeType.ToLower(), out formatAssociation))
            {
                return formatAssociation.FileType;
            }
            Log.Warn("Cannot determine the file format from given mime type '" + mimeType.ToLower() + "'");
            return MtFileTypes.None;
        }
    }
}
