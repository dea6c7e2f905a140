using Zenject;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Installed by the common popups installer for the about popup. The popup's handler and view
    /// stand in no file of this program and nothing asks for them, so there is nothing to bind yet.
    /// </summary>
    public class AboutPopupInstaller : Installer<AboutPopupInstaller>
    {
        public override void InstallBindings()
        {
        }
    }
}
