/*
 * Registers the localizer in a Zenject container. The table is built by the CSV factory and, like
 * the default culture name, is supplied only to StandardLocalizer. StandardLocalizer is bound as
 * one shared instance under its interfaces and its own type. Default settings are added only when
 * no Settings binding exists yet.
 */
using Zenject;

namespace ModestTree.Util
{
    public class StandardLocalizerInstaller : Installer<string, StandardLocalizerInstaller>
    {
        readonly string _defaultCultureName;

        public StandardLocalizerInstaller(string defaultCultureName)
        {
            _defaultCultureName = defaultCultureName;
        }

        public override void InstallBindings()
        {
            // Scoping the binding keeps this table, and the plain string below, from satisfying
            // other classes' dependencies.
            Container.Bind<LocalizationTable>()
                .FromIFactory(x => x.To<LocalizationTableCsvFactory>().AsCached())
                .WhenInjectedInto<StandardLocalizer>();

            Container.BindInstance(_defaultCultureName)
                .WhenInjectedInto<StandardLocalizer>();

            Container.BindInterfacesAndSelfTo<StandardLocalizer>().AsSingle();

            // Lets an earlier Settings binding override these defaults; without this check,
            // binding Settings twice could make resolution ambiguous.
            if (!Container.HasBinding<StandardLocalizer.Settings>())
            {
                Container.BindInstance(
                    new StandardLocalizer.Settings()
                    { LogUnlocalizedStrings = true });
            }
        }
    }
}
