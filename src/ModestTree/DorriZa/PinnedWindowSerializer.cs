/*
 * Stores a pinned window as two named entries, its bounds rectangle and the window itself. Reading
 * uses the same two names to rebuild it.
 */
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.DorriZa
{
    public class PinnedWindowSerializer : Serializer<PinnWindowManager.PinnedWindow>
    {
        readonly DockTabFactory _dockTabFactory;

        public PinnedWindowSerializer(DockTabFactory dockTabFactory)
        {
            _dockTabFactory = dockTabFactory;
        }

        public override void SerializeConstructor(PinnWindowManager.PinnedWindow value, ISerializationWriter writer)
        {
            writer.Write("Bounds", value.Bounds);
            writer.Write("Window", value.Window);
        }

        public override PinnWindowManager.PinnedWindow DeserializeConstructor(int version, ISerializationReader reader)
        {
            // Each read creates a fresh PinnedWindow, unlike DockRootSerializer, which fills an
            // existing root. The nested window is read as an IWindow through the same reader.
            return new PinnWindowManager.PinnedWindow()
            {
                Bounds = reader.Read<Rect>("Bounds"),
                Window = reader.Read<IWindow>("Window"),
            };
        }
    }
}
