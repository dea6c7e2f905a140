/*
 * Maps a project folder on local disk to Guid-keyed file-system entries, keeping an XML ".mtmeta"
 * sidecar beside each scanned file and inside each scanned folder. Initialize must run before any
 * scan: FindAllEntriesAsync walks the tree, deletes sidecars whose target is gone, reads or
 * creates each entry's meta, gives a fresh Guid to one of any two entries sharing a key, then
 * relinks model textures. The scan refills _inputTable (asset and sub-asset key to data file) and
 * _entries, which lookups and export read afterwards. Reads, writes, moves and deletes turn
 * project paths into absolute ones by prefixing ProjectRoot, and each is an enumerator that a
 * caller drives like a coroutine.
 */
#define MTDEBUG

using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ModestTree;
using ModestTree.Util;
using ModestTree.Util.Debugging;
using Zenject;

namespace ModestTree.Mellevo
{
	public partial class LocalFileIo : IFileIo, IInitializable
	{
		/// <summary>
		/// Appended to the full path of the data file, so "a/b.png" gets "a/b.png.mtmeta"; for a
		/// folder the standardized path ends in "/", so its sidecar is a file named ".mtmeta"
		/// inside that folder.
		/// </summary>
		public const string MetadataExtension = ".mtmeta";

		readonly SerializationManager _serializationManager;

        /// <summary>
        /// Maps every asset key and every sub-asset key to the data file on disk; it is cleared at
        /// the start of each scan and refilled as entries are created.
        /// </summary>
        readonly Dictionary<Guid, FileInfo> _inputTable;

		/// <summary>
		/// Both sets compare names case-insensitively; an ignored folder is neither listed nor
		/// descended into.
		/// </summary>
		readonly HashSet<string> _ignoreFolders;
		readonly HashSet<string> _ignoreFiles;

		/// <summary>
		/// Set once by Initialize; a second Initialize or a scan before it fails its assert.
		/// </summary>
		bool _hasInitialized;
		/// <summary>
		/// Holds the result of the last scan; it stays null until FindAllEntriesAsync has run, and
		/// export iterates it.
		/// </summary>
		FileSystemEntry[] _entries;
		[Inject]
		public LocalFileIo(SerializationManager serializationManager)
		{
            _inputTable = new Dictionary<Guid, FileInfo>();

			_ignoreFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			_ignoreFolders.Add(".svn");
			_ignoreFolders.Add(".git");

			_ignoreFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			_ignoreFiles.Add(".gitattributes");
			_ignoreFiles.Add(".gitignore");

			_serializationManager = serializationManager;

			Log.Info("Started LocalFileIo with project root '{0}'", ProjectRoot);
		}

        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Yields once with the URL, so a single MoveNext produces the result.
        /// </summary>
        public IEnumerator<string> GetUrlAsync(FileSystemEntry entry)
        {
            yield return this.GetUrl(entry);
        }

        public string GetUrl(FileSystemEntry entry)
        {
            return "file:///" + Path.GetFullPath(Path.Combine(this.ProjectRoot, entry.ProjectPath)).Replace("\\", "/");
        }

        /// <summary>
        /// Yields nothing, so the caller's enumerator ends without any value.
        /// </summary>
        public IEnumerator<DateTime?> GetLastModifiedTime(Guid assetKey)
        {
            yield break;
        }

        public string StandardizeAbsolutePath(string path, bool isFolder)
        {
            // Giving folders a trailing slash keeps project paths of folders distinct from files
            // and puts the folder sidecar inside the folder.
            path = Path.GetFullPath(path).Replace("\\", "/");

            if (isFolder && !path.EndsWith("/"))
            {
                path += "/";
            }
            return path;
        }

