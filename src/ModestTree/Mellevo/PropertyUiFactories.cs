/*
 * Builds one external UI factory per property widget kind, all from the same UiBuilder and file
 * id, and exposes them as properties or by enum value. Each factory's key is the file id and
 * widget name, both lowercased and joined with @. The factories are created once in the
 * constructor and are only set there.
 */
using System;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public class PropertyUiFactories
    {
        readonly UiBuilder _uiBuilder;
        readonly string _fileId;

        /// <summary>
        /// fileId must not be null, because GetFactory lowercases it for every key.
        /// </summary>
        public PropertyUiFactories(UiBuilder uiBuilder, string fileId)
        {
            _uiBuilder = uiBuilder;
            _fileId = fileId;

            // Every factory property is filled here; a file id of PropEditor gives the Label
            // factory the key propeditor@label.
            PropertiesPanel = GetFactory("PropertiesPanel");
            Label = GetFactory("Label");
            DropTarget = GetFactory("DropTarget");
            String = GetFactory("String");
            MultiLineString = GetFactory("MultiLineString");
            ReadOnlyString = GetFactory("ReadOnlyString");
            Boolean = GetFactory("Boolean");
            Dropdown = GetFactory("Dropdown");
            Vector2 = GetFactory("Vector2");
            Vector3 = GetFactory("Vector3");
            MultiCoord = GetFactory("MultiCoord");
            Rect = GetFactory("Rect");
            Slider = GetFactory("Slider");
            Image = GetFactory("Image");
            PropertyRow = GetFactory("PropertyRow");
            ObjectGroup = GetFactory("ObjectGroup");
        }

        public IUiFactory ObjectGroup
        {
            get;
            private set;
        }

        public IUiFactory PropertiesPanel
        {
            get;
            private set;
        }

        public IUiFactory Label
        {
            get;
            private set;
        }

        public IUiFactory DropTarget
        {
            get;
            private set;
        }

        public IUiFactory String
        {
            get;
            private set;
        }

        public IUiFactory MultiLineString
        {
            get;
            private set;
        }

        public IUiFactory ReadOnlyString
        {
            get;
            private set;
        }

        public IUiFactory Boolean
        {
            get;
            private set;
        }

        public IUiFactory Dropdown
        {
            get;
            private set;
        }

        public IUiFactory Vector2
        {
            get;
            private set;
        }

        public IUiFactory Vector3
        {
            get;
            private set;
        }

        public IUiFactory MultiCoord
        {
            get;
            private set;
        }

        public IUiFactory Rect
        {
            get;
            private set;
        }

        public IUiFactory Slider
        {
            get;
            private set;
        }

        public IUiFactory Image
        {
            get;
            private set;
        }

        public IUiFactory PropertyRow
        {
            get;
            private set;
        }

        IUiFactory GetFactory(string key)
        {
            // A new factory is created per call; the constructor calls this once per kind, so each
            // property holds its own instance.
            return new UiFactoryExternal(
                _fileId.ToLower() + "@"  + key.ToLower(), _uiBuilder);
        }

        /// <summary>
        /// ReadOnlyString, PropertyRow and ObjectGroup have no PropertyUiFactoryType member, so
        /// this method never returns them; they are reached only through their properties.
        /// </summary>
        public IUiFactory GetFactoryByType(PropertyUiFactoryType type)
        {
            switch (type)
            {
                case PropertyUiFactoryType.PropertiesPanel:
                    return PropertiesPanel;
                case PropertyUiFactoryType.Label:
                    return Label;
                case PropertyUiFactoryType.DropTarget:
                    return DropTarget;
                case PropertyUiFactoryType.String:
                    return String;
                case PropertyUiFactoryType.MultiLineString:
                    return MultiLineString;
                case PropertyUiFactoryType.Boolean:
                    return Boolean;
                case PropertyUiFactoryType.Dropdown:
                    return Dropdown;
                case PropertyUiFactoryType.Vector2:
                    return Vector2;
                case PropertyUiFactoryType.Vector3:
                    return Vector3;
                case PropertyUiFactoryType.MultiCoord:
                    return MultiCoord;
                case PropertyUiFactoryType.Rect:
                    return Rect;
                case PropertyUiFactoryType.Slider:
                    return Slider;
                case PropertyUiFactoryType.Image:
                    return Image;
            }

            // Reached for any value without a case, such as an integer cast to the enum that
            // matches no member.
            throw new NotImplementedException("No Such Property Ui Factory");
        }

        /// <summary>
        /// Values are matched to properties by name in GetFactoryByType; their order here plays no
        /// part in that lookup.
        /// </summary>
        public enum PropertyUiFactoryType
        {
            PropertiesPanel,
            Label,
            DropTarget,
            String,
            Boolean,
            Dropdown,
            Vector2,
            Vector3,
            Rect,
            Slider,
            Image,
            MultiCoord,
            MultiLineString,
        }
    }
}
