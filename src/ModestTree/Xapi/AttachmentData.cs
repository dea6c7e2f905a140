/*
 * Describes an xAPI attachment that is either linked by URL or embedded as bytes. Both public
 * factories first run CreateBaseAttachment, which asserts and sets the shared fields. Each factory
 * then sets only its own payload field, FileUrl or Data. The serializer writes every field,
 * including both payload fields, and reads them back under the same keys.
 */
using System.Collections.Generic;
using ModestTree.Util;

namespace ModestTree.Xapi
{
    public class AttachmentData
    {
        public string UsageType;
        public Dictionary<string, string> LanguageDisplayNamePairs;
        public Dictionary<string, string> LanguageDescriptionPairs;
        public string ContentType;
        /// <summary>
        /// Stored exactly as passed; nothing compares it with the size of Data.
        /// </summary>
        public int Length;
        /// <summary>
        /// A hash string supplied by the caller; it is not computed or verified here.
        /// </summary>
        public string Sha2;
        public string FileUrl;
        public byte[] Data; // For embedded attachments

        public static AttachmentData CreateExternalLinkedAttachment(
            string usageType,
            string name,
            string fileUrl,
            string contentType,
            int length,
            string sha2Hash,
            string description = null)
        {
            // The shared assertions fire before the URL is checked, so a bad usage type or name is
            // reported first.
            var attachment = CreateBaseAttachment(
                usageType, name, contentType, length, sha2Hash, description);

            Assert.That(!string.IsNullOrEmpty(fileUrl), "An IRL at which the Attachment data is stored is required for externally linked attachments");
            attachment.FileUrl = fileUrl;

            return attachment;
        }

        public static AttachmentData CreateEmbeddedAttachment(
            string usageType,
            string name,
            byte[] data,
            string contentType,
            int length,
            string sha2Hash,
            string description = null)
        {
            var attachment = CreateBaseAttachment(
                usageType, name, contentType, length, sha2Hash, description);

            // Only null is rejected; an empty byte array is accepted.
            Assert.That(data != null, "Attachment data is required for embedded attachments");
            attachment.Data = data;

            return attachment;
        }

        private static AttachmentData CreateBaseAttachment(
            string usageType,
            string name,
            string contentType,
            int length,
            string sha2Hash,
            string description)
        {

            var attachment = new AttachmentData();

            Assert.That(!string.IsNullOrEmpty(usageType), "Identifies the usage of this Attachment, cannot be null/empty");
            attachment.UsageType = usageType;

            Assert.That(!string.IsNullOrEmpty(name), "Display name (title) of this Attachment, cannot be null/empty");
            attachment.LanguageDisplayNamePairs = new Dictionary<string, string>();
            attachment.LanguageDisplayNamePairs.Add("en-US", name);

            // When no description is given, LanguageDescriptionPairs stays null rather than an
            // empty map, and null is what the serializer writes.
            if (description != null)
            {
                attachment.LanguageDescriptionPairs = new Dictionary<string, string>();
                attachment.LanguageDescriptionPairs.Add("en-US", description);
            }

            // contentType must be non-empty, for example "image/png".
            Assert.That(!string.IsNullOrEmpty(contentType), "An IRL at which the Attachment data is stored is required for externally linked attachments");
            attachment.ContentType = contentType;

            // The length is not validated, so zero or negative values pass.
            attachment.Length = length;

            Assert.That(!string.IsNullOrEmpty(sha2Hash), "The SHA-2 hash of the Attachment data, cannot be null/empty");
            attachment.Sha2 = sha2Hash;
            return attachment;
        }

        public class Serializer : SerializerSimple<AttachmentData>
        {
            public override void SerializeConstructor(
                AttachmentData value,
                ISerializationWriter writer)
            {
                writer.Write("usageType", value.UsageType);
                writer.Write("display", value.LanguageDisplayNamePairs);
                writer.Write("description", value.LanguageDescriptionPairs);
                writer.Write("contentType", value.ContentType);
                writer.Write("length", value.Length);
                writer.Write("sha2", value.Sha2);
                writer.Write("fileUrl", value.FileUrl);
                // A linked attachment writes null here, and an embedded one writes null for
                // fileUrl.
                writer.Write("data", value.Data);
            }

            public override AttachmentData DeserializeConstructor(
                int version,
                ISerializationReader reader)
            {
                // Deserialized attachments skip the factory assertions, so they may have both
                // payloads set or neither.
                return new AttachmentData
                {
                    UsageType = reader.Read<string>("usageType"),
                    LanguageDisplayNamePairs = reader.Read<Dictionary<string, string>>("display"),
                    LanguageDescriptionPairs = reader.Read<Dictionary<string, string>>("description"),
                    ContentType = reader.Read<string>("contentType"),
                    Length = reader.Read<int>("length"),
                    Sha2 = reader.Read<string>("sha2"),
                    FileUrl = reader.Read<string>("fileUrl"),
                    Data = reader.Read<byte[]>("data")
                };
            }
        }
    }
}
