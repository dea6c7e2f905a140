/*
 * Zenject installer that registers serializers for Unity value types and enums with the container
 * when InstallBindings runs. Each registration pairs a type with a name string and an integer id,
 * and hands both to the container's InstallSerializer or InstallSerializerEnum. Structs and
 * classes name an explicit serializer type, while enums go through the enum form. The generic
 * Install overload only resolves its type arguments and forwards them to the Type-based overload.
 */
using UnityEngine;
using ModestTree.Util;
using System;
using Zenject;

namespace ModestTree.Util
{
    // Can be used as a singleton or multiple instances
    public class UnitySerializationInstaller : Installer<UnitySerializationInstaller>
    {
        [Inject]
        public UnitySerializationInstaller()
        {
        }

        public override void InstallBindings()
        {
            // Each name string here equals the simple name of the registered type.
            Install<RectOffset, RectOffsetSerializer>("RectOffset"               , 715620540);
            Install<Vector2, Vector2Serializer>      ("Vector2"                  , 910695420);
            Install<Vector3, Vector3Serializer>      ("Vector3"                  , 540378706);
            Install<Vector4, Vector4Serializer>      ("Vector4"                  , 768841671);
            Install<Quaternion, QuaternionSerializer>("Quaternion"               , 923255225);
            Install<Color, ColorSerializer>          ("Color"                    , 140544226);
            Install<IntVector2, IntVector2Serializer>("IntVector2"               , 956147130);
            Install<Rect, RectSerializer>            ("Rect"                     , 454130314);
            Install<Gradient, GradientSerializer>    ("Gradient"                 , 457862146);
            Install<GradientColorKey, GradientColorKeySerializer> ("GradientColorKey" , 785486954);
            Install<GradientAlphaKey, GradientAlphaKeySerializer> ("GradientAlphaKey" , 15450806);
            // The seven enums registered here match the seven PrimitiveSerializer types
            // constructed in PreserveHack.
            InstallEnum<GradientMode>            ("GradientMode"             , 436557894);
            InstallEnum<InterpolationFunctions>  ("InterpolationFunctions"   , 370214844);
            InstallEnum<InterpolationTypes>      ("InterpolationTypes"       , 214084026);
            InstallEnum<SetupLoadingBehaviour>   ("SetupLoadingBehaviour"    , 101878185);
            InstallEnum<LoopType>                ("LoopType"                 , 321574132);
            InstallEnum<UnityEngine.HorizontalWrapMode>("HorizontalWrapMode" , 465487532);
            InstallEnum<UnityEngine.VerticalWrapMode>("VerticalWrapMode"     , 564879621);
        }
        
        /// <summary>
        /// The struct constraint admits any value type at compile time, not only enums.
        /// </summary>
        void InstallEnum<TSerialized>(string name, int id)
            where TSerialized : struct
        {
            Container.InstallSerializerEnum<TSerialized>(name, id);
        }


        void Install(Type serializedType, Type serializerType, string name, int id)
        {
            Container.InstallSerializer(serializedType, serializerType, name, id);
        }

        /// <summary>
        /// The ISerializer constraint is checked at compile time here; the Type-based overload it
        /// calls has no such check.
        /// </summary>
        void Install<TSerialized, TSerializer>(string name, int id)
            where TSerializer : ISerializer
        {
            Install(typeof(TSerialized), typeof(TSerializer), name, id);
        }

        /// <summary>
        /// Constructs a PrimitiveSerializer for each enum that InstallEnum registers; the
        /// [Preserve] attribute marks the method to be kept in the build.
        /// </summary>
        [Preserve]
        void PreserveHack()
        {
            new PrimitiveSerializer<InterpolationFunctions>();
            new PrimitiveSerializer<InterpolationTypes>();
            new PrimitiveSerializer<SetupLoadingBehaviour>();
            new PrimitiveSerializer<LoopType>();
            new PrimitiveSerializer<UnityEngine.GradientMode>();
            new PrimitiveSerializer<UnityEngine.HorizontalWrapMode>();
            new PrimitiveSerializer<UnityEngine.VerticalWrapMode>();
        }
    }
}
