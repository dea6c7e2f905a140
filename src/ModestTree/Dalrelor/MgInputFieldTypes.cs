/*
 * Groups the input-field enums: character validation, input type and line type, plus one obsolete
 * content-type enum.
 */
namespace ModestTree.Dalrelor
{
    public static class MgInputFieldTypes
    {
        /// <summary>
        /// None is zero, which makes it the default value for this enum.
        /// </summary>
        public enum CharacterValidation
        {
            None = 0,
            Integer = 1,
            PositiveInteger = 2,
            Decimal = 3,
            PositiveDecimal = 4,
            Alphanumeric = 5,
            Name = 6,
            EmailAddress = 7,
        }

        /// <summary>
        /// Obsolete with its error flag set to true, so any code that names ContentTypes fails to
        /// compile.
        /// </summary>
        [System.Obsolete("", true)]
        public enum ContentTypes
        {
            Standard = 0,
            Autocorrected = 1,
            IntegerNumber = 2,
            PositiveIntegerNumber = 3,
            DecimalNumber = 4,
            Alphanumeric = 5,
            Name = 6,
            EmailAddress = 7,
            Password = 8,
            Pin = 9,
            Custom = 10,
        }

        public enum InputType
        {
            Standard = 0,
            AutoCorrect = 1,
            Password = 2,
        }

        public enum LineType
        {
            SingleLine = 0,
            MultiLineSubmit = 1,
            MultiLineNewline = 2,
        }
    }
}
