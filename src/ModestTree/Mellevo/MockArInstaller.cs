/*
 * Binds MockArDevice and MockArCameraManager, each as one shared instance under its interfaces and
 * own type, so AR consumers see no AR support.
 */
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    [CreateAssetMenu(fileName = "MockArInstaller", menuName = "Installers/AR/MockArInstaller")]
    public class MockArInstaller : ScriptableObjectInstaller<MockArInstaller>
    {
        public override void InstallBindings()
        {
            Container.BindInterfacesAndSelfTo<MockArDevice>().AsSingle();
            Container.BindInterfacesAndSelfTo<MockArCameraManager>().AsSingle();
        }
    }
}
