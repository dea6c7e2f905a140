using System.Collections.Generic;
namespace ModestTree.Xapi
{
    public class SendStatementsLrsResponse
    {
        public XapiResponseCodes Response;

        // List of StatementIds returned by the LRS
        public List<string> StatementIds;

        public string ErrorMessage;
    }

    public class GetStatementsLrsResponse
    {
        public XapiResponseCodes Response;

        // Contents of the MoreUrl if it needs to be paged
        public string MoreIrl;

        // List of Statements returned by the LRS
        public List<StatementData> Statements;

        public string ErrorMessage;
    }
}
