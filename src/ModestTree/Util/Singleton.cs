/*
 * Lazily creates one T with its parameterless constructor on the first read of Instance and
 * returns it afterwards; each T gets its own static field.
 */
namespace ModestTree.Util
{
    public class Singleton<T>
        where T : new()
    {
        static T _instance;

        public static T Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new T();
                }

                return _instance;
            }
        }
    }
}
