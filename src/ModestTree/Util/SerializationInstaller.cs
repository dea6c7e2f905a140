using System.Runtime.CompilerServices;
using Zenject;

namespace ModestTree.Util
{
    /// <summary>
    /// Binds the SerializationManager and its SerializerRegistry; the serializers themselves are
    /// registered by the other serialization installers. Installing it twice in one container
    /// binds once; a sub-container gets its own manager, which also sees the registrations of
    /// the containers above it.
    /// </summary>
    public class SerializationInstaller : Installer<SerializationInstaller>
    {
        static readonly ConditionalWeakTable<DiContainer, object> _installedContainers = new ConditionalWeakTable<DiContainer, object>();

        public override void InstallBindings()
        {
            object unused;

            if (_installedContainers.TryGetValue(Container, out unused))
            {
                return;
            }

            _installedContainers.Add(Container, null);

            Container.Bind<SerializerRegistry>().AsSingle();
            Container.Bind<SerializationManager>().AsSingle();
        }
    }
}
