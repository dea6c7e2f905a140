/*
 * Serves the injected ContentValue as the missing value. A type counts as compatible only when
 * ContentValue is an instance of it, so a null ContentValue matches no type.
 */
using System;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Mellevo
{
    public class MissingValueLoader : MissingLoaderBase<object>
    {
        [Inject(Id = "Content")]
        public object ContentValue { get; set; }

        protected override object MissingValue
        {
            get { return ContentValue; }
        }

        protected override bool IsCompatableWithImpl(Type type)
        {
            return type.IsInstanceOfType(ContentValue);
        }
    }
}
