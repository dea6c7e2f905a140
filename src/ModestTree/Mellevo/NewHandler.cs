/*
 * Handler whose Run only writes "NewHandler" to the info log.
 */
using ModestTree;
using Zenject;

namespace ModestTree.Mellevo
{
    public class NewHandler
    {
        public NewHandler()
        {
        }

        public void Run()
        {
            Log.Info("NewHandler");
        }
    }
}
