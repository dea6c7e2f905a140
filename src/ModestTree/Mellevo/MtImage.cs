/*
 * Holds a named image as raw encoded bytes together with its file extension and the TextureFormat
 * to load it into. SetImageData fills these in one of two ways. One derives the format from the
 * extension. The other takes the format directly and clears the extension. Name is set only by the
 * constructor or by deserialization, and the serializer stores all four fields under string keys.
 */
using System;
using ModestTree.Util;
using ModestTree;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public class MtImage
	{
        string _name;
        string _extension;
        TextureFormat _format;
        byte[] _imageData;

        /// <summary>
        /// The serializer needs a parameterless constructor to create the instance before it fills
        /// in the fields.
        /// </summary>
        public MtImage()
        {
            //required for serialization
        }

        public MtImage(String name)
        {
			_name = name;
		}

        public String Name
        {
            get
            {
                return _name;
            }
        }

        public string Extension
        {
            get
            {
                return _extension;
            }
        }

        public TextureFormat Format
        {
            get
            {
                return _format;
            }
        }

        public byte[] ImageData
        {
            get
            {
                return _imageData;
            }
        }

        #region Runtime Functions

        /// <summary>
        /// The match is exact and case-sensitive and includes the dot. ".jpg" and ".jpeg" map to
        /// RGB24, which has no alpha. ".png" and anything else, e.g. ".JPG" or "jpg", fall to
        /// ARGB32.
        /// </summary>
        public void SetImageData(string extension, byte[] data)
        {
            _extension = extension;

            switch(extension)
            {
                case ".jpeg":
                case ".jpg":
                    _format = TextureFormat.RGB24;
                    break;
                case ".png":
                    _format = TextureFormat.ARGB32;
                    break;
                default:
                    _format = TextureFormat.ARGB32;
                    break;
            }

            // The array reference is stored as it is, so later changes to the caller's array show
            // up in ImageData.
            _imageData = data;
        }

        /// <summary>
        /// Used when the caller already knows the format; the empty extension marks that the format
        /// did not come from a file extension.
        /// </summary>
        public void SetImageData(TextureFormat format, byte[] data)
        {
            _format = format;
            _imageData = data;
            _extension = "";
        }

        #endregion

        #region Serializer

        public class Serializer : SerializerSimple<MtImage>
        {
            public override void SerializeContents(MtImage value, ISerializationWriter writer)
            {
                writer.Write("Name", value._name);
                writer.Write("Extension", value._extension);
                writer.Write("Format", value._format);
                writer.Write("ImageData", value._imageData);
            }

            public override void DeserializeContents(MtImage value, int version, ISerializationReader reader)
            {
                value._name = reader.Read<string>("Name");
                value._extension = reader.Read<string>("Extension");
                value._format = reader.Read<TextureFormat>("Format");
                value._imageData = reader.Read<byte[]>("ImageData");
            }
        }

        #endregion
    }
}
