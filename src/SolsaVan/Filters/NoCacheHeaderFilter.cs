using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace SolsaVan.Filters
{
    /// <summary>
    /// Adds no-cache headers to response.
    /// </summary>
    /// <seealso cref="Microsoft.AspNetCore.Mvc.Filters.ActionFilterAttribute" />
    public class NoCacheHeaderFilter : ActionFilterAttribute
    {
        /// <summary>
        /// Called after the action method and before the action result.
        /// </summary>
        /// <param name="actionExecutedContext">Provides access to the action result.</param>
        public override void OnActionExecuted(ActionExecutedContext actionExecutedContext)
        {
            // Only GET responses are marked. Responses to other methods keep whatever caching
            // headers they already carry.
            if (actionExecutedContext.HttpContext.Request.Method == "GET" && actionExecutedContext.HttpContext.Response != null)
            {
                actionExecutedContext.HttpContext.Response.Headers["Cache-Control"] = "no-cache, no-store, must-revalidate"; // HTTP 1.1.
                actionExecutedContext.HttpContext.Response.Headers["Pragma"] = "no-cache"; // HTTP 1.0.
                if (actionExecutedContext.HttpContext.Response != null)
                    actionExecutedContext.HttpContext.Response.Headers["Expires"] = "-1";
            }
        }
    }
}