        public string GetProjectPath(string absolutePath)
        {
            // The prefix test ignores case, and the project path is whatever follows the root:
            // "C:/proj/Art/a.png" under "C:/proj/" gives "Art/a.png".
            Assert.That(absolutePath.CaseInsensitiveStartsWith(ProjectRoot), "{0} is not in Project Data Folder {1}", absolutePath, ProjectRoot);
            return absolutePath.Substring(this.ProjectRoot.Length);
        }

        public string GetAbsolutePath(string projectPath)
        {
            // Plain concatenation with no normalization, so it only inverts GetProjectPath when
            // ProjectRoot ends with a separator and the project path starts without one.
            return this.ProjectRoot + projectPath;
        }

		public void Initialize()
		{
			Assert.That(!_hasInitialized);

			// Creates the root on first use so the later scan has a directory to enumerate.
			if (!Directory.Exists(ProjectRoot))
			{
                Directory.CreateDirectory(ProjectRoot);
			}

			_hasInitialized = true;
		}

		public IEnumerator<FileSystemEntry[]> FindAllEntriesAsync()
		{
            yield return this.FindAllMetadataInternal();
        }

        public IEnumerator<AssetBundle> ReadAssetBundleAsync(FileSystemEntry entry)
        {
            string path = this.GetAbsolutePath(entry.ProjectPath);
			
            AssetBundleCreateRequest request = AssetBundle.LoadFromFileAsync(path);

            // Yields null each frame while loading; the caller must keep advancing until a
            // non-null bundle arrives.
            while (!request.isDone)
            {
                yield return null;
            }

            yield return request.assetBundle;
        }

        public IEnumerator<WWW> ReadAssetAsync(FileSystemEntry entry)
        {
            string path = this.GetAbsolutePath(entry.ProjectPath).EscapeUrl();

            // Pump is advanced until it reports false, then the resulting WWW is waited on until
            // done before being yielded.
            var transfer = FileSystemHelper.DownloadAssetBundle("file:///" + path, 0, false);

            while(transfer.Pump())
            {
                yield return null;
            }

            while(transfer.Current != null && !transfer.Current.isDone)
            {
                yield return null;
            }

            yield return transfer.Current;
        }


