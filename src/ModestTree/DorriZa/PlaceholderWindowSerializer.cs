/*
 * Saves a placeholder window as just its title and color. It restores one by reading those two
 * values and handing them to the node factory to create a new window, so no other state of the
 * window is kept.
 */
using ModestTree.Util;

namespace ModestTree.DorriZa
{
    public class PlaceholderWindowSerializer : Serializer<PlaceholderWindow>
    {
        readonly DockNodeFactory _dockNodeFactory;

        public PlaceholderWindowSerializer(
            DockNodeFactory dockNodeFactory)
        {
            _dockNodeFactory = dockNodeFactory;
        }

        public override void SerializeConstructor(PlaceholderWindow value, ISerializationWriter writer)
        {
            writer.Write("Title", value.Title);
            writer.Write("Color", value.Color);
        }

        public override PlaceholderWindow DeserializeConstructor(int version, ISerializationReader reader)
        {
            var title = reader.Read<string>("Title");
            var color = reader.Read<UnityEngine.Color>("Color");

            return _dockNodeFactory.CreatePlaceholderWindow(title, color);
        }
    }
}
