/*
 * Records which mesh a model uses, both by Guid and by index, together with material indices and a
 * percentage, and serializes these four fields. For data older than version 68, Mesh and Percent
 * are not read: the reader generates a new Guid and sets the percentage to 1.
 */
namespace ModestTree.Mellevo
{
	using System;
	using UnityEngine;
	using ModestTree.Util;

	public class MtModelInfo : MtInfo
	{
		[SerializeField] Guid    _mesh;
		[SerializeField] float   _percent;
		/// <summary>
		/// Starts at -1 until a value is assigned or read.
		/// </summary>
		[SerializeField] int     _meshIndex = -1;
		[SerializeField] int[]   _materialIndicies;

		public Guid Mesh
		{
			get { return _mesh; }
			set { _mesh = value; }
		}

		public float Percent
		{
			get { return _percent; }
			set { _percent = value; }
		}

		public int MeshIndex
		{
			get { return _meshIndex; }
			set { _meshIndex = value; }
		}

		public int[] MaterialIndicies
		{
			get { return _materialIndicies; }
			set { _materialIndicies = value; }
		}

		public class Serializer : SerializerSimple<MtModelInfo>
		{
			public override void SerializeContents(MtModelInfo value, ISerializationWriter writer)
			{
				writer.Write("MeshIndex", value._meshIndex);
				writer.Write("MaterialIndicies", value._materialIndicies);
				writer.Write("Mesh", value._mesh);
				writer.Write("Percent", value._percent);
			}

			public override void DeserializeContents(MtModelInfo value, int version, ISerializationReader reader)
			{
				value._meshIndex = reader.Read<int>("MeshIndex");
				value._materialIndicies = reader.Read<int[]>("MaterialIndicies");

				// Guid.NewGuid yields a new value on every read, so loading the same pre-68 data
				// twice gives two different Mesh Guids.
				if (version < 68)
				{
					value._mesh = Guid.NewGuid();
					value._percent = 1.0f;
				}
				else
				{
					value._mesh = reader.Read<Guid>("Mesh");
					value._percent = reader.Read<float>("Percent");
				}
			}
		}
	}
}
