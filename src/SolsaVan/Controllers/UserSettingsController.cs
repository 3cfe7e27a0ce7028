/*
 * Exposes an authorized HTTP API under api/v1/usersettings that reads, saves and deletes per-user
 * settings held in a SqliteUserSettingsDB. Each action logs at debug level, then makes sure the
 * request concerns the signed-in user before the database changes anything. Get and save compare
 * the username from the route or body with User.Identity.Name and answer Forbid on a mismatch.
 * Delete instead looks for the setting id among the caller's own settings.
 */
using PriraTor.AuthorityServer.ConfigurationClasses;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NLog;
using System.Collections.Generic;
using System.Linq;
using PriraTor.AuthorityServer.Contracts.Models;
using PriraTor.AuthorityServer.Contracts.Request;
using PriraTor.AuthorityServer.Contracts.Response;
using SolsaVan.Database;
using SolsaVan.Settings;

namespace SolsaVan.Controllers
{
    [Route("api/v1/usersettings")]
    public class UserSettingController : ControllerBase
    {
        private readonly SqliteUserSettingsDB _db;
        private readonly ServerSettings _serverSettings;
        private readonly AuthenticationSettings _config;

        private static ILogger _logger = LogManager.GetCurrentClassLogger();

        public UserSettingController(AuthenticationSettings config, SqliteUserSettingsDB db, ServerSettings serverSettings)
        {
            _config = config;
            _db = db;
            _serverSettings = serverSettings;
        }

        /// <summary>
        /// Get all settings of a user
        /// </summary>
        [HttpGet("{username}", Name = "GetUserSettings")]
        [Authorize]
        [ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
        public ActionResult<List<UserSetting>> GetUserSettings(string username)
        {
            _logger.Debug("UserController: GetUsers");
            // The string comparison is ordinal and case-sensitive, so a request for "alice" from a
            // caller signed in as "Alice" is forbidden.
            if (username != User.Identity.Name)
            {
                return Forbid();
            }

            var userSettings = _db.GetUserSettings(username);

            // Materialising into a List lets the result convert implicitly to ActionResult of
            // List.
            return userSettings.ToList();
        }

        /// <summary>
        /// Save a single user setting
        /// </summary>
        [HttpPost("", Name = "SetUserSetting")]
        [Authorize]
        public ActionResult<UserSetting> SetUserSetting([FromBody]UserSettingSetRequest userSettingModel)
        {
            _logger.Debug("UserSettingController: SetUserSetting '{0}'", userSettingModel.Name);
            if (userSettingModel.Username != User.Identity.Name)
            {
                return Forbid();
            }

            // The database's returned setting becomes the response body through the implicit
            // ActionResult conversion.
            return _db.SetUserSetting(userSettingModel.Username, userSettingModel.Name, userSettingModel.Value);
        }

        /// <summary>
        /// Save multiple user setting
        /// </summary>
        [HttpPost("Settings", Name = "SetUserSettings")]
        [Authorize]
        public ActionResult<bool> SetUserSettings([FromBody]UserSettingsSetRequest userSettingsModel)
        {
            _logger.Debug("UserSettingController: SetUserSetting '{0}'", userSettingsModel.Username);
            if (userSettingsModel.Username != User.Identity.Name)
            {
                return Forbid();
            }

            // The whole list of names is passed with one single value.
            return _db.SetUserSettings(userSettingsModel.Username, userSettingsModel.Names, userSettingsModel.Value);
        }

        /// <summary>
        /// Delete a specific user setting
        /// </summary>
        /// <param name="userSettingId"></param>
        [HttpDelete("{userSettingId}", Name = "DeleteUserSetting")]
        [Authorize]
        public IActionResult DeleteUserSetting(string userSettingId)
        {
            _logger.Debug("UserController: Deleting user setting '{0}'", userSettingId);

            // Short-circuiting means the delete only runs when the id is among the caller's own
            // settings, so another user's id gets 404. Ids are compared as strings, e.g. ID 42
            // matches route "42".
            if (_db.GetUserSettings(User.Identity.Name).Any(setting => setting.ID.ToString() == userSettingId) && _db.DeleteUserSetting(userSettingId))
            {
                return StatusCode(204);
            }
            else
            {
                // Reached both when the setting is not the caller's and when the database delete
                // reports failure.
                _logger.Warn("Failed to delete user {0}", userSettingId);
                return NotFound();
            }
        }
    }
}
