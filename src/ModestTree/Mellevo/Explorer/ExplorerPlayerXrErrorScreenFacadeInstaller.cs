/*
 * Fills the sub-container behind the XR error screen. On top of the base error-screen bindings it
 * adds the menu UI resources, the XR error handler with its skybox and lights, the XR menu on the
 * existing VR menu canvas, and a camera wrapper around the XR manager's camera.
 */
using Zenject;
using ModestTree.Dalrelor;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
	public class ExplorerPlayerXrErrorScreenFacadeInstaller : ExplorerPlayerErrorScreenBaseFacadeInstaller
    {
	    [Inject] public ExplorerXrManager ExplorerXrManager;
	    
	    public override void InstallBindings()
        {
            base.InstallBindings();

            ScriptableObjectInstaller<MguiInstaller>.InstallFromResource(Container);

            Container
	            .BindInterfacesAndSelfTo<XrErrorHandler>()
                .AsSingle();
            
            // This resolve needs XrFrontendHandler.Settings to be available from this container or
            // a parent at install time; its skybox and lights prefab go only to XrErrorHandler.
            var settings = Container.Resolve<XrFrontendHandler.Settings>();

            Container
	            .BindInstance(settings.Skybox)
	            .WhenInjectedInto<XrErrorHandler>();
            
            Container
	            .BindInstance(settings.ExplorerLightsPrefab)
	            .WhenInjectedInto<XrErrorHandler>();

            // The menu canvas comes from an existing binding with the id "VrMenuCanvas", and
            // AsCached reuses the instance once it is resolved.
            Container
	            .Bind<MgCanvas>()
	            .FromResolve("VrMenuCanvas")
	            .AsCached();
            
            Container
	            .BindInterfacesAndSelfTo<XrMenuHandler>()
                .AsSingle();
            
            // Only MtCamera receives the XR manager's camera as its UnityEngine.Camera.
            Container
	            .Bind<UnityEngine.Camera>()
	            .FromInstance(ExplorerXrManager.Camera)
	            .WhenInjectedInto<MtCamera>();
            
            Container
	            .BindInterfacesAndSelfTo<MtCamera>()
                .AsSingle();
        }
    }
}
