/*
 * Exposes the injected AR camera manager and AR device through read-only properties on a Kernel
 * subclass. Consumers can reach both through this one object.
 */
using Zenject;
using ModestTree.Mellevo;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerArFacade : Kernel
    {
        private readonly IArCameraManager _arCameraManager;
        private readonly IArDevice _arDevice;

        public ExplorerArFacade(
            IArCameraManager arCameraManager,
            IArDevice arDevice)
        {
            _arCameraManager = arCameraManager;
            _arDevice = arDevice;
        }

        public IArCameraManager ArCameraManager
        {
            get
            {
                return _arCameraManager;
            }
        }

        public IArDevice ArDevice
        {
            get
            {
                return _arDevice;
            }
        }
    }
}
