/*
 * Serializable tree of pipeline log messages: each set holds one PipelineLogContents and an array
 * of child sets. Its Serializer writes the contents, then the children, recursively.
 */
using System.Collections.Generic;
using System.Linq;
using ModestTree.Util;

namespace ModestTree.Pipeline
{
	public class PipelineLogSet
	{
		public class Serializer : SerializerSimple<PipelineLogSet>
		{
			public override void DeserializeContents(PipelineLogSet value, int version, ISerializationReader reader)
			{
				value.Contents = reader.Read<PipelineLogContents>("Contents", false);
				value.Children = reader.ReadSet<PipelineLogSet>("Child", false).ToArray();
			}
			public override void SerializeContents(PipelineLogSet value, ISerializationWriter writer)
			{
				writer.Write("Contents", value.Contents);
				writer.WriteSet<PipelineLogSet>("Child", value.Children);
			}
		}
		public PipelineLogContents Contents;
		public PipelineLogSet[] Children;
		/// <summary>
		/// Yields the contents of all descendants depth first, each child before its own children,
		/// but leaves out this set's own Contents.
		/// </summary>
		public IEnumerable<PipelineLogContents> Flatten()
		{
			foreach (var c in Children)
			{
				yield return c.Contents;
				foreach (var c2 in c.Flatten())
				{
					yield return c2;
				}
			}
		}
	}
	public struct PipelineLogContents
	{
		public class Serializer : StructSerializer<PipelineLogContents>
		{
			public override void DeserializeConstructor(out PipelineLogContents value, int version, ISerializationReader reader)
			{
				value.LogType = reader.Read<PipelineLogTypes>("LogType", false);
				// ReferenceKey is a nullable Guid, so an entry may carry no reference.
				value.ReferenceKey = reader.Read<System.Guid?>("ReferenceKey", false);
				value.Message = reader.Read<string>("Message", false);
			}
			public override void SerializeConstructor(ref PipelineLogContents value, ISerializationWriter writer)
			{
				writer.Write("LogType", value.LogType);
				writer.Write("ReferenceKey", value.ReferenceKey);
				writer.Write("Message", value.Message);
			}
		}
		public PipelineLogTypes LogType;
		public System.Guid? ReferenceKey;
		public string Message;
		/// <summary>
		/// Gives the LogType name, a colon and the message in double quotes.
		/// </summary>
		public override string ToString()
		{
			return string.Format("{0}: \"{1}\"", LogType, Message);
		}
	}
}
