/*
 * Sets up a Zenject container for error popups. It makes a new instance of the canvas prefab for
 * the popup handler and binds one ErrorPopupHandler behind all its lifecycle interfaces. It also
 * supplies the report sender and the two named UI factories the handler uses, and adds a keyboard
 * test trigger.
 */
using ModestTree.Dalrelor;
using ModestTree.Mellevo;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree
{
    public class ErrorPopupInstaller : ScriptableObjectInstaller<ErrorPopupInstaller>
    {
        [SerializeField]
        private Settings _settings = null;

        public override void InstallBindings()
        {
            // Assume if this installer is used you want error popups, so
            // no need to make this a setting

            Container.Bind<MgCanvas>().WithId("errorPopupCanvas").FromComponentInNewPrefab(_settings.CanvasPrefab)
                .WhenInjectedInto<ErrorPopupHandler>();

            Container.Bind<AssertPopupErrorSender>().AsSingle();

            // One AsSingle binding covers all four contracts, so Initialize, Tick and Dispose all
            // reach the same handler instance.
            Container.Bind(typeof(ErrorPopupHandler), typeof(IInitializable), typeof(ITickable), typeof(System.IDisposable)).To<ErrorPopupHandler>().AsSingle();

            Container.BindUiFactory("ErrorPopup@popup")
                .WhenInjectedInto<ErrorPopupHandler>();

            Container.BindUiFactory("details", "ErrorPopup@details")
                .WhenInjectedInto<ErrorPopupHandler>();

            Container.BindInterfacesTo<ErrorTriggerer>().AsSingle();
        }

        [System.Serializable]
        public class Settings
        {
            public MgCanvas CanvasPrefab;
        }
    }
}
