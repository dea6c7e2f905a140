/*
 * Zenject installer whose only binding step hands CustomSkyboxTypes to InstallSerializerEnum, with
 * the type's name and a fixed number.
 */
using Zenject;
using ModestTree.Mellevo;

namespace ModestTree.Util
{
    public class SkyboxSerializationInstaller : Installer<SkyboxSerializationInstaller>
    {
        public override void InstallBindings()
        {
            Container.InstallSerializerEnum<CustomSkyboxTypes>(nameof(CustomSkyboxTypes), 398347839);
        }
    }
}
