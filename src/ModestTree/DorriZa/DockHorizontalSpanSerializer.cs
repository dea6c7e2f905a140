/*
 * Writes a horizontal span dock node as its bounds, one fill node and two lists of nodes docked on
 * the left and right, and rebuilds it from the same field names. Reading takes a new node from the
 * node factory and sets bounds and fill directly. It reads both lists before adding their items
 * one by one through AddLeft and AddRight.
 */
using ModestTree.Util;

namespace ModestTree.DorriZa
{
    public class DockHorizontalSpanSerializer : Serializer<DockHorizontalSpan>
    {
        readonly DockNodeFactory _dockNodeFactory;

        public DockHorizontalSpanSerializer(DockNodeFactory dockNodeFactory)
        {
            _dockNodeFactory = dockNodeFactory;
        }

        public override void SerializeConstructor(DockHorizontalSpan value, ISerializationWriter writer)
        {
            writer.Write("DockBounds", value.DockBounds);

            writer.Write("Fill", value.Fill);
            writer.Write("LeftDock", value.LeftDock);
            writer.Write("RightDock", value.RightDock);
        }

        public override DockHorizontalSpan DeserializeConstructor(int version, ISerializationReader reader)
        {
            var node = _dockNodeFactory.CreateHorizontalSpan();

            node.DockBounds = reader.Read<UnityEngine.Rect>("DockBounds");

            node.Fill = reader.Read<DockNode>("Fill");

            var leftDock = reader.Read<System.Collections.Generic.List<DockNode>>("LeftDock");
            var rightDock = reader.Read<System.Collections.Generic.List<DockNode>>("RightDock");

            // Every left item is added before any right item, and each side keeps its saved order.
            foreach (var child in leftDock)
            {
                node.AddLeft(child);
            }
            foreach (var child in rightDock)
            {
                node.AddRight(child);
            }

            return node;
        }

    }
}
