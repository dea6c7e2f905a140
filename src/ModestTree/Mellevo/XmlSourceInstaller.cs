/*
 * Chooses where XML is stored from serialized settings and binds the matching source into a
 * Zenject container. XmlSourceInstaller reads Settings.Type and binds only that mode's settings
 * object. It then binds IXmlSource as one shared instance of the matching class. Guid mode instead
 * binds a factory that makes XmlSourceGuid from a Guid, and None binds nothing.
 * XmlSourceInstallerUtil separately maps XmlSources values to implementation types.
 */
using System;
using ModestTree;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Mellevo
{
    public static class XmlSourceInstallerUtil
    {
        /// <summary>
        /// Only PlayerPrefs, FileIo, Text and Resources map to a type. Every other value throws
        /// with the value named in the message.
        /// </summary>
        public static Type GetImplType(XmlSources source)
        {
            switch (source)
            {
                case XmlSources.PlayerPrefs:
                {
                    return typeof(XmlSourcePlayerPrefs);
                }
                case XmlSources.FileIo:
                {
                    return typeof(XmlSourceFileIo);
                }
                case XmlSources.Text:
                {
                    return typeof(XmlSourceString);
                }
                case XmlSources.Resources:
                {
                    return typeof(XmlSourceResources);
                }
                default:
                {
                    throw Assert.CreateException("Invalid xml source type '{0}'", source);
                }
            }
        }
    }

    public class XmlSourceInstaller : Installer<XmlSourceInstaller>
    {
        /// <summary>
        /// This field is injected, so the container installing this must already hold a Settings
        /// binding.
        /// </summary>
        [Inject]
        Settings _settings;

        [Inject]
        public XmlSourceInstaller()
        {
        }

        [Serializable]
        public class Settings
        {
            public SourceTypes Type;

            /// <summary>
            /// Only the member that matches Type is bound; the others are ignored.
            /// </summary>
            public XmlSourcePlayerPrefs.Settings AsPlayerPrefs;
            public XmlSourceFileIo.Settings AsFileIo;
            public XmlSourceString.Settings AsTextAsset;
            public XmlSourceGuid.Settings AsFileDirectory;
            public XmlSourceResources.Settings AsResources;
        }

        public enum SourceTypes
        {
            None, Text, EditorPrefs, FileIo, Resources, PlayerPrefs, Guid
        }

        public override void InstallBindings()
        {
            // EditorPrefs has no case here, so it throws through the default branch, as does any
            // value outside the enum.
            switch (_settings.Type)
            {
                case SourceTypes.PlayerPrefs:
                {
                    Container.BindInstance(_settings.AsPlayerPrefs);
                    Container.Bind<IXmlSource>().To<XmlSourcePlayerPrefs>().AsSingle();
                    break;
                }
                case SourceTypes.FileIo:
                {
                    Container.BindInstance(_settings.AsFileIo);
                    Container.Bind<IXmlSource>().To<XmlSourceFileIo>().AsSingle();
                    break;
                }
                case SourceTypes.Text:
                {
                    Container.BindInstance(_settings.AsTextAsset);
                    Container.Bind<IXmlSource>().To<XmlSourceString>().AsSingle();
                    break;
                }
                case SourceTypes.Resources:
                {
                    Container.BindInstance(_settings.AsResources);
                    Container.Bind<IXmlSource>().To<XmlSourceResources>().AsSingle();
                    break;
                }
                case SourceTypes.Guid:
                {
                    Container.BindInstance(_settings.AsFileDirectory);
                    // This branch binds no IXmlSource, so consumers build sources per Guid through
                    // the factory instead.
                    Container.BindFactory<Guid, XmlSourceGuid, XmlSourceGuid.Factory>();
                    break;
                }
                case SourceTypes.None:
                {
                    // None leaves the container with no XML source bindings from this installer.
                    break;
                }
                default:
                {
                    throw Assert.CreateException();
                }
            }
        }
    }
}
