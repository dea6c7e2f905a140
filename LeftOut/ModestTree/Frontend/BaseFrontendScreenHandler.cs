/*
 * Base for frontend screen handlers: each exposes its window, and subclasses request a target
 * screen through the protected ChangeScreen subject, which outside code reads as ChangeScreenTask.
 */
using System;
using System.Threading.Tasks;
using ModestTree.DorriZa;
using UniRx;

namespace ModestTree.Frontend
{
    public abstract class BaseFrontendScreenHandler : DisposableCollectorBase
    {
        public abstract IWindow UiWindow { get; }

        protected Subject<FrontendSceneEnum.FrontendScreen> ChangeScreen { get { return _changeScreen; } }
        public Task<FrontendSceneEnum.FrontendScreen> ChangeScreenTask { get { return _changeScreen.AsTask(); } }

        readonly Subject<FrontendSceneEnum.FrontendScreen> _changeScreen = new Subject<FrontendSceneEnum.FrontendScreen>();
    }
}
