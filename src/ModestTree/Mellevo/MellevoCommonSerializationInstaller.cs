/*
 * Registers Unity's TextAnchor and CustomSkyboxTypes with the serializer, each under a name string
 * and a fixed integer id.
 */
using ModestTree.DorriZa;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class MellevoCommonSerializationInstaller : Installer<MellevoCommonSerializationInstaller>
    {
        public override void InstallBindings()
        {
            // Serialization Installer Enums
            Container.InstallSerializerEnum<TextAnchor>("TextAnchor", 456548793);
            Container.InstallSerializerEnum<CustomSkyboxTypes>("CustomSkyboxTypes", 398347839);
        }
    }
}
