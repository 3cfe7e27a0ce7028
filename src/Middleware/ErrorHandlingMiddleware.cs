/*
 * Wraps every later stage of the ASP.NET Core request pipeline in a try-catch, so an exception
 * thrown downstream is logged through NLog and turned into a status code rather than escaping. The
 * exception is swallowed, not rethrown, and nothing is written to the response body.
 */
using Microsoft.AspNetCore.Http;
using NLog;
using System;
using System.Threading.Tasks;

namespace PriraTor.AuthorityServer.Middleware
{
    /// <summary>
    /// Customised expetion handling class to be used by server, implements the 'try-catch' to output exceptions as specified in the:
    /// NLog.config file
    /// </summary>
    public class ErrorHandlingMiddleware
    {
        private RequestDelegate Next
        {
            get;
        }
        private readonly NLog.ILogger _logger = NLog.LogManager.GetCurrentClassLogger();
        public ErrorHandlingMiddleware( RequestDelegate next )
        {
            this.Next = next;
        }

        public async Task Invoke( HttpContext context )
        {
            try
            {
                await Next.Invoke( context );
            }
            catch ( Exception ex )
            {
                _logger.Error( ex, "Uncaught exception: " + ex.Message );
                // Only this exception type maps to 404; any other exception becomes a 500.
                if ( ex is SolsaVan.Exceptions.NotFoundException )
                {
                    context.Response.StatusCode = StatusCodes.Status404NotFound;
                }
                else
                {
                    context.Response.StatusCode = StatusCodes.Status500InternalServerError;
                }
            }
        }
    }
}
