namespace ModestTree.Util
{
    public static class UiFactoryExtensions
    {
        /// <summary>
        /// Typed look-up of an asset held by the factory's screen (an icon by its id); only a
        /// prefab factory holds assets, any other gives null.
        /// </summary>
        public static T GetAsset<T>(this IUiFactory factory, string id) where T : class
        {
            return (factory as UiFactoryPrefab)?.GetAsset(id) as T;
        }
    }
}
