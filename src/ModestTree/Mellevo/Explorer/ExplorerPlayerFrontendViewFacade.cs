/*
 * Kernel subclass whose factory builds it inside its own view subcontainer.
 */
using Zenject;

namespace ModestTree.Mellevo.Explorer;

public class ExplorerPlayerFrontendViewFacade : Kernel
{
    public class Factory : PlaceholderFactory<ExplorerPlayerFrontendViewFacade>;
}
