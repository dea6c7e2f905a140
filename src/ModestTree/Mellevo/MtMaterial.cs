/*
 * Describes a surface material: blend mode, a workflow choice, colours and scalar factors, a name
 * string and a Guid reference for each texture, and UV tiling and offset. The nested Serializer
 * persists the Guid references but not the ten texture-name strings. Reading depends on the
 * version. Below 72 there is no Workflow read, and the workflow is inferred from the specular map
 * reference. Below 82 Tiling and Offset are not read and get identity values instead.
 */
namespace ModestTree.Mellevo
{
	using System;
	using UnityEngine;
	using ModestTree.Util;

	public class MtMaterial
	{
		[SerializeField] string _name;
		[SerializeField] BlendModes _blendMode;

		/// <summary>
		/// Specular and Metallic take the implicit values 0 and 1, and Glow is explicitly 2. A
		/// member inserted after Metallic would also get 2 and collide with Glow.
		/// </summary>
		public enum WorkflowModes
		{
			Specular,
			Metallic,
			Glow = 2
		}

		/// <summary>
		/// For data older than version 72 the reader derives this from SpecularMapGuid instead of
		/// reading it, and that path only ever picks Specular or Metallic.
		/// </summary>
		[SerializeField] WorkflowModes _workflow;
		/// <summary>
		/// Texture names kept next to the Guid fields below. The Serializer neither writes nor
		/// reads any of these strings, so after deserialization they keep whatever the instance
		/// already had.
		/// </summary>
		[SerializeField] string   _albedoMap;
		/// <summary>
		/// A new material starts with white albedo at factor 1 and alpha cutoff 0.5. The reader
		/// overwrites all three for every version because their keys are read unconditionally.
		/// </summary>
		[SerializeField] Color    _albedoColor = new Color(1.0f, 1.0f, 1.0f, 1.0f);
		[SerializeField] float    _albedoFactor = 1f;
		[SerializeField] float    _alphaCutoff = 0.5f;
		[SerializeField] string   _specularMap;
		[SerializeField] Color    _specularColor = new Color(0.0f, 0.0f, 0.0f, 0.0f);
		[SerializeField] float    _specularFactor = 1f;
		[SerializeField] string   _metallicMap;
		[SerializeField] float    _metallic;
		[SerializeField] float    _smoothness = 0.5f;
		[SerializeField] float    _bumpScale = 1f;
		[SerializeField] string   _bumpMap;
		[SerializeField] float    _occlusionStrength = 1f;
		[SerializeField] string   _occlusionMap;
		[SerializeField] float    _heightMapScale = 2e-2f;
		[SerializeField] string   _heightMap;
		[SerializeField] Color    _emissionColor = new Color(0.0f, 0.0f, 0.0f, 1.0f);
		[SerializeField] float    _emissionFactor = 1f;
		[SerializeField] string   _emissionMap;
		[SerializeField] string   _detailMask;
		[SerializeField] string   _detailAlbedoMap;
		[SerializeField] string   _detailNormalMap;
		[SerializeField] int      _secondaryUvSet;
		/// <summary>
		/// These start as Guid.Empty. For data older than version 72, an empty SpecularMapGuid is
		/// what makes the reader choose the Metallic workflow.
		/// </summary>
		[SerializeField] Guid     _albedoMapGuid = Guid.Empty;
		[SerializeField] Guid     _specularMapGuid = Guid.Empty;
		[SerializeField] Guid     _metallicMapGuid = Guid.Empty;
		[SerializeField] Guid     _bumpMapGuid = Guid.Empty;
		[SerializeField] Guid     _occlusionMapGuid = Guid.Empty;
		[SerializeField] Guid     _heightMapGuid = Guid.Empty;
		[SerializeField] Guid     _emissionMapGuid = Guid.Empty;
		[SerializeField] Guid     _detailMaskGuid = Guid.Empty;
		[SerializeField] Guid     _detailAlbedoMapGuid = Guid.Empty;
		[SerializeField] Guid     _detailNormalMapGuid = Guid.Empty;
		/// <summary>
		/// Identity tiling (1,1) and zero offset, which are exactly the values the reader assigns
		/// for data older than version 82.
		/// </summary>
		[SerializeField] Vector2  _tiling = Vector2.one;
		[SerializeField] Vector2  _offset = Vector2.zero;

		/// <summary>
		/// Declared after its first use, which C# allows. Its members take the implicit values 0 to
		/// 3 in declaration order.
		/// </summary>
		public enum BlendModes
		{
			Opaque,
			Cutout,
			Fade,
			Transparent
		}

		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}

		public BlendModes BlendMode
		{
			get { return _blendMode; }
			set { _blendMode = value; }
		}

		public WorkflowModes Workflow
		{
			get { return _workflow; }
			set { _workflow = value; }
		}

		public string AlbedoMap
		{
			get { return _albedoMap; }
			set { _albedoMap = value; }
		}

