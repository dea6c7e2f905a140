/*
 * Implements IIdPrettifier by handing each id to StringUtil.PrettifyId unchanged.
 */
namespace ModestTree.Mellevo
{
    public class DefaultPrettifier : IIdPrettifier
    {
        public string Prettify(string id)
        {
            return StringUtil.PrettifyId(id);
        }
    }
}
