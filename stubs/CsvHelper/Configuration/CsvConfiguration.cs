// Stand-in of the CSV library's 2.x API (namespace CsvHelper.Configuration), which the served
// versions no longer have: the reader's settings that the code sets.
namespace CsvHelper.Configuration
{
    public class CsvConfiguration
    {
        public CsvConfiguration()
        {
            HasHeaderRecord = true;
        }

        /// <summary>
        /// The first record is the header, given by the reader's FieldHeaders, not as a record.
        /// </summary>
        public bool HasHeaderRecord { get; set; }

        /// <summary>
        /// Records whose fields are all empty (blank lines too) are passed over.
        /// </summary>
        public bool SkipEmptyRecords { get; set; }
    }
}
