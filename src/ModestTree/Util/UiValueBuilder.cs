/*
 * Builds plain string values: the result is the description's "value" property, or the incoming
 * string unchanged when that property is absent.
 */
using System.Collections.Generic;
using ModestTree.Dalrelor;
using Zenject;

namespace ModestTree.Util
{
    public class UiValueBuilder : ExtendableDataObjectBuilder<string>
    {
        public const string ValuePropertyName = "value";

        protected override void GetValidProperties(HashSet<string> properties)
        {
            base.GetValidProperties(properties);
            properties.Add(ValuePropertyName);
        }

        [Inject]
        public UiValueBuilder()
        {
        }

        /// <summary>
        /// The string is passed by ref so that this method can replace it with the property value.
        /// </summary>
        protected override void InitObject(ref string obj, UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
        {
            obj = info.GetProperty<string>(ValuePropertyName, obj);
        }
    }
}
