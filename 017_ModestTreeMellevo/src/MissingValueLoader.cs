using System;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Serves one injected object as the content for every handle. Compatibility depends on the
    /// runtime type of that object.
    /// </summary>
    public class MissingValueLoader : MissingLoaderBase
    {
        [Inject(Id = "Content")]
        public object ContentValue { get; set; }

        public override void Initialize()
        {
            _content = ContentValue;
        }

        public override bool IsCompatableWith(Type type)
        {
            // Checks the instance, not a declared type. If ContentValue is null, no type is
            // compatible.
            return type.IsInstanceOfType(_content);
        }
    }
}
