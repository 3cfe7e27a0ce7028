/*
 * Signs users in over HTTP and returns a signed JWT. The user is looked up by name, and the stored
 * password is compared with an HMAC of the supplied one. An unknown user or a wrong password gives
 * 401. Otherwise the token carries the user's name and role claims, and its lifetime and signing
 * key come from the injected settings.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.IdentityModel.Tokens;
using NLog;
using PriraTor.AuthorityServer.ConfigurationClasses;
using PriraTor.AuthorityServer.Contracts.Request;
using PriraTor.AuthorityServer.Contracts.Response;
using SolsaVan.Database;
using SolsaVan.Settings;

namespace SolsaVan.Controllers
{
    [Route("api/v1/users")]
    public class UsersController : ControllerBase
    {
        private static ILogger _logger = LogManager.GetCurrentClassLogger();

        private readonly SqliteUsersDB _db;
        private readonly ServerSettings _serverSettings;
        private readonly AuthenticationSettings _config;

        public UsersController(AuthenticationSettings config, SqliteUsersDB db, ServerSettings serverSettings)
        {
            _config = config;
            _db = db;
            _serverSettings = serverSettings;
        }

        /// <summary>
        /// Signs a user in: the bearer token for the [Authorize] routes
        /// </summary>
        [HttpPost("login", Name = "Login")]
        [ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult Login([FromBody]LoginRequest login_request)
        {
            // A null request looks up the empty user name. The stored password is an HMAC under
            // the fixed key in SqliteUsersDB, so the supplied password is hashed the same way and
            // the two hashes are compared.
            var user = _db.FindUser(login_request?.Username ?? "");
            if (user == null || user.Password != CommonFunctions.CalculateHmacHash(login_request.Password ?? "", SqliteUsersDB.PASSWORD_HASH_KEY))
            {
                _logger.Warn("Failed login for user '{0}'", login_request?.Username);
                return Unauthorized();
            }

            // The issuer is passed as both issuer and audience, so whatever validates these tokens
            // must expect that value for both. The token lasts LoginTokenExpiryMinutes from now
            // and is signed with HMAC-SHA256 over the UTF-8 bytes of the configured key.
            var token = new JwtSecurityToken(_config.Issuer,
                                             _config.Issuer,
                                             new[] { new Claim(ClaimTypes.Name, user.Username), new Claim(ClaimTypes.Role, user.Role) },
                                             expires: DateTime.UtcNow.AddMinutes(_serverSettings.LoginTokenExpiryMinutes),
                                             signingCredentials: new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_config.Key)), SecurityAlgorithms.HmacSha256));

            _logger.Info("User '{0}' signed in", user.Username);
            return Ok(new LoginResponse { Token = new JwtSecurityTokenHandler().WriteToken(token) });
        }
    }
}
