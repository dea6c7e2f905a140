/*
 * Adds a canvas rectangle (position, size, rotation) to the base layer fields and gives subclasses
 * WriteRect and ReadRect, which their serializers call in place of WriteLayer and ReadLayer. Each
 * helper handles the base layer fields first and then the five rect fields under fixed keys, so
 * one call covers both.
 */
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// A template layer that is a rectangle on the hit point's canvas.
    /// </summary>
    public abstract class HitPointTemplateRectLayerDataBase : HitPointTemplateLayerDataBase
    {
        /// <summary>
        /// X, Y, Width and Height have no initializer and start at 0; only Rotation takes a
        /// HitPointDefaults value.
        /// </summary>
        public float X;
        public float Y;
        public float Width;
        public float Height;
        public float Rotation = HitPointDefaults.RectLayerBase.Rotation;

        /// <summary>
        /// Protected static so the nested Serializer classes of derived types can call it with the
        /// instance they are writing.
        /// </summary>
        protected static void WriteRect(HitPointTemplateRectLayerDataBase value, ISerializationWriter writer)
        {
            WriteLayer(value, writer);
            writer.Write("X", value.X);
            writer.Write("Y", value.Y);
            writer.Write("Width", value.Width);
            writer.Write("Height", value.Height);
            writer.Write("Rotation", value.Rotation);
        }

        protected static void ReadRect(HitPointTemplateRectLayerDataBase value, ISerializationReader reader)
        {
            ReadLayer(value, reader);
            reader.Read("X", ref value.X);
            reader.Read("Y", ref value.Y);
            reader.Read("Width", ref value.Width);
            reader.Read("Height", ref value.Height);
            reader.Read("Rotation", ref value.Rotation);
        }
    }
}
