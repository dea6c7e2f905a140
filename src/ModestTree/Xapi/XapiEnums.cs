using ModestTree;

namespace ModestTree.Xapi
{
    /// <summary>
    /// Values below 400 are library outcomes; values from 400 up equal the HTTP status they stand
    /// for.
    /// </summary>
    public enum XapiResponseCodes
    {
        /// <summary>
        /// Zero is the default of an unset response, distinct from any real outcome.
        /// </summary>
        Unassigned = 0,

        Success = 1,
        NotSupportedByImplementation = 2,
        ConnectionError = 3,
        UnknownError = 4,

        // HTTP catch-all response codes

        // 4xx: Client Error    
        BadRequest = 400,
        Unauthorized = 401, // You must be authenticated to access
        Forbidden = 403, // You authenticated but are not permitted
        NotFound = 404,
        Conflict = 409,
        PreconditionFailed = 412, // If-Match rejected due to E-Tag mismatch
        RequestEntityTooLarge = 413,
        TooManyRequests = 429,

        // 5xx: Server Error
        InternalServerError = 500,
        ServiceUnavailable = 503
    }

    /// <summary>
    /// Chooses how a JSON document update is sent; see ParseJsonOperation.
    /// </summary>
    public enum XapiJsonResourceOperations
    {
        Merge,
        Overwrite
    }

    public enum XapiHttpMethods
    {
        Get,
        Head,
        Post,
        Put,
        Delete
    }
}
