using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// A transform of the loaded model: its permanent id and its full path in the hierarchy.
    /// </summary>
    public class PidTransformData
    {
        public Pid Id;
        public string FullPath;
    }
}
