/*
 * Describes one listed path as a file or a folder, and derives its shown name, extension and file
 * type from the path string alone.
 */
using UnityEngine;
using ModestTree.Util;
using ModestTree.DorriZa;
using Zenject;
using System.IO;
using ModestTree.Dalrelor;
using UniRx;

namespace ModestTree.Mellevo
{
    public partial class FileBrowserPopup
    {
        public class FileBrowserEntry
        {
            public readonly string ProjectPath;
            public readonly string FileName;
            public readonly bool IsFolder;
            public readonly MtFileTypes FileType;

            public FileBrowserEntry(string projectPath, bool isFolder)
            {
                ProjectPath = projectPath;
                IsFolder = isFolder;

                // Path.GetFileName is used only when the path holds a separator, so a root-level
                // entry such as "notes.txt" keeps FileName equal to ProjectPath.
                var fileNameOnly = true;
                for (int i = 0; i < projectPath.Length; i++)
                {
                    if (PathUtil.IsDirectorySeperator(projectPath[i]))
                    {
                        fileNameOnly = false;
                        break;
                    }
                }

                FileName = fileNameOnly
                    ? projectPath
                    : Path.GetFileName(projectPath);

                // The type comes from the whole path, not only FileName, and is computed for
                // folders as well.
                FileType = MtFileTypesUtil.GetFileTypeFromFileName(ProjectPath);
            }

            public string Extension
            {
                get
                {
                    return Path.GetExtension(ProjectPath);
                }
            }

            public string BaseName
            {
                get
                {
                    // Folders keep any dot in their name, so a folder "v1.2" shows as "v1.2"
                    // rather than "v1".
                    if (IsFolder)
                    {
                        return FileName;
                    }

                    return Path.GetFileNameWithoutExtension(FileName);
                }
            }
        }
    }
}
