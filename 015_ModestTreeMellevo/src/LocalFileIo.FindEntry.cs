using System;
using System.Collections.Generic;
using System.Linq;

namespace ModestTree.Mellevo
{
    public partial class LocalFileIo
    {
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
