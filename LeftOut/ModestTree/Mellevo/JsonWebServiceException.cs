/*
 * Exception type for JSON web service failures that can carry an integer error code and the
 * response body. The byte-array constructor decodes the body as UTF-8 and logs instead of throwing
 * if decoding fails.
 */
using System;
using System.Text;
using ModestTree;

namespace ModestTree.Mellevo
{
    public class JsonWebServiceException : Exception
    {
        /// <summary>
        /// Stays 0 when a constructor without an error code is used.
        /// </summary>
        public int ErrorCode;
        public string Response;

        public JsonWebServiceException(string message)
            : base(message)
        {
        }

        public JsonWebServiceException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public JsonWebServiceException(string message, Exception innerException, int errorCode)
            : base(message, innerException)
        {
            ErrorCode = errorCode;
        }

        public JsonWebServiceException(string message, Exception innerException, int errorCode, string response)
            : base(message, innerException)
        {
            ErrorCode = errorCode;
            Response = response;
        }

        public JsonWebServiceException(string message, Exception innerException, int errorCode, byte[] response)
            : base(message, innerException)
        {
            ErrorCode = errorCode;

            try
            {
                // If GetString throws, the error is only logged and Response stays null, so
                // building the exception itself never fails at this step.
                Response = Encoding.UTF8.GetString(response);
            }
            catch(Exception e)
            {
                Log.Error("Json response error, failed converting bytes to string: '{0}'", e);
            }
        }
    }
}
