/*
 * Groups file operations behind virtual methods so a subclass can replace any of them; the base
 * versions call System.IO or PathUtil directly. Methods that write, copy or move first create the
 * target's parent directory, so callers need not prepare folders. Several methods return Task only
 * to share an async signature: they do their work synchronously and hand back a finished task.
 * ConvertFileUrl returns its input and CloseFileUrl does nothing in this base version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace ModestTree
{
    public class FileSystemAccess
    {
        public virtual string ConvertFileUrl(string fileUrl)
        {
            return fileUrl;
        }

        public virtual void CloseFileUrl(string blobUrl)
        {
        }

        public virtual void WriteAllText(
            string fullPath, string text)
        {
            PathUtil.CreateParentDirectory(fullPath);
            PathUtil.WriteAllText(fullPath, text);
        }

        public virtual async Task WriteAllTextAsync(string fullPath, string text)
        {
            PathUtil.CreateParentDirectory(fullPath);

            // Do wrapped in stream to ensure utf8 encoding
            using (var stream = new FileStream(fullPath, FileMode.Create))
            {
                // Encoding.UTF8 writes a byte order mark at the start of the file, and
                // FileMode.Create above truncates any existing file first.
                using (var writer = new StreamWriter(stream, System.Text.Encoding.UTF8))
                {
                    await writer.WriteAsync(text);
                }
            }
        }

        public virtual async Task WriteAllBytesAsync(byte[] bytes, string fullPath, CancellationToken cancellationToken)
        {
            PathUtil.CreateParentDirectory(fullPath);

            using (var stream = PathUtil.OpenWrite(fullPath))
            {
                await stream.WriteAsync(bytes, 0, bytes.Length, cancellationToken);
            }
        }

        /// <summary>
        /// Appends to the caller's list without clearing it and returns how many lines this call
        /// added, so lines.Count can exceed the result when the list already held items.
        /// </summary>
        public virtual async Task<int> ReadAllLinesAsync(string fullPath, List<string> lines)
        {
            int lineCount = 0;

            using (var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var reader = new StreamReader(stream))
            {
                while (true)
                {
                    // ReadLineAsync yields null only at end of stream; an empty line comes back as
                    // an empty string and is still counted.
                    var line = await reader.ReadLineAsync();

                    if (line == null)
                    {
                        break;
                    }

                    lineCount++;

                    lines.Add(line);
                }
            }

            return lineCount;
        }

        public virtual string ReadAllText(string fullPath)
        {
            using (var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        public virtual async Task<string> ReadAllTextAsync(
            string fullPath, CancellationToken cancel)
        {
            using (var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var reader = new StreamReader(stream))
            {
                return await reader.ReadToEndAsync();
            }
        }

        public virtual async Task<byte[]> ReadAllBytesAsync(
            string fullPath, CancellationToken cancel)
        {
            using (var fileStream = PathUtil.OpenRead(fullPath))
            {
                int totalRead = 0;
                var length = (int)fileStream.Length;
                var bytes = new byte[length];
                // ReadAsync may return fewer bytes than asked, so the loop keeps reading from the
                // offset reached; for a 10-byte file, reads of 6 and then 4 leave totalRead at 10.
                while (totalRead < length)
                {
                    var lastTotalRead = totalRead;
                    var readAmount = await fileStream.ReadAsync(
                        bytes, totalRead, length - totalRead, cancel);
                    totalRead = lastTotalRead + readAmount;

                    // A zero-byte read means the stream ended before the expected length, so the
                    // loop stops and the assertion below catches the shortfall.
                    if (readAmount == 0)
                    {
                        break;
                    }
                }

                Assert.That(totalRead == length);
                return bytes;
            }
        }

        // Should always be UTC
        public virtual Task<DateTime> GetFileLastWriteTimeUtc(
            string fullPath)
        {
            return Task.FromResult(File.GetLastWriteTimeUtc(fullPath));
        }

        public virtual Task SetFileLastWriteTimeUtc(
            string fullPath, DateTime dateTime)
        {
            File.SetLastWriteTimeUtc(fullPath, dateTime);
            return Task.CompletedTask;
        }

        public virtual Task<bool> FileExists(string fullPath)
        {
            return Task.FromResult(File.Exists(fullPath));
        }

        public virtual Task<bool> DirectoryExists(string fullPath)
        {
            return Task.FromResult(Directory.Exists(fullPath));
        }

        /// <summary>
        /// Starts from an empty list, so the returned list holds exactly the file's lines.
        /// </summary>
        public virtual async Task<List<string>> ReadAllLinesAsync(string fullPath)
        {
            var lines = new List<string>();
            await ReadAllLinesAsync(fullPath, lines);
            return lines;
        }

        public virtual void DeleteDirectory(string childDir)
        {
            // Without the recursive flag, Directory.Delete throws if the directory still holds
            // files or subdirectories.
            Directory.Delete(childDir);
        }

        public virtual void DeleteDirectoryRecursive(string directory)
        {
            Directory.Delete(directory, true);
        }

        public virtual void DeleteFile(string filePath)
        {
            var info = new FileInfo(filePath);

            // Setting attributes on a missing file throws, so unlike a bare FileInfo.Delete this
            // method fails when the path does not exist.
            info.Attributes = FileAttributes.Normal;
            info.Delete();
        }

        public virtual void CopyFile(string from, string to)
        {
            // The destination's parent is created first so copying into a folder that does not yet
            // exist works.
            PathUtil.CreateParentDirectory(to);
            PathUtil.CopyFile(from, to, false);
        }

        public virtual async Task CopyFileAsync(
            string from, string to, CancellationToken cancelToken)
        {
            PathUtil.CreateParentDirectory(to);
            await PathUtil.CopyFileAsync(from, to, cancelToken);
        }

        public virtual void MoveFile(string from, string to)
        {
            PathUtil.CreateParentDirectory(to);
            PathUtil.MoveFile(from, to);
        }

        public virtual Task DeleteFileAsync(string filePath)
        {
            var info = new FileInfo(filePath);

            // If file is read-only it will throw exceptions while trying to delete it, so make it writable
            info.Attributes = FileAttributes.Normal;

            info.Delete();
            return Task.CompletedTask;
        }
    }
}
