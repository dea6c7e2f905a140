/*
 * Writes a vertical span dock node as its bounds, one fill node and two lists of nodes docked at
 * the top and bottom, and rebuilds it from the same field names. Reading takes a new node from the
 * node factory and sets bounds and fill directly. It reads both lists before adding their items
 * one by one through AddTop and AddBottom.
 */
using ModestTree.Util;

namespace ModestTree.DorriZa
{
    public class DockVericalSpanSerializer : Serializer<DockVerticalSpan>
    {
        readonly DockNodeFactory _dockNodeFactory;

        public DockVericalSpanSerializer(DockNodeFactory dockNodeFactory)
        {
            _dockNodeFactory = dockNodeFactory;
        }

        public override void SerializeConstructor(DockVerticalSpan value, ISerializationWriter writer)
        {
            writer.Write("DockBounds", value.DockBounds);

            writer.Write("Fill", value.Fill);
            writer.Write("TopDock", value.TopDock);
            writer.Write("BottomDock", value.BottomDock);
        }

        public override DockVerticalSpan DeserializeConstructor(int version, ISerializationReader reader)
        {
            var node = _dockNodeFactory.CreateVerticalSpan();

            node.DockBounds = reader.Read<UnityEngine.Rect>("DockBounds");

            node.Fill = reader.Read<DockNode>("Fill");

            var topDock = reader.Read<System.Collections.Generic.List<DockNode>>("TopDock");
            var bottomDock = reader.Read<System.Collections.Generic.List<DockNode>>("BottomDock");

            // Every top item is added before any bottom item, and each side keeps its saved order.
            foreach (var child in topDock)
            {
                node.AddTop(child);
            }
            foreach (var child in bottomDock)
            {
                node.AddBottom(child);
            }

            return node;
        }

    }
}
