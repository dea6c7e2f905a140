/*
 * Writes a tab group dock node as its bounds, its window list and the SelectedWindow value, and
 * rebuilds it under those names. Reading gets a new group from the node factory and sets its
 * bounds. It adds each saved window back in list order through AddWindow, and only then restores
 * SelectedWindow.
 */
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.DorriZa
{
    public class DockTabGroupSerializer : Serializer<DockTabGroup>
    {
        readonly DockNodeFactory _dockNodeFactory;
        readonly DockTabFactory _dockTabFactory;

        public DockTabGroupSerializer(
            DockNodeFactory dockNodeFactory,
            DockTabFactory dockTabFactory)
        {
            _dockNodeFactory = dockNodeFactory;
            _dockTabFactory = dockTabFactory;
        }

        public override void SerializeConstructor(DockTabGroup value, ISerializationWriter writer)
        {
            writer.Write("DockBounds", value.DockBounds);
            writer.Write("Windows", value.Windows);
            writer.Write("SelectedWindow", value.SelectedWindow);
        }

        public override DockTabGroup DeserializeConstructor(int version, ISerializationReader reader)
        {
            var node = _dockNodeFactory.CreateTabGroup();

            node.DockBounds = reader.Read<Rect>("DockBounds");

            var windows = reader.Read<System.Collections.Generic.List<IWindow>>("Windows");

            foreach (var window in windows)
            {
                node.AddWindow(window);
            }

            // Read and assigned after the loop, so the group already holds every restored window
            // when this integer is set.
            node.SelectedWindow = reader.Read<int>("SelectedWindow");

            return node;
        }
    }
}
