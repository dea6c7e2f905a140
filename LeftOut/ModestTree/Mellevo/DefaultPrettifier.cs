/*
 * Forwards identifier prettifying to the shared PrettifyId string extension.
 */
using ModestTree;

namespace ModestTree.Mellevo
{
    public class DefaultPrettifier : IIdPrettifier
    {
        public string Prettify(string id)
        {
            return id.PrettifyId();
        }
    }
}