		public IEnumerator<byte[]> ReadAsync(FileSystemEntry entry)
		{
            string absPath = this.GetAbsolutePath(entry.ProjectPath);

			// FileShare.ReadWrite lets the file be opened even while another process holds it open
			// for writing.
			using (FileStream fs = new FileStream(absPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
                // Convert.ToInt32 throws OverflowException for files longer than int.MaxValue
                // bytes.
                int bufferSize = Convert.ToInt32(fs.Length);

                byte[] bytes = new byte[bufferSize];

				fs.Read(bytes, 0, bufferSize);

                yield return bytes;
			}
		}

		public IEnumerator<string> ReadTextAsync(FileSystemEntry entry)
		{
            string absPath = this.GetAbsolutePath(entry.ProjectPath);

			// StreamReader decodes as UTF-8, and by default it also honours a byte-order mark at
			// the start of the file.
			using (FileStream fs = new FileStream(absPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			using(BufferedStream bs = new BufferedStream(fs))
			using (StreamReader reader = new StreamReader(bs, System.Text.Encoding.UTF8))
			{
                yield return reader.ReadToEnd();
			}
		}

        public IEnumerator<FileSystemEntry> CreateFolder(string projectPath)
        {
            var absPath = this.GetAbsolutePath(projectPath);

            // CreateDirectory does nothing if the folder exists; the entry then reuses its sidecar
            // or writes one with a new Guid.
            Directory.CreateDirectory(absPath);

            yield return this.CreateFileSystemEntry(absPath, false);
        }

		/// <summary>
		/// Overwrites the data file; when meta is null the existing sidecar is reused, or a new one
		/// with a new Guid is created by CreateFileSystemEntry.
		/// </summary>
		public IEnumerator<FileSystemEntry> WriteAsync(FileSystemEntry entry, byte[] value, byte[] meta = null)
		{
			Assert.That(entry.FileType != MtFileTypes.Folder);

			var parentFolderAbsPath = this.GetAbsolutePath(entry.ParentFolderPath);

			if (!Directory.Exists(parentFolderAbsPath))
			{
                Directory.CreateDirectory(parentFolderAbsPath);
			}

			var absPath = this.GetAbsolutePath(entry.ProjectPath);

            File.WriteAllBytes(absPath, value);

			if (meta != null)
			{
                File.WriteAllBytes(absPath + LocalFileIo.MetadataExtension, meta);
			}

			yield return this.CreateFileSystemEntry(absPath, false);
		}

        public IEnumerator<FileSystemEntry> MoveAsync(FileSystemEntry entry, string newProjectPath)
        {
			string absPath = this.GetAbsolutePath(entry.ProjectPath);
			string newAbsPath = this.GetAbsolutePath(newProjectPath);

			// A folder's sidecar lives inside it and moves with Directory.Move, while a file's
			// sidecar must be moved separately beside it.
			if (entry.FileType == MtFileTypes.Folder)
            {
                Directory.Move(absPath, newAbsPath);
            }
            else
            {
                File.Move(absPath, newAbsPath);
                File.Move(absPath + LocalFileIo.MetadataExtension, newAbsPath + LocalFileIo.MetadataExtension);
			}

            // Only the path changes; the entry keeps its key.
            yield return entry.ChangePath(newProjectPath);
		}

        public IEnumerator DeleteAsync(FileSystemEntry entry)
        {
            string absPath = this.GetAbsolutePath(entry.ProjectPath);

            // For a folder this targets the ".mtmeta" inside it, which the recursive delete would
            // also remove; File.Delete does not throw when the file is absent.
            File.Delete(absPath + LocalFileIo.MetadataExtension);

            if (entry.FileType == MtFileTypes.Folder)
            {
                Directory.Delete(absPath, true);
            }
            else
            {
                File.Delete(absPath);
            }

            yield break;
        }

        FileSystemEntry[] FindAllMetadataInternal()
        {
			Assert.That(_hasInitialized);

			DirectoryInfo rootInfo = new DirectoryInfo(ProjectRoot);

            List<FileSystemInfo> fileinfoes = new List<FileSystemInfo>();
            // Collected depth-first: each subfolder is added and fully walked before the files of
            // the current folder, and this order decides which duplicate is met first.
            this.GetFileSystemInfoes(rootInfo, fileinfoes);

			Dictionary<Guid, FileSystemEntry> foundFiles = new Dictionary<Guid, FileSystemEntry>();

			// Cleared so keys of files removed since the last scan do not survive; entry creation
			// repopulates it.
			this._inputTable.Clear();

            foreach (FileSystemInfo fileinfo in fileinfoes)
            {
                // Sidecars never become entries; they are only checked and deleted if their target
                // is gone.
                if (fileinfo.Extension.CaseInsensitiveEquals(LocalFileIo.MetadataExtension))
				{
                    string origFilePath = Path.Combine(Path.GetDirectoryName(fileinfo.FullName), Path.GetFileNameWithoutExtension(fileinfo.FullName));
                    // A name of only ".mtmeta" is a folder sidecar: its directory name plus an
                    // empty file name gives the folder itself, so it is kept while that folder
                    // exists.
                    if (string.IsNullOrEmpty(Path.GetFileNameWithoutExtension(fileinfo.FullName)))
                    {
                        // folder
                        if (!Directory.Exists(origFilePath))
                        {
                            fileinfo.Delete();
                        }
                    }
                    else
                    {
                        // file
                        if (!File.Exists(origFilePath))
                        {
                            fileinfo.Delete();
                        }
                    }
				}
                else
                {
                    var entry = this.CreateFileSystemEntry(fileinfo.FullName, false);

                    // Two entries share a key when a data file was copied together with its
                    // sidecar; one of them must get a new Guid.
                    var e = foundFiles.TryGetValue(entry.Key);

                    if (e == null)
                    {
                        foundFiles.Add(entry.Key, entry);
                    }
                    else if (e.LastModified < entry.LastModified)
                    {
                        entry = this.CreateFileSystemEntry(fileinfo.FullName, true);
                        foundFiles.Add(entry.Key, entry);
                    }
                    else
                    {
                        // The current file is older or equally old, so it takes over the key and
                        // the file found earlier is regenerated with a new Guid and added under
                        // that key.
                        foundFiles[entry.Key] = entry;
                        var absPath = this.GetAbsolutePath(e.ProjectPath);
                        e = this.CreateFileSystemEntry(absPath, true);
                        foundFiles.Add(e.Key, e);
                    }
                }
			}

            // Runs after every sidecar has been read or created, so texture files found next to
            // models already have image metas.
            this.UpdateExternalTextureLinks();

            // Entries come out in dictionary order, which is not sorted by path.
            this._entries = foundFiles.Values.ToArray();
            return this._entries;
        }

        void GetFileSystemInfoes(DirectoryInfo rootInfo, List<FileSystemInfo> fileinfoes)
        {
            foreach (DirectoryInfo subDir in rootInfo.GetDirectories("*", SearchOption.TopDirectoryOnly))
            {
                if (!this._ignoreFolders.Contains(subDir.Name))
                {
                    fileinfoes.Add(subDir);
                    this.GetFileSystemInfoes(subDir, fileinfoes);
                }
            }

            foreach (FileInfo file in rootInfo.GetFiles("*", SearchOption.TopDirectoryOnly))
            {
                if (!this._ignoreFiles.Contains(file.Name))
                {
                    fileinfoes.Add(file);
                }
            }
        }

        FileSystemEntry CreateFileSystemEntry(string absolutePath, bool forceRecreate)
        {
            // Folder versus file is decided by what exists on disk now, not by any type the caller
            // knew.
            if (Directory.Exists(absolutePath))
            {
                return this.CreateMtMetaForFolder(absolutePath, forceRecreate);
            }

            return this.CreateMtMetaForFile(absolutePath, forceRecreate);

        }

		FileSystemEntry CreateMtMetaForFolder(string absolutePath, bool forceRecreate)
		{
			absolutePath = this.StandardizeAbsolutePath(absolutePath, true);

            DirectoryInfo fileInfo = new DirectoryInfo(absolutePath);

			string projectPath = this.GetProjectPath(absolutePath);
            DateTime lastModified = fileInfo.LastWriteTimeUtc;
            // Folders always report a size of zero.
            long fileSize = 0;

            FileMetaBase meta = null;
            if (!forceRecreate)
            {
                meta = this.ReadMeta(absolutePath, MtFileTypes.Folder);
            }

            if (meta == null)
            {
                // The trailing slash is trimmed first so the name is the last segment:
                // "C:/proj/Art/" gives "Art".
                meta = FileMetaUtil.GetMetaType(Guid.NewGuid(), MtFileTypes.Folder, Path.GetFileName(absolutePath.TrimEnd('/')));
                this.WriteMeta(absolutePath + LocalFileIo.MetadataExtension, meta);
            }

            return new FileSystemEntry(meta.Asset, null, MtFileTypes.Folder, projectPath, lastModified, fileSize);
        }

		FileSystemEntry CreateMtMetaForFile(string absolutePath, bool forceRecreate)
		{
			absolutePath = this.StandardizeAbsolutePath(absolutePath, false);

			string projectPath = this.GetProjectPath(absolutePath);

            DateTime fileLastModified = File.GetLastWriteTimeUtc(absolutePath);

            // The type chosen here decides which meta class ReadMeta deserializes the sidecar as.
            MtFileTypes fileType = MtFileTypesUtil.GetFileType(projectPath);

            FileInfo fileInfo = new FileInfo(absolutePath);

			FileMetaBase meta = null;
			if (!forceRecreate)
			{
                meta = this.ReadMeta(absolutePath, fileType);
			}

			if (meta == null)
			{
				meta = FileMetaUtil.GetMetaType(Guid.NewGuid(), fileType, Path.GetFileName(absolutePath));
				this._inputTable[meta.Asset] = fileInfo;
                this.WriteMeta(absolutePath + LocalFileIo.MetadataExtension, meta);
			}
            else
            {
                this._inputTable[meta.Asset] = fileInfo;
                // The meta's time is the sidecar's write time; when the data file is newer the
                // sidecar is rewritten so its timestamp is no longer older.
                meta.LastModifiedTime = File.GetLastWriteTimeUtc(absolutePath + LocalFileIo.MetadataExtension);
                if (meta.LastModifiedTime < fileLastModified)
                {
                    this.WriteMeta(absolutePath + LocalFileIo.MetadataExtension, meta);
                }
            }

            // Sub-asset keys point at the same data file, so a lookup by any of them finds it.
            foreach (Guid subEntryKey in meta.SubAssets.Keys)
            {
                this._inputTable[subEntryKey] = fileInfo;
            }

			// Unlike the meta, the entry carries the data file's own write time and byte length.
			return new FileSystemEntry(meta.Asset, null, fileType, projectPath, fileLastModified, fileInfo.Length);
		}

		//Search for any fbx, zip or dae whose meta file was not updated to link with any external texture
        // Should be called in FindAllMetadataInternal with Model Extensions
        void UpdateExternalTextureLinks()
        {
            DirectoryInfo rootInfo = new DirectoryInfo(ProjectRoot);

            List<FileInfo> fileInfoes = new List<FileInfo>();

            fileInfoes.AddRange(rootInfo.GetFiles("*.fbx", SearchOption.AllDirectories));
            fileInfoes.AddRange(rootInfo.GetFiles("*.zip", SearchOption.AllDirectories));
            fileInfoes.AddRange(rootInfo.GetFiles("*.dae", SearchOption.AllDirectories));

            foreach (FileInfo fileInfo in fileInfoes)
            {
                this.UpdateModelMeta(fileInfo);
            }
        }

        void UpdateModelMeta(FileInfo fileInfo)
        {
            // The sidecar is read as an Fbx meta whatever the model's extension; no sidecar, or
            // one that does not come back as FbxFileMeta, leaves the model untouched.
            FbxFileMeta meta = ReadMeta(fileInfo.FullName, MtFileTypes.Fbx) as FbxFileMeta;

            if (meta == null)
            {
                return;
            }

            bool hasUpdatedMeta = false;

            Dictionary<string, List<string>> extTexturesMap = new Dictionary<string, List<string>>();

			//form from TextureFileName -> TextureAssetGuid
			//      ModelMeta.ExternalTextures -> ModelMeta.ExternalTexturesMap 
			foreach (string[] extTexs in meta.ExternalTextures.Select(x=>x.Split('|')))
			{
				string textureFileName = extTexs[0];
				string materialFileName = extTexs[1];

				if (!extTexturesMap.ContainsKey(textureFileName))
				{
					extTexturesMap[textureFileName] = new List<string>();
				}
				extTexturesMap[textureFileName].Add(materialFileName);
			}

            foreach (var pair in extTexturesMap)
            {
                bool hasExtTextureInMeta = meta.ExternalTexturesMap.ContainsKey(pair.Key);

                bool isTextureFileExist = false;
                Guid extTextureKey = Guid.Empty;

                // search texture files which match the input filename
                // first in the same folder
                // second in folder name 'Textures'
                // third 'Texture'

                List<string> searchDirs = new List<string>();
                // Candidates are tried in order; for "Art/chair.fbx" and "wood.png" the first is
                // "Art/chair.fbx/wood.png", before the three folders listed above.
                searchDirs.Add(PathUtil.Combine(fileInfo.Directory.FullName, fileInfo.Name, pair.Key));
                searchDirs.Add(PathUtil.Combine(fileInfo.Directory.FullName, pair.Key));
                searchDirs.Add(PathUtil.Combine(fileInfo.Directory.FullName, "Textures", pair.Key));
                searchDirs.Add(PathUtil.Combine(fileInfo.Directory.FullName, "Texture", pair.Key));

                foreach(string searchDir in searchDirs)
                {
                    FileInfo fileInfoInSearchDir = new FileInfo(searchDir);
                    if (fileInfoInSearchDir.Exists)
                    {
                        // A candidate only counts if its sidecar reads back as a raw image meta;
                        // the first such match supplies the texture key and stops the search.
                        RawImageFileMeta imageMeta = ReadMeta(fileInfoInSearchDir.FullName, MtFileTypes.Image) as RawImageFileMeta;
                        if (imageMeta != null)
                        {
                            isTextureFileExist = true;
                            extTextureKey = imageMeta.Asset;

                            foreach (var textureFileMetaPair in imageMeta.TextureFileMetas)
                            {
                                // Every texture meta of the matched image is flagged for texture
                                // use and its sidecar rewritten, whether or not the model's links
                                // change below.
                                textureFileMetaPair.Value.UseForTexture = true;
                            }
                            //NOTE: must update the meta file for the matched target file
                            WriteMeta(fileInfoInSearchDir.FullName + MetadataExtension, imageMeta);

                            break;
                        }
                    }
                }

                // Four cases follow: not found and not linked does nothing, found but not linked
                // adds a link, linked but not found removes it, and found and linked relinks only
                // when the Guid differs.
                if (!isTextureFileExist && !hasExtTextureInMeta)
                {
                    continue;
                }
                else if (isTextureFileExist && !hasExtTextureInMeta)
                {
                    hasUpdatedMeta = true;
                    
                    // update model meta
                    meta.ExternalTexturesMap.Add(pair.Key, extTextureKey);
                    meta.LastModifiedTime = DateTime.UtcNow;
                    
                    // update material meta
                    foreach (string materialFileName in pair.Value)
                    {
                        // Material metas are keyed by the material name plus ".mtmat"; names with
                        // no matching meta are skipped.
                        var materialMeta = meta.MaterialFileMetas.TryGetValue(materialFileName + ".mtmat");
                        if (materialMeta != null)
                        {
                            materialMeta.RequiredAssets.Add(extTextureKey);
                            materialMeta.LastModifiedTime = DateTime.UtcNow;
                        }
                    }
                }
                else if (!isTextureFileExist && hasExtTextureInMeta)
                {
                    hasUpdatedMeta = true;

                    // update model meta
                    Guid textureKey = meta.ExternalTexturesMap[pair.Key];
                    meta.ExternalTexturesMap.Remove(pair.Key);
                    meta.LastModifiedTime = DateTime.UtcNow;

                    // update material meta
                    foreach (string materialFileName in pair.Value)
                    {
                        var materialMeta = meta.MaterialFileMetas.TryGetValue(materialFileName + ".mtmat");
                        if (materialMeta != null)
                        {
                            materialMeta.RequiredAssets.Remove(textureKey);
                            materialMeta.LastModifiedTime = DateTime.UtcNow;
                        }
                    }
                }
                else if (isTextureFileExist && hasExtTextureInMeta)
                {
                    // The key already linked is compared with the key just found; a renamed or
                    // regenerated texture gives a different Guid and moves every material to the
                    // new one.
                    Guid textureKey = meta.ExternalTexturesMap[pair.Key];
                    if (textureKey != extTextureKey)
                    {
                        hasUpdatedMeta = true;

                        // update model meta
                        meta.ExternalTexturesMap[pair.Key] = extTextureKey;
                        meta.LastModifiedTime = DateTime.UtcNow;

                        // update material meta
                        foreach (string materialFileName in pair.Value)
                        {
                            var materialMeta = meta.MaterialFileMetas.TryGetValue(materialFileName + ".mtmat");
                            if (materialMeta != null)
                            {
                                materialMeta.RequiredAssets.Remove(textureKey);

                                materialMeta.RequiredAssets.Add(extTextureKey);
                                materialMeta.LastModifiedTime = DateTime.UtcNow;
                            }
                        }
                    }
                }
            }

            // The model sidecar is written once, after all textures, and only when some link
            // changed.
            if (hasUpdatedMeta)
            {
                WriteMeta(fileInfo.FullName + MetadataExtension, meta);
            }
        }

        /// <summary>
        /// Returns null when the data path has no sidecar, which callers treat as "create a new
        /// meta".
        /// </summary>
        FileMetaBase ReadMeta(string absPath, MtFileTypes metadataFileType)
		{
            string mtmetaFilePath = absPath + LocalFileIo.MetadataExtension;

			if (!File.Exists(mtmetaFilePath))
			{
				return null;
            }

            FileMetaBase meta;
            string mtmetaText = File.ReadAllText(mtmetaFilePath);
            try
			{
                // Types without a dedicated case, folders included, are read as DefaultFileMeta.
                switch (metadataFileType)
                {
                    case MtFileTypes.Fbx:
                        {
                            meta = this._serializationManager.DeserializeFromXml<FbxFileMeta>(mtmetaText);
                            break;
                        }
                    case MtFileTypes.Image:
                        {
                            meta = this._serializationManager.DeserializeFromXml<RawImageFileMeta>(mtmetaText);
                            break;
                        }
                    case MtFileTypes.MtImage:
                        {
                            meta = this._serializationManager.DeserializeFromXml<MtImageFileMeta>(mtmetaText);
                            break;
                        }
                    case MtFileTypes.Model:
                        {
                            meta = this._serializationManager.DeserializeFromXml<MtModelFileMeta>(mtmetaText);
                            break;
                        }
                    default:
                        {
                            meta = this._serializationManager.DeserializeFromXml<DefaultFileMeta>(mtmetaText);
                            break;
                        }
                }

                // The time comes from the sidecar file, not from a value stored in the XML.
                meta.LastModifiedTime = File.GetLastWriteTimeUtc(mtmetaFilePath);

				// A meta flagged ForceUpdate is written straight back; WriteMeta clears the flag
				// so the next read does not repeat it.
				if (meta.ForceUpdate)
				{
                    this.WriteMeta(mtmetaFilePath, meta);
				}

            }
			catch(Exception e)
			{
				// Try deserializing as a default asset - is probably enough to get the ID
				try 
				{
                    // When the typed read fails, a default meta is tried for the id, and the
                    // sidecar is rewritten in that default form.
                    meta = this._serializationManager.DeserializeFromXml<DefaultFileMeta>(mtmetaText);
                    this.WriteMeta(mtmetaFilePath, meta);
                    return meta;
                }
				catch
				{
                    try
                    {
                        // Load as old format
                        var assetId = new Guid(mtmetaText);

                        // The old format is a sidecar holding only a Guid string; that Guid
                        // becomes the asset key of a fresh meta, which is written back as XML.
                        Log.Info("Found '{0}' is old mtmeta format, convert to new mtmeta format.".Fmt(mtmetaFilePath));

                        if (metadataFileType == MtFileTypes.Folder)
                        {
                            this.GetProjectPath(this.StandardizeAbsolutePath(absPath, true));
                            meta = FileMetaUtil.GetMetaType(assetId, metadataFileType, Path.GetFileName(absPath.TrimEnd('/')));
                        }
                        else
                        {
                            meta = FileMetaUtil.GetMetaType(assetId, metadataFileType, Path.GetFileName(absPath));
                        }

                        this.WriteMeta(mtmetaFilePath, meta);
                        return meta;
                    }
                    catch
                    {
                        // For folders an unreadable sidecar yields null so the caller creates one
                        // with a new Guid; for files the first error's message is rethrown.
                        if (metadataFileType == MtFileTypes.Folder)
                        {
                            return null;
                        }

                        throw Assert.CreateException("LocalFileIo: error reading '{0}' with message '{1}'".Fmt(mtmetaFilePath, e.GetFullMessage()));
                    }
				}
            }

			return meta;
        }

		void WriteMeta(string metadataAbsPath, FileMetaBase metaInfo)
		{
			try
			{
                // Cleared before serializing so the written sidecar does not carry the flag.
                metaInfo.ForceUpdate = false;

				var outputString = _serializationManager.SerializeToXml("MetaInfo", metaInfo).ToString();

                File.WriteAllText(metadataAbsPath, outputString, System.Text.Encoding.UTF8);

			}
			catch(Exception e)
			{
				// Failures are logged rather than thrown, so the caller continues with the meta it
				// holds in memory.
				Log.ErrorException("LocalFileIo: Error writing '{0}'".Fmt(metadataAbsPath), e);
			}
		}

        FileInfo GetMetaFileInfo(Guid guid)
		{
            // Valid only for keys registered by the last scan; it returns the data file's path
            // with the sidecar suffix.
            Assert.That(this._inputTable.ContainsKey(guid), "Could not find key '{0}' in file system", guid);

			return new FileInfo(this._inputTable[guid].FullName + LocalFileIo.MetadataExtension);
		}

		T BuildOutput<T>(Guid outputEntry)
		{
            throw Assert.CreateException("DEVTRACE");
		}

		public IEnumerator<WWW> BuildAssetAsync(Guid entry)
		{
            throw Assert.CreateException("DEVTRACE");
		}

		public IEnumerator<T> BuildObjectAsync<T>(Guid entry, params object[] args)
		{
            throw Assert.CreateException("DEVTRACE");
		}

		public Dictionary<FileSystemEntry, FileInfo> ExportAll(TargetPlatform targetPlatform)
		{
            // A null id means every key in _inputTable, sub-asset keys included.
            return this.ExportAllInternal(null, targetPlatform);
        }

        public Dictionary<FileSystemEntry, FileInfo> Export(Guid assetId, TargetPlatform targetPlatform)
        {
            return this.ExportAllInternal(assetId, targetPlatform);
        }

        Dictionary<FileSystemEntry, FileInfo> ExportAllInternal(Guid? assetId, TargetPlatform targetPlatform)
        {
            var exportAssets = new Dictionary<FileSystemEntry, FileInfo>();

            // Export all entries first
            if (assetId.HasValue)
            {
                this.ExportInternal(assetId.Value, targetPlatform, exportAssets);
            }
            else
            {
                foreach (var key in _inputTable.Keys)
                {
                    this.ExportInternal(key, targetPlatform, exportAssets);
                }
            }

            // May need to export a dll or teak file as well
            foreach (var entry in this._entries)
            {
                if (!entry.IsFolder)
                {
                    // Assume assets were compiled for the current platform, so don't compile here
                    var ext = Path.GetExtension(entry.ProjectPath);

                    if (ext.CaseInsensitiveEquals(".dll") || ext.CaseInsensitiveEquals(".teak"))
                    {
                        // Not using normal export due to special handling of unaltered dlls

                        // Since we do not know the build platform for unaltered entries, simply use their key
                        var exportProjectPath = (entry.Key.ToString() + ext);
                        var exportEntry = new FileSystemEntry(entry.Key, null, entry.FileType, exportProjectPath, entry.LastModified, entry.FileSize);
						// The source file comes from _inputTable, which the scan filled for every
						// file entry including these.
						exportAssets.Add(exportEntry, this._inputTable[entry.Key]);
                    }
                }
            }

            return exportAssets;
		}

        void ExportInternal(
            Guid assetId, TargetPlatform targetPlatform, Dictionary<FileSystemEntry, FileInfo> exportAssets)
		{
            throw Assert.CreateException("DEVTRACE");
        }
	}
}