		public Color AlbedoColor
		{
			get { return _albedoColor; }
			set { _albedoColor = value; }
		}

		public float AlbedoFactor
		{
			get { return _albedoFactor; }
			set { _albedoFactor = value; }
		}

		public float AlphaCutoff
		{
			get { return _alphaCutoff; }
			set { _alphaCutoff = value; }
		}

		public string SpecularMap
		{
			get { return _specularMap; }
			set { _specularMap = value; }
		}

		public Color SpecularColor
		{
			get { return _specularColor; }
			set { _specularColor = value; }
		}

		public float SpecularFactor
		{
			get { return _specularFactor; }
			set { _specularFactor = value; }
		}

		public string MetallicMap
		{
			get { return _metallicMap; }
			set { _metallicMap = value; }
		}

		public float Metallic
		{
			get { return _metallic; }
			set { _metallic = value; }
		}

		public float Smoothness
		{
			get { return _smoothness; }
			set { _smoothness = value; }
		}

		public float BumpScale
		{
			get { return _bumpScale; }
			set { _bumpScale = value; }
		}

		public string BumpMap
		{
			get { return _bumpMap; }
			set { _bumpMap = value; }
		}

		public float OcclusionStrength
		{
			get { return _occlusionStrength; }
			set { _occlusionStrength = value; }
		}

		public string OcclusionMap
		{
			get { return _occlusionMap; }
			set { _occlusionMap = value; }
		}

		public float HeightMapScale
		{
			get { return _heightMapScale; }
			set { _heightMapScale = value; }
		}

		public string HeightMap
		{
			get { return _heightMap; }
			set { _heightMap = value; }
		}

		public Color EmissionColor
		{
			get { return _emissionColor; }
			set { _emissionColor = value; }
		}

		public float EmissionFactor
		{
			get { return _emissionFactor; }
			set { _emissionFactor = value; }
		}

		public string EmissionMap
		{
			get { return _emissionMap; }
			set { _emissionMap = value; }
		}

		public string DetailMask
		{
			get { return _detailMask; }
			set { _detailMask = value; }
		}

		public string DetailAlbedoMap
		{
			get { return _detailAlbedoMap; }
			set { _detailAlbedoMap = value; }
		}

		public string DetailNormalMap
		{
			get { return _detailNormalMap; }
			set { _detailNormalMap = value; }
		}

		public int SecondaryUvSet
		{
			get { return _secondaryUvSet; }
			set { _secondaryUvSet = value; }
		}

		public Guid AlbedoMapGuid
		{
			get { return _albedoMapGuid; }
			set { _albedoMapGuid = value; }
		}

		public Guid SpecularMapGuid
		{
			get { return _specularMapGuid; }
			set { _specularMapGuid = value; }
		}

		public Guid MetallicMapGuid
		{
			get { return _metallicMapGuid; }
			set { _metallicMapGuid = value; }
		}

		public Guid BumpMapGuid
		{
			get { return _bumpMapGuid; }
			set { _bumpMapGuid = value; }
		}

		public Guid OcclusionMapGuid
		{
			get { return _occlusionMapGuid; }
			set { _occlusionMapGuid = value; }
		}

		public Guid HeightMapGuid
		{
			get { return _heightMapGuid; }
			set { _heightMapGuid = value; }
		}

		public Guid EmissionMapGuid
		{
			get { return _emissionMapGuid; }
			set { _emissionMapGuid = value; }
		}

		public Guid DetailMaskGuid
		{
			get { return _detailMaskGuid; }
			set { _detailMaskGuid = value; }
		}

		public Guid DetailAlbedoMapGuid
		{
			get { return _detailAlbedoMapGuid; }
			set { _detailAlbedoMapGuid = value; }
		}

		public Guid DetailNormalMapGuid
		{
			get { return _detailNormalMapGuid; }
			set { _detailNormalMapGuid = value; }
		}

		public Vector2 Tiling
		{
			get { return _tiling; }
			set { _tiling = value; }
		}

		public Vector2 Offset
		{
			get { return _offset; }
		    set { _offset = value; }
		}

