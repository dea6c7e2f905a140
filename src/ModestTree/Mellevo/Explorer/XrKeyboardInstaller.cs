/*
 * Binds the XR keyboard. XrKeyboard is a single service with a view factory that only it can use,
 * and the "VrKeyboard@VrKeyboard" UI factory builds the view. XrKeyboard also gets a canvas
 * instantiated from the KeyboardCanvas prefab.
 */
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	[CreateAssetMenu(fileName = "XrKeyboardInstaller", menuName = "Installers/Explorer/XrKeyboardInstaller")]
	public class XrKeyboardInstaller : ScriptableObjectInstaller<XrKeyboardInstaller>
	{
		[SerializeField]
		Settings _settings;

		public override void InstallBindings()
		{
			// Each container that runs this installer gets its own XrKeyboard; both the player
			// sub-container and the frontend view sub-container run it.
			Container.BindInterfacesAndSelfTo<XrKeyboard>().AsSingle();

			Container.BindFactory<MgCanvas, XrKeyboardView, XrKeyboardView.Factory>()
			         .WhenInjectedInto<XrKeyboard>();

			Container.BindUiFactory("VrKeyboard@VrKeyboard")
			         .WhenInjectedInto<XrKeyboardView>();

			// AsCached keeps this binding to one canvas instance within the container.
			Container.Bind<MgCanvas>()
			         .FromComponentInNewPrefab(_settings.KeyboardCanvas)
			         .AsCached().WhenInjectedInto<XrKeyboard>();
		}

		[System.Serializable]
		public class Settings
		{
			public Transform KeyboardCanvas;
		}
	}
}
