using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public partial class LocalFileIo
    {
        // The project data folder beside the engine's data folder, as HttpFileSystemInstaller places it.
        public string ProjectRoot
        {
            get { return Path.GetFullPath(Path.Combine(Application.dataPath, "../ProjectData")); }
        }

        // Looks the entry up in the project's metadata, reading it first when no search has run yet;
        // yields null when no entry matches.
        public IEnumerator<FileSystemEntry> FindEntry(Guid key)
        {
            yield return (_entries ?? FindAllMetadataInternal()).FirstOrDefault(x => x.Key == key);
        }

        public IEnumerator<FileSystemEntry> FindEntry(string projectPath)
        {
            yield return (_entries ?? FindAllMetadataInternal()).FirstOrDefault(x => x.ProjectPath.CaseInsensitiveEquals(projectPath));
        }
    }
}
