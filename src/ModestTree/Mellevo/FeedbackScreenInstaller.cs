/*
 * Binds FeedbackScreen as one shared instance under its interfaces and itself, with a UI factory
 * given only to it.
 */
using ModestTree.Util;
using Zenject;

namespace ModestTree.Mellevo
{
    public class FeedbackScreenInstaller : Installer<FeedbackScreenInstaller>
    {
        public override void InstallBindings()
        {
            Container.BindUiFactory("Feedback@Feedback")
                .WhenInjectedInto<FeedbackScreen>();

            Container.BindInterfacesAndSelfTo<FeedbackScreen>().AsSingle();
        }
    }
}
