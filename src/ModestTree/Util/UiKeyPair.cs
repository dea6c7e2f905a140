using System;

namespace ModestTree.Util
{
    // Combination of fileId (which is the path you would give to Resources.Load) and then the "global" id which is
    // something found in Export.xml, but has a one-to-one relationship with an .asset file
    // Each .xml export produces a number of .assets
    // This class represents a Uikey after parsing it into both components above
    public class UiKeyPair : IEquatable<UiKeyPair>
    {
        public readonly string FileId;
        public readonly string GlobalId;

        public UiKeyPair(string fileId, string globalId)
        {
            // GlobalId shouldn't be null unless the global id is specified as an empty id
            Assert.IsNotNull(fileId);
            Assert.IsNotNull(globalId);

            FileId = fileId;
            // Only GlobalId is lower-cased here; FileId keeps its case unless it came through
            // parsing, so "A@b" built directly differs from the parsed key "a@b".
            GlobalId = globalId.ToLower();
        }

        public override string ToString()
        {
            return FileId + "@" + GlobalId;
        }

        public override int GetHashCode()
        {
            // Uses the same two fields as equality, so equal keys always hash alike.
            return (17*29 + FileId.GetHashCode()) * 29 + GlobalId.GetHashCode();
        }

        public static UiKeyPair ParseWithFallback(string uiKey, string fileIdFallback)
        {
            var keyPair = TryParseWithFallback(uiKey, fileIdFallback);
            Assert.IsNotNull(keyPair, "Invalid ui key provided '{0}'", uiKey);
            return keyPair;
        }

        // Format is fileId@globalId
        // We use the @ sign because anything else is an illegal issue on windows
        // You can omit the file id and it will assume the file id is the same as the global id:
        //	V8Login
        // vs
        //	V8Login@V8Login
        public static UiKeyPair TryParseWithFallback(string uiKey, string fileIdFallback)
        {
            // Throws on a null key; TryParse does not return null for null input.
            var indexOfAt = uiKey.IndexOf("@");

            if (indexOfAt == -1)
            {
                // Without "@", "V8Login" becomes file "v8login" with global id "v8login"; the file
                // id is lower-cased on this path as well.
                return new UiKeyPair(uiKey.ToLower(), uiKey);
            }

            var fileId = uiKey.Substring(0, indexOfAt);

            // "@Foo" takes the fallback file id, and asserts when there is none, as with TryParse
            // and Parse.
            if (fileId.Length == 0)
            {
                Assert.IsNotNull(fileIdFallback);
                fileId = fileIdFallback;
            }

            return new UiKeyPair(
                fileId.ToLower(), uiKey.Substring(indexOfAt + 1, uiKey.Length - indexOfAt - 1).ToLower());
        }

        public static UiKeyPair TryParse(string uiKey)
        {
            return TryParseWithFallback(uiKey, null);
        }

        public static UiKeyPair Parse(string uiKey)
        {
            return ParseWithFallback(uiKey, null);
        }

        public override bool Equals(object other)
        {
            return other is UiKeyPair && (UiKeyPair)other == this;
        }

        public bool Equals(UiKeyPair that)
        {
            return this == that;
        }

        public static bool operator ==(UiKeyPair left, UiKeyPair right)
        {
            if (object.ReferenceEquals(left, null) || object.ReferenceEquals(right, null))
            {
                return object.ReferenceEquals(left, null) && object.ReferenceEquals(right, null);
            }

            return left.FileId == right.FileId && left.GlobalId == right.GlobalId;
        }

        public static bool operator !=(UiKeyPair left, UiKeyPair right)
        {
            return !object.Equals(left, right);
        }
    }
}
