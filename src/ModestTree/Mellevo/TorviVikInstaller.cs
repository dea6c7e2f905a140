/*
 * Binds a factory that builds XmlSaveAndLoadHandler from a string, an IXmlSource, a TextAsset and
 * a bool, then installs the Unity serialization, general serialization and async processor
 * sub-installers.
 */
using ModestTree;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class TorviVikInstaller : Installer<TorviVikInstaller>
    {
        public override void InstallBindings()
        {
            Container.BindFactory<string, IXmlSource, TextAsset, bool, XmlSaveAndLoadHandler, XmlSaveAndLoadHandler.Factory>();

            UnitySerializationInstaller.Install(Container);
            SerializationInstaller.Install(Container);
            AsyncProcessorInstaller.Install(Container);
        }
    }
}
