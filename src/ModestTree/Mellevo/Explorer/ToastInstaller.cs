/*
 * Zenject installer asset that binds the toast factory and hands ToastHandler its type settings
 * and the ToastView prefab.
 */
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	[CreateAssetMenu(fileName = "ToastInstaller", menuName = "Installers/Common/ToastInstaller")]
	public class ToastInstaller : ScriptableObjectInstaller<ToastInstaller>
	{
		public Settings ToastSettings;

		public override void InstallBindings()
		{
			Container.BindFactory<DorriZa.ToastHandler.Factory.Args, DorriZa.ToastHandler, DorriZa.ToastHandler.Factory>().AsSingle();
			
			// WhenInjectedInto limits these bindings to ToastHandler, so other classes asking for
			// the same types do not receive them.
			Container.BindInstance(ToastSettings.HandlerSettings).WhenInjectedInto<DorriZa.ToastHandler>();
			
			Container.BindUiPrefabFactory(ToastSettings.ToastView).WhenInjectedInto<DorriZa.ToastHandler>();
		}

		[System.Serializable]
		public class Settings
		{
			public DorriZa.ToastHandler.Settings HandlerSettings;
			public DorriZa.ToastView ToastView;
		}
	}
}
