using Zenject;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Installed by the common popups installer for the okay dialog with a "do not show again"
    /// toggle (UiSchema Popups@OkayDoNotShowAgainDialog). Its handler stands in no file of this
    /// program and nothing asks for it, so there is nothing to bind yet.
    /// </summary>
    public class OkayDoNotShowAgainPopupInstaller : Installer<OkayDoNotShowAgainPopupInstaller>
    {
        public override void InstallBindings()
        {
        }
    }
}
