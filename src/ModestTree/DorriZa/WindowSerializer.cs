/*
 * Stores a window only as its Id under WindowId. Reading passes that string to the tab factory's
 * CreateWindow, so the window is rebuilt by id and nothing else about it is written here.
 */
using ModestTree.Util;

namespace ModestTree.DorriZa
{
    public class WindowSerializer : Serializer<IWindow>
    {
        readonly DockTabFactory _dockTabFactory;

        public WindowSerializer(DockTabFactory dockTabFactory)
        {
            _dockTabFactory = dockTabFactory;
        }

        public override void SerializeConstructor(IWindow value, ISerializationWriter writer)
        {
            writer.Write("WindowId", value.Id);
        }

        public override IWindow DeserializeConstructor(int version, ISerializationReader reader)
        {
            var windowId = reader.Read<string>("WindowId");
            return _dockTabFactory.CreateWindow(windowId);
        }
    }
}
