/*
 * Binds `ModelScalarHandler` as a single shared instance. Its settings come from this asset.
 */
using System;
using ModestTree;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	[CreateAssetMenu(fileName = "ModelScalarInstaller", menuName = "Installers/Explorer/ModelScalarInstaller")]
	public class ModelScalarInstaller : ScriptableObjectInstaller<ModelScalarInstaller>
	{
		[SerializeField]
		private Settings _settings = null;

		public override void InstallBindings()
		{
			// The handler gets `ScalarSettings` by type, and `_settings` must be assigned on the
			// asset or this line throws.
			Container.BindInstance(_settings.ScalarSettings).AsSingle();
			Container.BindInterfacesAndSelfTo<ModelScalarHandler>().AsSingle();
		}
		
		[Serializable]
		public class Settings
		{
            public ModelScalarHandler.Settings ScalarSettings;
		}

	}
}
