/*
 * Wraps one triangle index array fixed at construction, with a Serializer that writes the array
 * and rebuilds the object through its constructor.
 */
namespace ModestTree.Mellevo
{
	using ModestTree.Util;

	public class MtSubmesh
	{
		readonly int[] _triangles;

		public MtSubmesh(int[] triangles)
		{
			_triangles = triangles;
		}

		public int[] Triangles
		{
			get { return _triangles; }
		}

		/// <summary>
		/// Uses the constructor-based Serializer because _triangles is readonly and can only be set
		/// in the constructor, which rules out filling an existing instance.
		/// </summary>
		public class Serializer : Serializer<MtSubmesh>
		{
			public override void SerializeConstructor(MtSubmesh value, ISerializationWriter writer)
			{
				writer.Write("Triangles", value._triangles);
			}

			public override MtSubmesh DeserializeConstructor(int version, ISerializationReader reader)
			{
				return new MtSubmesh(reader.Read<int[]>("Triangles"));
			}
		}
	}
}
