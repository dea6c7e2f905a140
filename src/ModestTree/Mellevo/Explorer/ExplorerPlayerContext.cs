using System;
using System.IO;
using ModestTree.Mellevo;

namespace ModestTree.Mellevo.Explorer
{
    // In the stand alone we dont have a context menu so this is the answer
    // for the bits of code that need to know the file name of the loaded file
    // this is a dirty hack!
    public class ExplorerPlayerContext
    {
        string _lessonName;

        public string LessonName => _lessonName;


        public void Reinitialize(Guid lessonAssetKey, PublishData publishData, FileManifest projectManifest)
        {
            PopulateLessonName(lessonAssetKey, projectManifest);
        }

        void PopulateLessonName(Guid lessonAssetKey, FileManifest projectManifest)
        {
            // Looks the key up as a manifest entry first, then falls back to treating it as a
            // source key.
            var file = projectManifest.FindEntry((EntryKey)lessonAssetKey);
            var source = projectManifest.FindSource(file) ?? projectManifest.FindSource((SourceKey)lessonAssetKey);
            // Keeps only the file name without its extension; a key that matches neither lookup
            // leaves the source null.
            _lessonName = Path.GetFileNameWithoutExtension(PathUtil.NormalizePath(source.ProjectPathName));
        }
    }
}
