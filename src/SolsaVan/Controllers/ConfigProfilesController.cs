/*
 * Exposes config profile management under api/v1/config and hands every operation to one injected
 * ConfigProfileManager, which holds the profile data. Read endpoints return the manager's Profiles
 * map. That map is keyed by profile name, then by an inner string key that leads to FileDetails.
 * Import, rename and delete first ask the manager to do the work, then call UpdateProfileData,
 * which forces a rescan and returns the refreshed map, so the client sees the post-change state in
 * one round trip. In these admin endpoints, failures become 400 responses that carry the error
 * text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using PriraTor.AuthorityServer.Contracts.Models;
using PriraTor.AuthorityServer.Contracts.Request;
using PriraTor.AuthorityServer.Utils;
using SolsaVan.ConfigProfiles;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NLog;

namespace SolsaVan.Controllers
{
    [Route("api/v1/config")]
    public class ConfigProfilesController : ControllerBase
    {
        /// <summary>
        /// Static NLog logger shared by every instance of the controller.
        /// </summary>
        private static ILogger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Supplied by dependency injection; the controller keeps no profile state of its own, so
        /// each response reflects whatever the manager holds at call time.
        /// </summary>
        private ConfigProfileManager _configManager;

        public ConfigProfilesController(ConfigProfileManager manager)
        {
            _configManager = manager;
        }

        /// <summary>
        /// Gets a list of Config Profiles. 
        /// </summary>
        [Route("profiles", Name = "GetProfiles")]
        [HttpGet]
        [ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
        public Dictionary<string, Dictionary<string, FileDetails>> GetProfiles()
        {
            _logger.Debug($"ConfigProfilesController: GetProfiles");
            // Serialized straight from the manager's Profiles property; the NoStore response cache
            // setting keeps clients from reusing an older listing after a rescan.
            return _configManager.Profiles;
        }

        /// <summary>
        /// Checks the file system for the latest Config Profile info.
        /// </summary>
        [Route("profiles", Name = "UpdateProfileInfo")]
        [HttpPut]
        public Dictionary<string, Dictionary<string, FileDetails>> UpdateProfileData()
        {
            _logger.Debug($"ConfigProfilesController: UpdateProfileInfo");
            // The true flag is forwarded unchanged; the rescan must finish before GetProfiles runs
            // so that the returned map includes the latest file-system state.
            _configManager.UpdateProfiles(true);
            return GetProfiles();
        }

        /// <summary>
        /// Gets the files for the given profile that need to be updated.
        /// </summary>
        [Route("updates", Name = "GetUpdates")]
        [HttpPost]
        public IList<ConfigProfileUpdate> GetUpdates([FromBody] ConfigProfileUpdateRequest request)
        {
            _logger.Debug($"ConfigProfilesController: GetUpdates");
            // A body that fails to bind gives a null request; an empty list is returned instead of
            // an error, so the caller just sees nothing to update.
            if (request == null)
                return new List<ConfigProfileUpdate>();

            // Profile names and the NewerThan cutoff pass through unchanged; all filtering is done
            // by the manager.
            return _configManager.FindFilesToUpdate(request.ProfileNames, request.NewerThan);
        }

        /// <summary>
        /// Lifts the request size limit because the whole upload body is read into memory below.
        /// </summary>
        [DisableRequestSizeLimit]
        [Route("profiles/{config_profile_name}/Report", Name = "CreateImportConfigProfileReport")]
        [HttpPost]
        [Authorize(Roles = "Admin")]
        public IActionResult CreateImportConfigProfileReport(string config_profile_name)
        {
            _logger.Debug("ConfigProfilesController: CreateImportConfigProfileReport");

            try
            {
                var memoryStream = new MemoryStream();
                // The payload is the raw request body, not a bound model; it is buffered
                // completely and handed to the manager as a byte array.
                Request.Body.CopyTo(memoryStream);
                byte[] byteBuffer = memoryStream.ToArray();

                // Builds a report for the uploaded profile but, unlike ImportConfigProfile, does
                // not rescan the profile list afterwards; the true flag is forwarded as is.
                var response = _configManager.CreateImportConfigProfileReport(config_profile_name, byteBuffer, true);
                return Ok(response);
            }
            catch(Exception e)
            {
                _logger.Error(e, "Report Generation failed");
                // Any exception, whether from reading the body or from the manager, becomes a 400
                // with the exception message appended.
                return BadRequest(ActionResultErrorHelper.CreateErrorResponse(HttpStatusCode.BadRequest, $"Could not create report: {e.Message}"));
            }
        }

        [DisableRequestSizeLimit]
        [Route("profiles/{config_profile_name}", Name = "ImportConfigProfile")]
        [HttpPost]
        [Authorize(Roles = "Admin")]
        public IActionResult ImportConfigProfile(string config_profile_name)
        {
            _logger.Debug("ConfigProfilesController: ImportConfigProfile");

            try
            {
                var memoryStream = new MemoryStream();
                Request.Body.CopyTo(memoryStream);
                byte[] byteBuffer = memoryStream.ToArray();

                // The import must succeed before UpdateProfileData rescans, so the response holds
                // the full profile map including the new profile.
                _configManager.ImportConfigProfile(config_profile_name, byteBuffer);
                return Ok(UpdateProfileData());
            }
            catch (Exception e)
            {
                _logger.Error(e, $"ConfigProfilesController: Config Profile import failed");
                return BadRequest(ActionResultErrorHelper.CreateErrorResponse(HttpStatusCode.BadRequest, $"Could not import config profile: {e.Message}"));
            }
        }

        /// <summary>
        /// Changes the folder name of a config profile
        /// </summary>
        /// <param name="config_profile_name">The current name of the config profile</param>
        /// <param name="new_config_profile_name">The new name of the profile</param>
        /// <returns>OK on success</returns>
        [Route("profiles/{config_profile_name}", Name = "EditConfigProfile")]
        [HttpPut]
        [Authorize(Roles = "Admin")]
        public IActionResult EditConfigProfile(string config_profile_name, [FromBody] string new_config_profile_name)
        {
            _logger.Debug("ConfigProfilesController: EditConfigProfile");

            try
            {
                // The manager reports expected failures as a returned string and unexpected ones
                // as exceptions; both paths end in a 400.
                string error = _configManager.EditConfigProfile(config_profile_name, new_config_profile_name);

                // A null or empty string means the rename succeeded, and the rescanned map is
                // returned.
                if (string.IsNullOrEmpty(error))
                {
                    return Ok(UpdateProfileData());
                }
                else
                {
                    _logger.Error(error);
                    return BadRequest(ActionResultErrorHelper.CreateErrorResponse(HttpStatusCode.BadRequest, $"Could not edit config profile: {error}"));
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, $"ConfigProfilesController: Editing Config Profile failed");
                return BadRequest(ActionResultErrorHelper.CreateErrorResponse(HttpStatusCode.BadRequest, $"Could not edit config profile: {e.Message}"));
            }
        }

        [Route("profiles/{config_profile_name}", Name = "DeleteConfigProfile")]
        [HttpDelete]
        [Authorize(Roles = "Admin")]
        public IActionResult DeleteConfigProfile(string config_profile_name)
        {
            _logger.Debug("ConfigProfilesController: DeleteConfigProfile");

            try
            {
                // Same contract as EditConfigProfile: an empty error string means the profile was
                // removed, and the refreshed map follows.
                string error = _configManager.DeleteConfigProfile(config_profile_name);

                if (string.IsNullOrEmpty(error))
                {
                    return Ok(UpdateProfileData());
                }
                else
                {
                    _logger.Error(error);
                    return BadRequest(ActionResultErrorHelper.CreateErrorResponse(HttpStatusCode.BadRequest, $"Could not delete config profile: {error}"));
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, $"ConfigProfilesController: Deleting Config Profile failed");
                return BadRequest(ActionResultErrorHelper.CreateErrorResponse(HttpStatusCode.BadRequest, $"Could not delete config profile: {e.Message}"));
            }
        }
    }
}
