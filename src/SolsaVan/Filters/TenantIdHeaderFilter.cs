using System;
using System.Linq;
using PriraTor.AuthorityServer.Contracts.Response;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using NLog;

namespace SolsaVan.Filters
{
    /// <summary>
    ///     Ensures that the HTTP request has a "Tenant-Id" header, with the value matching the server's tenant ID.
    /// </summary>
    public class TenantIdHeaderFilter
    {
        /// <summary>
        ///     Checks that the request has the correct "Tenant-Id" header
        /// </summary>
        /// <seealso cref="Microsoft.AspNetCore.Mvc.Filters.ActionFilterAttribute" />
        public class CheckTenantIdHeader : ActionFilterAttribute
        {
            private const string TENANT_ID_KEY = "Tenant-Id";
            private static ILogger _logger = LogManager.GetCurrentClassLogger();

            private readonly string _tenantId;
            
            /// <summary>
            ///     Stores a copy of the tenant ID string for comparison in <see cref="OnActionExecuting" />.
            /// </summary>
            /// <param name="tenant_id">The tenant ID the server is running with.</param>
            public CheckTenantIdHeader(string tenant_id)
            {
                _tenantId = tenant_id;
            }
            
            /// <inheritdoc cref="ActionFilterAttribute.OnActionExecuting(ActionExecutingContext)" />
            public override void OnActionExecuting(ActionExecutingContext context)
            {
                var request_path = context.HttpContext.Request.Path.Value;
                // Apply this filter to everything except the login request - they are, after all, not able to send "Tenant-Id": ...
                if (!(request_path == "/api/v1/users/login" || request_path == "/api/v1/users/checklogin"))
                {
                    // Check that we have a tenant-id header in the request
                    if (context.HttpContext.Request.Headers.ContainsKey(TENANT_ID_KEY))
                    {
                        // Check that the tenant-id supplied matches the server's tenant ID
                        var provided_tenant_id = context.HttpContext.Request.Headers[TENANT_ID_KEY].First();
                        
                        if (provided_tenant_id.Equals(_tenantId))
                        {
                            // If the tenant ID is correct, then allow the request to continue
                            base.OnActionExecuting(context);
                        }
                        else
                        {
                            _logger.Warn("Invalid Tenant-ID supplied for request: " + request_path);
                            
                            //Return an error indicating the supplied tenant ID is incorrect
                            context.Result = CreateErrorResult(403, "INVALID_TENANT_ID", "The supplied tenant ID is not valid.");
                        }
                    }
                    else
                    {
                        _logger.Warn("No Tenant-ID supplied for request: " + request_path);

                        //Return an error message indicating that the tenant ID is missing
                        context.Result = CreateErrorResult(403, "MISSING_TENANT_ID", "There was no tenant ID supplied.");
                    }
                }
            }

            private JsonResult CreateErrorResult(int status_code, string error_code, string error_message)
            {
                var result = new JsonResult(new ErrorResponse { ErrorCode = error_code, ErrorMessage = error_message });
                result.StatusCode = status_code;
                return result;
            }
        }
    }
}
