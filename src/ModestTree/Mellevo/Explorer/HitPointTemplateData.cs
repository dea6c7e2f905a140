/*
 * Holds the template-wide display flags and the ordered layer list, with a nested Serializer that
 * writes the three flags and the list under fixed keys and reads them back the same way. A fresh
 * instance starts from the HitPointDefaults flags and an empty list, and deserializing begins from
 * such an instance before each Read overwrites a field by reference.
 */
using System.Collections.Generic;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// A hit point template (a file of the project, or one of DefaultTemplates): how its hit
    /// points face the camera, and their layers in drawing order.
    /// </summary>
    public class HitPointTemplateData
    {
        public bool FaceCamera = HitPointDefaults.FaceCamera;
        public bool RenderOnTop = HitPointDefaults.RenderOnTop;
        public bool ScaleWithCameraDistance = HitPointDefaults.ScaleWithCameraDistance;
        /// <summary>
        /// Typed as the layer base class so one list holds every layer kind; initialized so a new
        /// template starts with an empty list rather than null.
        /// </summary>
        public List<HitPointTemplateLayerDataBase> Layers = new List<HitPointTemplateLayerDataBase>();

        public class Serializer : Serializer<HitPointTemplateData>
        {
            public override void SerializeConstructor(HitPointTemplateData value, ISerializationWriter writer)
            {
                writer.Write("FaceCamera", value.FaceCamera);
                writer.Write("RenderOnTop", value.RenderOnTop);
                writer.Write("ScaleWithCameraDistance", value.ScaleWithCameraDistance);
                writer.Write("Layers", value.Layers);
            }

            public override HitPointTemplateData DeserializeConstructor(int version, ISerializationReader reader)
            {
                var value = new HitPointTemplateData();
                reader.Read("FaceCamera", ref value.FaceCamera);
                reader.Read("RenderOnTop", ref value.RenderOnTop);
                reader.Read("ScaleWithCameraDistance", ref value.ScaleWithCameraDistance);
                // Read by reference, so whatever list the reader supplies becomes Layers in place
                // of the empty one from the initializer.
                reader.Read("Layers", ref value.Layers);
                return value;
            }
        }
    }
}
