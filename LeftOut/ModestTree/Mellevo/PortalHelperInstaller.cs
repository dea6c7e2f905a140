/*
 * Registers the portal helper's dependencies in a Zenject container. Settings come from a resource
 * first, then one shared JSON web service proxy, then the helper bound under its interfaces and
 * itself.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Security.Cryptography;
using ModestTree;
using Zenject;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ModestTree.Mellevo
{
    public class PortalHelperInstaller : Installer<PortalHelperInstaller>
    {
        public override void InstallBindings()
        {
            PortalHelperSettingsInstaller.InstallFromResource(Container);
            Container.Bind<JsonWebServiceProxy>().AsSingle();
            Container.BindInterfacesAndSelfTo<PortalHelper>().AsSingle();
            // Every request for IStringEncryptor gets the same TripleDESStringEncryptor instance,
            // so its key and provider are shared.
            Container.Bind<IStringEncryptor>().To<TripleDESStringEncryptor>().AsSingle();
        }
    }
}
