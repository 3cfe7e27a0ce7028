/*
 * Builds the ErrorResponse body that pairs the name of a status code with a message.
 */
using PriraTor.AuthorityServer.Contracts.Response;
using System.Net;

namespace PriraTor.AuthorityServer.Utils
{
    public static class ActionResultErrorHelper
    {
        public static ErrorResponse CreateErrorResponse(HttpStatusCode status_code, string error_message)
        {
            return new ErrorResponse()
                   {
                       ErrorCode = status_code.ToString(),
                       ErrorMessage = error_message
                   };
        }
    }
}
