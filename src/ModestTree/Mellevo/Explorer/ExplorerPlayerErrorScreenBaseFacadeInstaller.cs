/*
 * Installs the dependency bindings for an error screen. The base installer binds an empty facade
 * and a critical error runner, both created eagerly, and runs the UI importer, portal, popup,
 * serialization, privacy policy and other installers. The derived installer adds the UI resources
 * and a canvas created from a prefab resource.
 */
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.Frontend;
using Zenject;
using ModestTree.Util;
using ModestTree.DorriZa;

namespace ModestTree.Mellevo.Explorer
{
	/// <summary>
	/// An empty Kernel subclass. Binding it as a single non-lazy instance creates it as soon as the
	/// container is built.
	/// </summary>
	public class ErrorScreenFacade : Kernel
	{
	}

	public class ExplorerPlayerErrorScreenBaseFacadeInstaller : Installer<ExplorerPlayerErrorScreenBaseFacadeInstaller>
	{
		public override void InstallBindings()
		{
			Container.Bind<ErrorScreenFacade>().AsSingle().NonLazy();

			UiImporterInstaller.Install(Container, null);

			PortalHelperInstaller.Install(Container);
			ApplicationQuitOverrideHandlerInstaller.Install(Container);

			FeedbackScreenInstaller.Install(Container);

			// Bound to all of its interfaces as well as its own type, as one instance created
			// eagerly.
			Container.BindInterfacesAndSelfTo<CriticalErrorRunner>().AsSingle().NonLazy();

			ExtraInstalls();
		}

		private void ExtraInstalls()
		{
			PopupColorPickerInstaller.Install(Container, PopupColorPickerInstaller.BasePopupDesign.Frontend);
			ErrorPopupInstaller.InstallFromResource(Container);

			FileSystemSerializersInstaller.Install(Container);
			CommonPopupsInstaller.Install(Container, false);
			FrontendPopupInstaller.Install(Container);

			SerializationInstaller.Install(Container);
			PrivacyPolicyInstaller.Install(Container);
			DorriZaInstaller.Install(Container);
		}
	}

	public class ExplorerPlayerErrorScreenFacadeInstaller : ExplorerPlayerErrorScreenBaseFacadeInstaller
	{
		/// <summary>
		/// Runs the base bindings first and then adds the UI installer and a canvas loaded from the
		/// "StandardBlankCanvas" prefab resource, named "ErrorScreenCanvas".
		/// </summary>
		public override void InstallBindings()
		{
			base.InstallBindings();

			MguiInstaller.InstallFromResource(Container);

			Container.Bind<MgCanvas>().FromComponentInNewPrefabResource("StandardBlankCanvas", "ErrorScreenCanvas").AsCached();
		}
	}
}
