/*
 * Computes git-style SHA-1 object hashes by hashing a preamble of the form "blob" or "tree", then
 * a space, the byte length and a zero byte, followed by the data. Data judged to be text has CRLF
 * collapsed to LF first, and the length in the preamble is the normalized length. For LFS files,
 * the content's SHA-256 is placed in a pointer text, and that text is hashed as a blob. The
 * hashing work runs on `Task.Run`.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ModestTree.Util;

namespace ModestTree.Pipeline
{
	public class StandardContentHashProvider : IContentHashProvider
	{
		/// <summary>
		/// ASCII codes of carriage return and line feed.
		/// </summary>
		private const int _cr = 13;
		private const int _lf = 10;

		/// <summary>
		/// Data counts as text when no zero byte appears in the first min(count, 8000) bytes; a
		/// zero byte past that point does not change the result.
		/// </summary>
		private bool IsPageText(byte[] page, long count)
		{
			if (count > 8000)
			{
				count = 8000;
			}
			for (var i = 0; i < count; i++)
			{
				if (page[i] == 0)
				{
					return false;
				}
			}
			return true;
		}
		/// <summary>
		/// Every page is fed through `TransformBlock`, including the last, so the final block is
		/// empty.
		/// </summary>
		private string CalculateSha256(BytePageReader reader, SHA256CryptoServiceProvider hashProvider)
		{
			reader.NextPage();
			while (!reader.IsLastPage)
			{
				Assert.That(hashProvider.TransformBlock(reader.Page, 0, reader.Count, null, 0) == reader.Count);
				reader.NextPage();
			}
			Assert.That(hashProvider.TransformBlock(reader.Page, 0, reader.Count, null, 0) == reader.Count);
			hashProvider.TransformFinalBlock(reader.Page, 0, 0);
			return PipelineUtil.HashToString(hashProvider.Hash);
		}
		/// <summary>
		/// Only the first page decides between the text path and the binary path.
		/// </summary>
		private string CalculateHashInternal(BytePageReader reader, SHA1CryptoServiceProvider sha1, string preambleText)
		{
			reader.NextPage();
			if (IsPageText(reader.Page, reader.Count))
			{
				// The buffer is sized to the raw length, which is enough because normalization
				// only removes bytes.
				var textBytes = new byte[(int)reader.BaseStream.Length];
				var offset = 0;
				while (true)
				{
					var next = reader.NextByte();
					if (next == -1)
					{
						break;
					}
					else if (next == _cr)
					{
						var next2 = reader.NextByte();
						if (next2 == -1)
						{
							textBytes[offset++] = (byte)next;
							continue;
						}
						else if (next2 == _lf)
						{
							textBytes[offset++] = (byte)next2;
							continue;
						}
						else
						{
							textBytes[offset++] = (byte)next;
							textBytes[offset++] = (byte)next2;
						}
					}
					else
					{
						textBytes[offset++] = (byte)next;
					}
				}

				var preamble = Encoding.ASCII.GetBytes($"{preambleText}{offset}\0");
				Assert.That(sha1.TransformBlock(preamble, 0, preamble.Length, null, 0) == preamble.Length);
				Assert.That(sha1.TransformBlock(textBytes, 0, offset, null, 0) == offset);
				sha1.TransformFinalBlock(textBytes, 0, 0);
			}
			else
			{
				// standard SHA-1 hash, after inserting prefix
				var preamble = Encoding.ASCII.GetBytes($"{preambleText}{reader.BaseStream.Length}\0");
				Assert.That(sha1.TransformBlock(preamble, 0, preamble.Length, null, 0) == preamble.Length);
				while (!reader.IsLastPage)
				{
					Assert.That(sha1.TransformBlock(reader.Page, 0, reader.Count, null, 0) == reader.Count);
					reader.NextPage();
				}
				Assert.That(sha1.TransformBlock(reader.Page, 0, reader.Count, null, 0) == reader.Count);
				sha1.TransformFinalBlock(reader.Page, 0, 0);
			}
			return PipelineUtil.HashToString(sha1.Hash);
		}

		private string CalculateSha256UnityEditor(BytePageReader reader, Sha256Context hashProvider)
		{
			do
			{
				reader.NextPage();
				hashProvider.Update(reader.Page, reader.Count);
			}
			while (!reader.IsLastPage) ;
			return PipelineUtil.HashToString(hashProvider.GetFinalHash());
		}

		/// <summary>
		/// LFS pointer text carries the content's SHA-256 and the original stream length. It has no
		/// zero bytes, so it takes the text path, and any CRLF that `AppendLine` writes on the
		/// platform becomes LF before hashing.
		/// </summary>
		public async Task<string> CalculateFileHash(Stream stream, bool isLfsFile)
		{
			if (isLfsFile)
			{
				// The SHA-256 pass reads 1048576-byte pages.
				var reader = new BytePageReader(stream, 1048576);
				var lfsHash = await Task.Run(() =>
				{
					using (var sha256 = new SHA256CryptoServiceProvider())
					{
						return CalculateSha256(reader, sha256);
					}
				});
				var lfsContent = new StringBuilder();
				lfsContent.AppendLine("version https://git-lfs.github.com/spec/v1");
				lfsContent.Append("oid sha256:");
				lfsContent.AppendLine(lfsHash);
				lfsContent.Append("size ");
				lfsContent.AppendLine(stream.Length.ToString());
				var lfsContentBytes = Encoding.UTF8.GetBytes(lfsContent.ToString());
				using (var sha1 = new SHA1CryptoServiceProvider())
				{
					using (var memoryStream = new MemoryStream(lfsContentBytes))
					{
						var pageReader = new BytePageReader(memoryStream, 16384);
						return await Task.Run(() =>
						{
							return CalculateHashInternal(pageReader, sha1, "blob ");
						});
					}
				}
			}
			else
			{
				using (var sha1 = new SHA1CryptoServiceProvider())
				{
					var reader = new BytePageReader(stream, 16384);
					return await Task.Run(() =>
					{
						return CalculateHashInternal(reader, sha1, "blob ");
					});
				}
			}
		}

		/// <summary>
		/// Uses the same hashing routine as for files, with a "tree " preamble in place of "blob ".
		/// </summary>
		public async Task<string> CalculateDirectoryHash(Stream stream)
		{
			using (var sha1 = new SHA1CryptoServiceProvider())
			{
				var reader = new BytePageReader(stream, 16384);
				return await Task.Run(() =>
				{
					return CalculateHashInternal(reader, sha1, "tree ");
				});
			}
		}
	}
}
