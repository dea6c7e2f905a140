/*
 * Binds the voice client for the container. Each installer asset loaded from a resources path
 * installs its own bindings, and when none are found the mock client is bound instead.
 */
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    [CreateAssetMenu(fileName = "VoipGlobalInstaller", menuName = "Installers/Voip/GlobalInstaller")]
    public class VoipGlobalInstaller : Zenject.ScriptableObjectInstaller<VoipGlobalInstaller>
    {
        public override void InstallBindings()
        {
            var installers = Resources.LoadAll<ScriptableObjectInstaller>( "Installers/VoipInstaller" );

            foreach( var installer in installers )
            {
                // Fills in the installer's injected members, including its container, before it
                // installs bindings.
                Container.Inject( installer );
                installer.InstallBindings();
            }

            // With one or more assets loaded, IVoipClient is left to them.
            if( installers.Length == 0 )
            {
                Container.Bind<IVoipClient>().To<MockVoipClient>().AsSingle();
            }
        }
    }
}
