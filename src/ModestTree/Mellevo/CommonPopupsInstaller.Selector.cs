using Zenject;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Installs the common popups from one of their two installer assets: the flag picks the
    /// large format layout, otherwise the legacy one.
    /// </summary>
    public class CommonPopupsInstaller : Installer<bool, CommonPopupsInstaller>
    {
        [Inject]
        bool _largeFormat = false;

        public override void InstallBindings()
        {
            if (_largeFormat)
            {
                ScriptableObjectInstaller<LargeFormatCommonPopupsInstaller>.InstallFromResource(Container);
            }
            else
            {
                ScriptableObjectInstaller<LegacyCommonPopupsInstaller>.InstallFromResource(Container);
            }
        }
    }
}
