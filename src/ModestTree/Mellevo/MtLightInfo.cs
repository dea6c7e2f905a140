/*
 * Holds the settings of a light as serializable fields with pass-through properties. Its nested
 * Serializer turns fourteen of those fields into named entries and back. The cookie, flare, halo,
 * light-mapping, shadow radius and shadow angle fields have no properties and are neither written
 * nor read by it. Deserialization assigns straight into the private fields of an existing
 * instance.
 */
namespace ModestTree.Mellevo
{
	using System;
	using UnityEngine;
	using ModestTree.Util;

	public class MtLightInfo : MtInfo
	{
		[SerializeField] LightType _lightType;
		[SerializeField] Color     _color;
		[SerializeField] float     _range;
		[SerializeField] float     _spotAngle;
		[SerializeField] float     _intensity;
		[SerializeField] float     _bounceIntensity;
		[SerializeField] LightShadows _shadowType;
		[SerializeField] float     _shadowStrength;
		[SerializeField] float     _shadowBias;
		[SerializeField] float     _shadowNormalBias;
		[SerializeField] float     _shadowNearPlane;
		[SerializeField] float     _cookieSize;
		[SerializeField] LightRenderMode _renderMode;
		[SerializeField] int       _cullMask;
		/// <summary>
		/// These six fields are skipped by the Serializer, so after a read they keep whatever
		/// values the target instance already held.
		/// </summary>
		[SerializeField] Texture   _cookie;
		[SerializeField] Flare     _flare;
		[SerializeField] bool      _drawHalo;
		[SerializeField] int       _lightMapping;
		[SerializeField] float     _shadowRadius;
		[SerializeField] float     _shadowAngle;

		public LightType LightType
		{
			get { return _lightType; }
			set { _lightType = value; }
		}

		public Color Color
		{
			get { return _color; }
			set { _color = value; }
		}

		public float Range
		{
			get { return _range; }
			set { _range = value; }
		}

		public float SpotAngle
		{
			get { return _spotAngle; }
			set { _spotAngle = value; }
		}

		public float Intensity
		{
			get { return _intensity; }
			set { _intensity = value; }
		}

		public float BounceIntensity
		{
			get { return _bounceIntensity; }
			set { _bounceIntensity = value; }
		}

		public LightShadows ShadowType
		{
			get { return _shadowType; }
			set { _shadowType = value; }
		}

		public float ShadowStrength
		{
			get { return _shadowStrength; }
			set { _shadowStrength = value; }
		}

		public float ShadowBias
		{
			get { return _shadowBias; }
			set { _shadowBias = value; }
		}

		public float ShadowNormalBias
		{
			get { return _shadowNormalBias; }
			set { _shadowNormalBias = value; }
		}

		public float ShadowNearPlane
		{
			get { return _shadowNearPlane; }
			set { _shadowNearPlane = value; }
		}

		public float CookieSize
		{
			get { return _cookieSize; }
			set { _cookieSize = value; }
		}

		public LightRenderMode RenderMode
		{
			get { return _renderMode; }
			set { _renderMode = value; }
		}

		/// <summary>
		/// The property is named CullingMask, but the Serializer stores this field under the key
		/// "CullMask".
		/// </summary>
		public int CullingMask
		{
			get { return _cullMask; }
			set { _cullMask = value; }
		}

		/// <summary>
		/// SerializeContents emits each field under a fixed string key, and DeserializeContents
		/// reads the same keys back in the same order. The version argument is not used, so every
		/// stored version is read identically.
		/// </summary>
		public class Serializer : SerializerSimple<MtLightInfo>
		{
			public override void SerializeContents(MtLightInfo value, ISerializationWriter writer)
			{
				writer.Write("LightType", value._lightType);
				writer.Write("Color", value._color);
				writer.Write("Range", value._range);
				writer.Write("SpotAngle", value._spotAngle);
				writer.Write("Intensity", value._intensity);
				writer.Write("BounceIntensity", value._bounceIntensity);
				writer.Write("ShadowType", value._shadowType);
				writer.Write("ShadowStrength", value._shadowStrength);
				writer.Write("ShadowBias", value._shadowBias);
				// The read below uses this exact key string, "ShadowNornalBias", so any change to
				// it must be made on both sides together.
				writer.Write("ShadowNornalBias", value._shadowNormalBias);
				writer.Write("ShadowNearPlane", value._shadowNearPlane);
				writer.Write("CookieSize", value._cookieSize);
				writer.Write("RenderMode", value._renderMode);
				writer.Write("CullMask", value._cullMask);
			}

			public override void DeserializeContents(MtLightInfo value, int version, ISerializationReader reader)
			{
				// Each Read<T> asks for the same type that the matching Write received, so
				// changing a field's type means updating both methods.
				value._lightType = reader.Read<LightType>("LightType");
				value._color = reader.Read<Color>("Color");
				value._range = reader.Read<float>("Range");
				value._spotAngle = reader.Read<float>("SpotAngle");
				value._intensity = reader.Read<float>("Intensity");
				value._bounceIntensity = reader.Read<float>("BounceIntensity");
				value._shadowType = reader.Read<LightShadows>("ShadowType");
				value._shadowStrength = reader.Read<float>("ShadowStrength");
				value._shadowBias = reader.Read<float>("ShadowBias");
				value._shadowNormalBias = reader.Read<float>("ShadowNornalBias");
				value._shadowNearPlane = reader.Read<float>("ShadowNearPlane");
				value._cookieSize = reader.Read<float>("CookieSize");
				value._renderMode = reader.Read<LightRenderMode>("RenderMode");
				value._cullMask = reader.Read<int>("CullMask");
			}
		}
	}
}
