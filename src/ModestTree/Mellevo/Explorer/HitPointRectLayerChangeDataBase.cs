/*
 * Adds nullable position, size and rotation to a layer change. Apply merges them, keeping the
 * current value where the other change has null. WriteRect and ReadRect handle the layer fields
 * first and the rectangle fields after, and subclass serializers call them before their own
 * fields.
 */
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// A hit point layer that is a rectangle on the hit point's canvas: its position, size and
    /// rotation.
    /// </summary>
    public abstract class HitPointRectLayerChangeDataBase : HitPointLayerChangeDataBase
    {
        public float? X;
        public float? Y;
        public float? Width;
        public float? Height;
        public float? Rotation;

        /// <summary>
        /// E.g. X 10 and Width 50 here, with other's X 20 and Width null, gives X 20 and Width 50.
        /// </summary>
        public override void Apply(HitPointLayerChangeDataBase other)
        {
            base.Apply(other);

            var rect = other as HitPointRectLayerChangeDataBase;
            if (rect == null)
            {
                return;
            }

            X = rect.X ?? X;
            Y = rect.Y ?? Y;
            Width = rect.Width ?? Width;
            Height = rect.Height ?? Height;
            Rotation = rect.Rotation ?? Rotation;
        }

        /// <summary>
        /// The write order here, layer fields then X, Y, Width, Height and Rotation, is the same as
        /// in ReadRect.
        /// </summary>
        protected static void WriteRect(HitPointRectLayerChangeDataBase value, ISerializationWriter writer)
        {
            WriteLayer(value, writer);
            writer.Write("X", value.X);
            writer.Write("Y", value.Y);
            writer.Write("Width", value.Width);
            writer.Write("Height", value.Height);
            writer.Write("Rotation", value.Rotation);
        }

        protected static void ReadRect(HitPointRectLayerChangeDataBase value, ISerializationReader reader)
        {
            ReadLayer(value, reader);
            value.X = reader.Read<float?>("X");
            value.Y = reader.Read<float?>("Y");
            value.Width = reader.Read<float?>("Width");
            value.Height = reader.Read<float?>("Height");
            value.Rotation = reader.Read<float?>("Rotation");
        }
    }
}
