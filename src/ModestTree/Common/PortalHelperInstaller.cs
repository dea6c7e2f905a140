/*
 * Wires the portal helper services into the Zenject container. Settings come from a
 * ScriptableObject installer loaded from a resource, and the JSON web service proxy implementation
 * is chosen by platform. A product identifier derived from the injected scene settings is bound
 * only for the chosen proxy. PortalHelper is bound as a single instance under its interfaces and
 * its own type, and IStringEncryptor resolves to the TripleDES implementation.
 */
using ModestTree.Util;
using Zenject;

namespace ModestTree.Common
{
    public class PortalHelperInstaller : Installer<PortalHelperInstaller>
    {
        [Inject] readonly ProductSceneSettings _sceneSettings;

        public override void InstallBindings()
        {
            PortalHelperSettingsInstaller.InstallFromResource(Container);

            var productName = GetProductName();

            // WebGL builds get the Unity-based proxy and all other builds get the HTTP one. The
            // WhenInjectedInto condition limits the "ProductName" string to whichever proxy is
            // active, so other string injections with that id do not receive it.
            if (UnityPlatformHelper.IsWebGL)
            {
                Container.Bind<JsonWebServiceProxy>()
                    .To<JsonWebServiceProxyUnity>().AsSingle();
                
                Container.BindInstance(productName).WithId("ProductName")
                    .WhenInjectedInto<JsonWebServiceProxyUnity>();
            }
            else
            {
                Container.Bind<JsonWebServiceProxy>()
                    .To<JsonWebServiceProxyHttp>().AsSingle();
                
                Container.BindInstance(productName).WithId("ProductName")
                    .WhenInjectedInto<JsonWebServiceProxyHttp>();
            }

            Container.BindInterfacesAndSelfTo<PortalHelper>().AsSingle();

            Container.Bind<IStringEncryptor>().To<TripleDESStringEncryptor>().AsSingle();
        }

        /// <summary>
        /// A product value without a case falls through to "unknown", so the proxy always receives
        /// a non-null name.
        /// </summary>
        string GetProductName()
        {
            switch (_sceneSettings.ProductInfo.Product)
            {
                case MelleVoProduct.XplorerEditor:
                    return "xplorercreator";
                case MelleVoProduct.XplorerPlayer:
                    return "xplorerplayer";
                case MelleVoProduct.Barc:
                    return "barc";
                default:
                    return "unknown";
            }
        }
    }
    
    public class PortalHelperSettingsInstaller : ScriptableObjectInstaller<PortalHelperSettingsInstaller>
    {
        public PortalHelper.Settings PortalHelper;

        public override void InstallBindings()
        {
            Container.BindInstance(PortalHelper);
        }
    }
}
