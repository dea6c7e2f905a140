/*
 * Holds a model's transforms and a list of text messages, and identifies its meshes, materials and
 * animations by Guid rather than holding them. The nested Serializer writes the five lists under
 * fixed keys and reads them back, replacing each list object instead of filling the existing ones.
 */
using System.Collections.Generic;
using ModestTree.Util;
using System;
using UnityEngine;

namespace ModestTree.Mellevo
{
	public class MtModel
	{
		[SerializeField] List<MtTransform>  _transforms = new List<MtTransform>();
		[SerializeField] List<string> _messages = new List<string>();
		// External references
		[SerializeField] List<Guid> _meshes = new List<Guid>();
		[SerializeField] List<Guid> _materials = new List<Guid>();
		[SerializeField] List<Guid> _animations = new List<Guid>();

		/// <summary>
		/// The getters return the live lists. After deserialization these are the lists the reader
		/// produced, so references taken earlier still point at the replaced lists.
		/// </summary>
		public List<MtTransform> Transforms
		{
			get { return _transforms; }
		}

		public List<string> Messages
		{
			get { return _messages; }
		}

		public List<Guid> Meshes
		{
			get { return _meshes; }
		}

		public List<Guid> Materials
		{
			get { return _materials; }
		}

		public List<Guid> Animations
		{
			get { return _animations; }
		}

		public class Serializer : SerializerSimple<MtModel>
		{
			public override void SerializeContents(MtModel value, ISerializationWriter writer)
			{
				writer.Write("Transforms", value._transforms);
				writer.Write("Messages", value._messages);
				writer.Write("Meshes", value._meshes);
				writer.Write("Materials", value._materials);
				writer.Write("Animations", value._animations);
			}

			/// <summary>
			/// The version number is ignored, so every version is read with the same five keys.
			/// </summary>
			public override void DeserializeContents(MtModel value, int version, ISerializationReader reader)
			{
				value._transforms = reader.Read<List<MtTransform>>("Transforms");
				value._messages = reader.Read<List<string>>("Messages");
				value._meshes = reader.Read<List<Guid>>("Meshes");
				value._materials = reader.Read<List<Guid>>("Materials");
				value._animations = reader.Read<List<Guid>>("Animations");
			}
		}
	}
}
