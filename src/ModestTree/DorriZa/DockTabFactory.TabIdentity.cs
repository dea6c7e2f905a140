/*
 * Pairs a window id with an argument object, and a serializer saves and restores that pair. Both
 * fields are written under fixed keys and read back under the same keys into an instance built
 * with the parameterless constructor.
 */
using System;
using ModestTree;
using ModestTree.Dalrelor;
using ModestTree.Util;
using Zenject;
using Object = UnityEngine.Object;

namespace ModestTree.DorriZa
{
    public class DockTabIdentity
    {
        public string WindowId;
        public object Argument;

        public DockTabIdentity() { } // Zenject Serializer requirement

        public DockTabIdentity(string id, object arg)
        {
            WindowId = id;
            Argument = arg;
        }
    }

    public class DockTabIdentitySerializer : Serializer<DockTabIdentity>
    {
        public DockTabIdentitySerializer(DockTabFactory dockTabFactory)
        {
        }

        /// <summary>
        /// Writes the two fields under the keys "WindowId" and "Argument", which
        /// DeserializeConstructor must read back unchanged.
        /// </summary>
        public override void SerializeConstructor(
            DockTabIdentity value, ISerializationWriter writer)
        {
            writer.Write("WindowId", value.WindowId);
            writer.Write("Argument", value.Argument);
        }

        /// <summary>
        /// The version number is not checked; both fields are read by key and set on a new
        /// instance.
        /// </summary>
        public override DockTabIdentity DeserializeConstructor(
            int version, ISerializationReader reader)
        {
            return new DockTabIdentity()
            {
                WindowId = reader.Read<string>("WindowId"),
                Argument = reader.Read<object>("Argument")
            };
        }
    }
}
