/*
 * An MtInfo subtype that carries an array of integer indices; its serializer writes and reads only
 * that array under one key.
 */
using System;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public class MtAnimationInfo : MtInfo
    {
        private Int32[] _animationIndicies;

        public Int32[] AnimationIndicies
        {
            get
            {
                return _animationIndicies;
            }set
            {
                _animationIndicies = value;
            }
        }

        /// <summary>
        /// The new keyword hides MtInfo.Serializer; the base serializer writes nothing, so this
        /// array is the whole serialized content.
        /// </summary>
        public new class Serializer : SerializerSimple<MtAnimationInfo>
        { 
            public override void SerializeContents(MtAnimationInfo value, ISerializationWriter writer)
            {
                writer.Write("AnimationIndicies", value._animationIndicies);
            }

            public override void DeserializeContents(MtAnimationInfo value, int version, ISerializationReader reader)
            {
                value._animationIndicies= reader.Read<Int32[]>("AnimationIndicies");
            }
        }

    }
}
