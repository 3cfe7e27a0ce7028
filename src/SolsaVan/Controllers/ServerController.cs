/*
 * Serves a single GET at api/v1/server/info that returns the ServerInfo built by CommonFunctions,
 * with NoStore keeping clients from caching it.
 */
using PriraTor.AuthorityServer.Contracts.Models;
using Microsoft.AspNetCore.Mvc;
using NLog;

namespace SolsaVan.Controllers
{
    [Route("api/v1/server")]
    public class ServerController : ControllerBase
    {
        private static ILogger _logger = LogManager.GetCurrentClassLogger();

        public ServerController()
        {
        }

        [HttpGet("info")]
        [ResponseCache(Location = ResponseCacheLocation.Client, NoStore = true)]
        public ServerInfo GetServerInfo()
        {
            return CommonFunctions.GetServerInfo();
        }
    }
}
