/*
 * Immutable diagnostic record that ties a message text and a severity to an ISource. The Info,
 * Warn and Error factories can format the text first. The nested Serializer writes and reads the
 * three fields in matching order.
 */
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    public class TeakMessage
    {
        public enum Severities
        {
            Info = 0,
            Warn = 1,
            Error = 2,
        }

        public readonly ISource Source;

        public readonly Severities Severity;

        public readonly string Message;

        public TeakMessage(ISource source, Severities severity, string message)
        {
            Source = source;
            Severity = severity;
            Message = message;
        }

        /// <summary>
        /// string.Format runs only when at least one argument is given. Without arguments, text
        /// with literal braces such as "{x}" stays unchanged instead of being parsed as a format
        /// string. A null format array also skips formatting. Warn and Error below follow the same
        /// rule.
        /// </summary>
        public static TeakMessage Info(ISource source, string message, params object[] format)
        {
            if (format != null && format.Length > 0)
            {
                message = string.Format(message, format);
            }

            return new TeakMessage(source, Severities.Info, message);
        }

        public static TeakMessage Error(ISource source, string message, params object[] format)
        {
            if (format != null && format.Length > 0)
            {
                message = string.Format(message, format);
            }

            return new TeakMessage(source, Severities.Error, message);
        }

        public static TeakMessage Warn(ISource source, string message, params object[] format)
        {
            if (format != null && format.Length > 0)
            {
                message = string.Format(message, format);
            }

            return new TeakMessage(source, Severities.Warn, message);
        }

        /// <summary>
        /// The serializer.
        /// </summary>
        public class Serializer : Serializer<TeakMessage>
        {
            /// <summary>
            /// Reads happen left to right in argument order, which matches the order in which
            /// SerializeConstructor writes Source, Severity and Message.
            /// </summary>
            public override TeakMessage DeserializeConstructor(int version, ISerializationReader reader)
            {
                return new TeakMessage(reader.Read<ISource>("Source")
                    , reader.Read<Severities>("Severity")
                    , reader.Read<string>("Message"));
            }

            public override void SerializeConstructor(TeakMessage value, ISerializationWriter writer)
            {
                writer.Write<ISource>("Source", value.Source);
                writer.Write<Severities>("Severity", value.Severity);
                writer.Write<string>("Message", value.Message);
            }
        }
    }
}
