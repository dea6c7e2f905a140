/*
 * Writes a vertical flow dock node as its bounds and child list, and rebuilds one from those same
 * named fields. Reading gets a fresh node from the node factory and sets the bounds. It then
 * appends each saved child in list order through AddChild, so the order of children is kept across
 * a round trip.
 */
using ModestTree.Util;

namespace ModestTree.DorriZa
{
    public class DockVericalFlowSerializer : Serializer<DockVerticalFlow>
    {
        readonly DockNodeFactory _dockNodeFactory;

        public DockVericalFlowSerializer(
            DockNodeFactory dockNodeFactory)
        {
            _dockNodeFactory = dockNodeFactory;
        }

        public override void SerializeConstructor(DockVerticalFlow value, ISerializationWriter writer)
        {
            writer.Write("DockBounds", value.DockBounds);
            writer.Write("Children", value.Children);
        }

        public override DockVerticalFlow DeserializeConstructor(int version, ISerializationReader reader)
        {
            var node = _dockNodeFactory.CreateVerticalFlow();

            node.DockBounds = reader.Read<UnityEngine.Rect>("DockBounds");

            var children = reader.Read<System.Collections.Generic.List<DockNode>>("Children");

            foreach (var child in children)
            {
                node.AddChild(child);
            }

            return node;
        }
    }
}
