/*
 * Wraps the injected frontend handler in a Kernel-derived facade so code holding the facade can
 * reach that handler.
 */
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class NonVrFrontendFacade : Kernel
    {
        private readonly ExplorerPlayerFrontendHandler _frontendHandler;

        public NonVrFrontendFacade(ExplorerPlayerFrontendHandler frontendHandler)
        {
            _frontendHandler = frontendHandler;
        }

        public ExplorerPlayerFrontendHandler FrontendHandler => _frontendHandler;
    }
}
