/*
 * Registers MtArObject.Serializer for MtArObject under the name ArObjectSerializable and a numeric
 * id.
 */
using Zenject;
using ModestTree;
using ModestTree.Util;
using ModestTree.Util.Debugging;
using ModestTree.Util.Serialization;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public class ArSerializationInstaller
        : Installer<ArSerializationInstaller>
    {
        public override void InstallBindings()
        {
            Container.InstallSerializer<MtArObject, MtArObject.Serializer>("ArObjectSerializable", 908775757);
        }

        /// <summary>
        /// Preserve keeps this method in stripped builds, so ListSerializer&lt;Vector3&gt; stays
        /// referenced.
        /// </summary>
        [Preserve]
        void PreserveHack()
        {
            new ListSerializer<Vector3>();
        }
    }
}
