/*
 * Holds the name of the critical error scene as a string constant.
 */
namespace ModestTree.Mellevo
{
    public static class CommonConstants
    {
        public static class SceneNames
        {
            public const string CriticalErrorScene = "CriticalErrorScene";
        }
    }
}