		/// <summary>
		/// Works on an existing MtMaterial. It writes each field under a fixed key and reads the
		/// keys back in the same sequence, using the version number to supply values that older
		/// data does not carry.
		/// </summary>
		public class Serializer : SerializerSimple<MtMaterial>
		{
			public override void SerializeContents(MtMaterial value, ISerializationWriter writer)
			{
				writer.Write("Name", value._name);
				writer.Write("BlendMode", value._blendMode);
				writer.Write("Workflow", value._workflow);
				// Only each texture's Guid goes into the stored form; AlbedoMap and the other name
				// strings do not.
				writer.Write("AlbedoMapGuid", value._albedoMapGuid);
				writer.Write("AlbedoColor", value._albedoColor);
				// The key is "AlbedoColorFactor" even though the field is _albedoFactor; likewise
				// _specularFactor uses "SpecularColorFactor". The reader uses the same keys.
				writer.Write("AlbedoColorFactor", value._albedoFactor);
				writer.Write("AlphaCutoff", value._alphaCutoff);
				writer.Write("SpecularMapGuid", value._specularMapGuid);
				writer.Write("SpecularColor", value._specularColor);
				writer.Write("SpecularColorFactor", value._specularFactor);
				writer.Write("MetallicMapGuid", value._metallicMapGuid);
				writer.Write("Metallic", value._metallic);
				writer.Write("Smoothness", value._smoothness);
				writer.Write("BumpScale", value._bumpScale);
				writer.Write("BumpMapGuid", value._bumpMapGuid);
				writer.Write("OcclusionStrength", value._occlusionStrength);
				writer.Write("OcclusionMapGuid", value._occlusionMapGuid);
				writer.Write("HeightMapScale", value._heightMapScale);
				writer.Write("HeightMapGuid", value._heightMapGuid);
				writer.Write("EmissionColor", value._emissionColor);
				writer.Write("EmissionFactor", value._emissionFactor);
				writer.Write("EmissionMapGuid", value._emissionMapGuid);
				writer.Write("DetailMaskGuid", value._detailMaskGuid);
				writer.Write("DetailAlbedoMapGuid", value._detailAlbedoMapGuid);
				writer.Write("DetailNormalMapGuid", value._detailNormalMapGuid);
				writer.Write("SecondaryUvSet", value._secondaryUvSet);
				writer.Write("Tiling", value._tiling);
				writer.Write("Offset", value._offset);
			}

			/// <summary>
			/// Example: a version 70 record with a non-empty SpecularMapGuid gets Workflow =
			/// Specular, tiling (1,1) and offset (0,0). A version 90 record reads Workflow, Tiling
			/// and Offset directly.
			/// </summary>
			public override void DeserializeContents(MtMaterial value, int version, ISerializationReader reader)
			{
				value._name = reader.Read<string>("Name");
				value._blendMode = reader.Read<BlendModes>("BlendMode");
				// Reading Workflow here keeps the read sequence the same as the write sequence,
				// between BlendMode and AlbedoMapGuid.
				if (version >= 72)
				{
					value._workflow = reader.Read<WorkflowModes>("Workflow");
				}
				value._albedoMapGuid = reader.Read<Guid>("AlbedoMapGuid");
				value._albedoColor = reader.Read<Color>("AlbedoColor");
				value._albedoFactor = reader.Read<float>("AlbedoColorFactor");
				value._alphaCutoff = reader.Read<float>("AlphaCutoff");
				value._specularMapGuid = reader.Read<Guid>("SpecularMapGuid");
				// The inference needs the specular Guid just read on the previous line. Placed
				// earlier, it would test the value the instance held before this read.
				if (version < 72)  // Get value from guid
				{
					// Guid.Empty gives Metallic and any other Guid gives Specular. For example, an
					// old material with no specular map reference loads as Metallic.
					value._workflow = value._specularMapGuid != Guid.Empty
										  ? WorkflowModes.Specular
										  : WorkflowModes.Metallic;
				}
				value._specularColor = reader.Read<Color>("SpecularColor");
				value._specularFactor = reader.Read<float>("SpecularColorFactor");
				value._metallicMapGuid = reader.Read<Guid>("MetallicMapGuid");
				value._metallic = reader.Read<float>("Metallic");
				value._smoothness = reader.Read<float>("Smoothness");
				value._bumpScale = reader.Read<float>("BumpScale");
				value._bumpMapGuid = reader.Read<Guid>("BumpMapGuid");
				value._occlusionStrength = reader.Read<float>("OcclusionStrength");
				value._occlusionMapGuid = reader.Read<Guid>("OcclusionMapGuid");
				value._heightMapScale = reader.Read<float>("HeightMapScale");
				value._heightMapGuid = reader.Read<Guid>("HeightMapGuid");
				value._emissionColor = reader.Read<Color>("EmissionColor");
				value._emissionFactor = reader.Read<float>("EmissionFactor");
				value._emissionMapGuid = reader.Read<Guid>("EmissionMapGuid");
				value._detailMaskGuid = reader.Read<Guid>("DetailMaskGuid");
				value._detailAlbedoMapGuid = reader.Read<Guid>("DetailAlbedoMapGuid");
				value._detailNormalMapGuid = reader.Read<Guid>("DetailNormalMapGuid");
				value._secondaryUvSet = reader.Read<int>("SecondaryUvSet");

				// Below version 82 Tiling and Offset are not read. The identity values are
				// assigned so the instance does not keep whatever tiling it held before.
				if (version < 82)
				{
				    value._tiling = Vector2.one;
				    value._offset = Vector2.zero;
				}
				else
				{
				    value._tiling = reader.Read<Vector2>("Tiling");
				    value._offset = reader.Read<Vector2>("Offset");
				}
			}
		}
	}
}
