/*
 * Holds one mesh's per-vertex arrays (positions, normals, three UV channels, colours) and a list
 * of submeshes, each wrapping a triangle index array. Geometry is supplied all at once through
 * SetGeometry, and submeshes are appended one at a time through AddSubmesh. The nested Serializer
 * writes every array and the submesh list under fixed keys and reads them back into an existing
 * instance, with no version handling.
 */
namespace ModestTree.Mellevo
{
	using UnityEngine;
	using System.Collections.Generic;
	using ModestTree.Util;

	public class MtMesh
	{
		[SerializeField] string                   _name;
		[SerializeField] Vector3[]                _modelVertices;
		[SerializeField] Vector3[]                _modelNormals;
		[SerializeField] Vector2[]                _modelUvs0;
		[SerializeField] Vector2[]                _modelUvs1;
		[SerializeField] Vector2[]                _modelUvs2;
		[SerializeField] Color[]                  _modelColors;
		[SerializeField] List<MtSubmesh>          _submeshes = new List<MtSubmesh>();

		/// <summary>
		/// Leaves Name and every geometry array null until SetGeometry or deserialization assigns
		/// them.
		/// </summary>
		public MtMesh()
		{
		}

		public MtMesh(string name)
		{
			_name = name;
		}

		public string Name
		{
			get { return _name; }
		}

		public Vector3[] Vertices
		{
			get { return _modelVertices; }
		}

		public Vector3[] Normals
		{
			get { return _modelNormals; }
		}

		public Vector2[] Uvs0
		{
			get { return _modelUvs0; }
		}

		public Vector2[] Uvs1
		{
			get { return _modelUvs1; }
		}

		public Vector2[] Uvs2
		{
			get { return _modelUvs2; }
		}

		public Color[] Colors
		{
			get { return _modelColors; }
		}

		/// <summary>
		/// Returns the live list, so callers can add or remove submeshes directly without going
		/// through AddSubmesh.
		/// </summary>
		public List<MtSubmesh> Submeshes
		{
			get { return _submeshes; }
		}

		/// <summary>
		/// Each call appends one submesh. The index array is stored as given and is not checked
		/// against the vertex count.
		/// </summary>
		public void AddSubmesh(int[] triangles)
		{
			_submeshes.Add(new MtSubmesh(triangles));
		}

		/// <summary>
		/// Stores the caller's array references, not copies, so later changes to those arrays show
		/// through this mesh. Nothing checks that the arrays have matching lengths, and any of them
		/// may be null.
		/// </summary>
		public void SetGeometry(
			Vector3[] modelVertices,
			Vector3[] modelNormals,
			Vector2[] modelUvs0,
			Vector2[] modelUvs1,
			Vector2[] modelUvs2,
			Color[] modelColors
			)
		{
			_modelVertices = modelVertices;
			_modelNormals = modelNormals;
			_modelUvs0 = modelUvs0;
			_modelUvs1 = modelUvs1;
			_modelUvs2 = modelUvs2;
			_modelColors = modelColors;
		}

		public class Serializer : SerializerSimple<MtMesh>
		{
			public override void SerializeContents(MtMesh value, ISerializationWriter writer)
			{
				writer.Write("Name", value.Name);
				writer.Write("ModelVertices", value._modelVertices);
				writer.Write("ModelNormals", value._modelNormals);
				writer.Write("ModelUVs0", value._modelUvs0);
				writer.Write("ModelUVs1", value._modelUvs1);
				writer.Write("ModelUVs2", value._modelUvs2);
				writer.Write("ModelColors", value._modelColors);
				writer.Write("Submeshes", value._submeshes);
			}

			public override void DeserializeContents(MtMesh value, int version, ISerializationReader reader)
			{
				value._name = reader.Read<string>("Name");
				value._modelVertices = reader.Read<Vector3[]>("ModelVertices");
				value._modelNormals = reader.Read<Vector3[]>("ModelNormals");
				value._modelUvs0 = reader.Read<Vector2[]>("ModelUVs0");
				value._modelUvs1 = reader.Read<Vector2[]>("ModelUVs1");
				value._modelUvs2 = reader.Read<Vector2[]>("ModelUVs2");
				value._modelColors = reader.Read<Color[]>("ModelColors");
				// Replaces the list created by the field initializer with the list produced by the
				// reader.
				value._submeshes = reader.Read<List<MtSubmesh>>("Submeshes");
			}
		}
	}
}
