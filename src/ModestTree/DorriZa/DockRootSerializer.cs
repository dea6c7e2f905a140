/*
 * Writes and reads a dock layout as five named entries: the root node and the left, right, bottom
 * and top pin lists. Reading does not build a new object. It fills the single DockRoot given to
 * the constructor and returns that same instance, so every read changes the shared root. When
 * writing, the root node comes from the passed value, but the pin lists come from that injected
 * root.
 */
using System.Collections.Generic;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.DorriZa
{
    public class DockRootSerializer : Serializer<DockRoot>
    {
        readonly DockRoot _dockRoot;

        public DockRootSerializer(DockRoot dockRoot)
        {
            _dockRoot = dockRoot;
        }

        public override void SerializeConstructor(DockRoot value, ISerializationWriter writer)
        {
            writer.Write("RootNode", value.RootNode);
            writer.Write("LeftPins", _dockRoot.LeftPins);
            writer.Write("RightPins", _dockRoot.RightPins);
            writer.Write("BottomPins", _dockRoot.BottomPins);
            writer.Write("TopPins", _dockRoot.TopPins);
        }

        /// <summary>
        /// Pin entries are appended with AddRange, so any pins already in the injected lists stay
        /// in place and the pins just read follow them.
        /// </summary>
        public override DockRoot DeserializeConstructor(int version, ISerializationReader reader)
        {
            _dockRoot.RootNode = reader.Read<DockNode>("RootNode");
            _dockRoot.LeftPins.AddRange(reader.Read<List<PinnWindowManager.PinnedWindow>>("LeftPins"));
            _dockRoot.RightPins.AddRange(reader.Read<List<PinnWindowManager.PinnedWindow>>("RightPins"));
            _dockRoot.BottomPins.AddRange(reader.Read<List<PinnWindowManager.PinnedWindow>>("BottomPins"));
            _dockRoot.TopPins.AddRange(reader.Read<List<PinnWindowManager.PinnedWindow>>("TopPins"));
            return _dockRoot;
        }
    }
}
