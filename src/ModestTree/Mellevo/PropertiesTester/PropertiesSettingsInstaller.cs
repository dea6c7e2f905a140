/*
 * Scriptable-object installer that binds its serialized CommonPropertiesSettings asset into the
 * container, so it can be injected by type.
 */
using ModestTree.Mellevo;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.PropertiesTester
{
    public class PropertiesSettingsInstaller : ScriptableObjectInstaller<PropertiesSettingsInstaller>
    {
        [SerializeField]
        CommonPropertiesSettings _commonPropertySettings;

        public override void InstallBindings()
        {
            Container.BindInstance(_commonPropertySettings);
        }
    }
}
