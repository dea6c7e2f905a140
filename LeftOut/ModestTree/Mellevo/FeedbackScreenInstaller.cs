/*
 * Registers FeedbackScreen as one shared instance bound to its interfaces, and gives only
 * FeedbackScreen a UI factory for "Feedback@Feedback".
 */
using ModestTree;
using UnityEngine;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Mellevo
{
    public class FeedbackScreenInstaller : Installer
    {
        public override void InstallBindings()
        {
            Container.BindUiFactory("Feedback@Feedback")
                .WhenInjectedInto<FeedbackScreen>();

            Container.BindInterfacesAndSelfTo<FeedbackScreen>()
                .AsSingle();
        }
    }
}
