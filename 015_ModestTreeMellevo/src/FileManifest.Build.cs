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
            : this(new List<FileSystemEntry>(), new List<string>(), new Dictionary<Guid, Guid>(), false, null)
        {
        }

        /// <summary>
        /// The entrypoint is the listed entry with the given key; an empty key leaves none.
        /// </summary>
        public void Close(EntryKey entrypoint, bool containsErrors)
        {
            Assert.That(!_isClosed, "this FileManifest has already been closed");
            _entrypoint = _files.Find(x => x.Key == (Guid)entrypoint);
            _containsErrors = containsErrors;
            _isClosed = true;
        }
    }
}
