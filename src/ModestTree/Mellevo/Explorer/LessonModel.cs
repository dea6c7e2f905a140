/*
 * Builds the list of lessons a project offers, as LessonModel records, from the project's cached
 * file manifest, and declares the UI-tagged LessonView that a lesson row binds to. The helper
 * keeps only the FileManifestCache it is given. GenerateLessonModelsForProject awaits the
 * manifest, picks the listable lesson entries, optionally narrows them by language, and returns
 * them sorted by name.
 */
using System.Threading.Tasks;
using ModestTree.Mellevo;
using ModestTree.Dalrelor;
using ModestTree.Util;
using ModestTree;
using UnityEngine.UI;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace ModestTree.Mellevo.Explorer
{
    public class LessonsHelper
    {
        private readonly FileManifestCache _fileManifestCache;
        public LessonsHelper(FileManifestCache fileManifestCache)
        {
            _fileManifestCache = fileManifestCache;
        }

        public class LessonModel
        {
            public string Path;
            public string Name;
            public System.Guid Key;
            public bool IsSupported = true;
        }

        public async Task<List<LessonModel>> GenerateLessonModelsForProject(string projectPath, string language = null)
        {
            var lessonModels = new List<LessonModel>();
            var fileManifest = await _fileManifestCache.Lookup(projectPath);
            // With no cached manifest for projectPath, the result is an empty list, never null.
            if (fileManifest == null)
            {
                return lessonModels;
            }

            IEnumerable<FileManifestEntry> results;
            results = fileManifest.FindListableEntriesByType(MtFileTypes.Lesson);

            // The language filter is used only if at least one entry matches it
            // case-insensitively. Asking for a language that no lesson has keeps every lesson
            // rather than returning none.
            if (!string.IsNullOrEmpty(language))
            {
                var languageQuery = results.Where(cur => cur.Language.CaseInsensitiveEquals(language));
                if (languageQuery.Any())
                {
                    results = languageQuery;
                }
            }

            // LINQ OrderBy is stable, so this order by source path and then language is kept among
            // lessons whose names tie in the final sort by Name.
            foreach (var entry in results.OrderBy(cur => fileManifest.FindSource(cur.Source).ProjectPath).ThenBy(cur => cur.Language))
            {
                // Only entries with no LocalPath become lessons; every other entry is skipped.
                if (string.IsNullOrEmpty(entry.LocalPath))
                {
                    var resolvedEntry = fileManifest.ResolveEntry(entry);
                    var model = new LessonModel();
                    var path = fileManifest.FindSource(entry.Source).ProjectPath;
                    model.Path = path;
                    // A source path such as Course/Intro.lesson gives the name Intro, taken after
                    // PathUtil.NormalizePath.
                    model.Name = Path.GetFileNameWithoutExtension(PathUtil.NormalizePath(path));
                    model.Key = entry.Source;
                    // IsSupported defaults to true but is always overwritten here with whether the
                    // resolved entry is valid.
                    model.IsSupported = resolvedEntry.IsValid;
                    lessonModels.Add(model);
                }
            }

            return lessonModels.OrderBy(x => x.Name, new NaturalOrderStringComparer()).ToList();
        }

        public class LessonView
        {
            [UiTagRoot]
            public IMgControl RootPanel { get; set; }

            [UiTagRegistry]
            public IUiRegistry Registry { get; private set; }

            [UiTag("txt_label")]
            public IMgText LessonName { get; private set; }

            [UiTag("Outline")]
            public IMgImage Outline { get; private set; }

            [UiTag("LessonRow")]
            public IMgButton LessonButton { get; private set; }

            [UiTag("SelectedColors")]
            public ColorBlock SelectedColors { get; private set; }
            [UiTag("UnselectedColors")]
            public ColorBlock UnselectedColors { get; private set; }
            /// <summary>
            /// This attribute applies to TextNormalColor; the blank line between them has no
            /// effect.
            /// </summary>
            [UiTag("NormalTextColor")]

            public Color TextNormalColor { get; private set; }
            [UiTag("DisabledTextColor")]
            public Color TextDisabledColor { get; private set; }
        }
    }
}
