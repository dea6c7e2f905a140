/*
 * Serializer for the base dock node type whose write and read both throw an exception from
 * Assert.CreateException, so a plain DockNode can never pass through it.
 */
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.DorriZa
{
    public class DockNodeSerializer : Serializer<DockNode>
    {
        public override void SerializeConstructor(DockNode value, ISerializationWriter writer)
        {
            throw Assert.CreateException("This should not be called!");
        }

        public override DockNode DeserializeConstructor(int version, ISerializationReader reader)
        {
            throw Assert.CreateException("This should not be called!");
        }
    }
}
