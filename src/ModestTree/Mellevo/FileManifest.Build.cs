using System;
using System.Collections.Generic;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// A manifest that is filled while a build runs and closed once, when the entrypoint and the
    /// error flag are known.
    /// </summary>
    public partial class FileManifest
    {
        protected bool _isClosed;

        public FileManifest()
            : this(new List<FileManifestSource>(), new List<FileManifestEntry>(), EntryKey.Empty, false)
        {
        }

        public void Close(EntryKey entrypoint, bool containsErrors)
        {
            Assert.That(!_isClosed, "this FileManifest has already been closed");
            _entrypoint = entrypoint;
            _containsErrors = containsErrors;
            _isClosed = true;
        }
    }
}
