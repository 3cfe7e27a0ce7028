/*
 * Exposes the licensing endpoints under api/v1/licensing, turning each request body into a
 * ClientDetails and handing it to the shared LicensePoolManager. Grab and GetFile first ask the
 * manager for an existing record under the client's ID and pass whether one was found as a renew
 * flag. Heartbeat returns that record, and Release looks it up and disconnects it. Every action
 * reports failure in the returned body rather than through an HTTP error status.
 */
using PriraTor.AuthorityServer.Contracts.Models;
using PriraTor.AuthorityServer.Contracts.Request;
using PriraTor.AuthorityServer.Contracts.Response;
using SolsaVan.Licensing;
using SolsaVan.Settings;
using Microsoft.AspNetCore.Mvc;
using NLog;
using System;

namespace SolsaVan.Controllers
{
    [Route("api/v1/licensing")]
    public class LicensingController : ControllerBase
    {
        private static ILogger _logger = LogManager.GetCurrentClassLogger();

        private readonly ServerSettings _serverSettings;
        /// <summary>
        /// All license state these endpoints read or change lives in this injected manager, not in
        /// the controller.
        /// </summary>
        private LicensePoolManager _licenseManager;

        public LicensingController(ServerSettings settings, LicensePoolManager manager)
        {
            _serverSettings = settings;
            _licenseManager = manager;
        }

        /// <summary>
        /// Check out a license from this server
        /// </summary>
        [HttpPost, Route("Grab", Name = "Grab")]
        [ResponseCache(Location = ResponseCacheLocation.Client, NoStore = true)]
        public WebApiResult<ClientDetails> GrabLicense([FromBody]LicensingGrabRequest grab_request)
        {
            _logger.Debug("Licensing Grab license");

            // The ID is not assigned here, so client.ID is whatever ClientDetails provides once
            // these five fields are set.
            var client = CreateClientDetails(grab_request);
            // renew is true when the manager already returns a record for this ID, so GrabLicense
            // is told whether the client was already known.
            var renew = _licenseManager.FindAndRenewClientLicense(client.ID) != null;
            var client_network_keys = new[] { grab_request.NetworkKey };

            var granted = false;
            // The outcome comes back through the ref flag; the returned message is only used when
            // the grab fails.
            var message = _licenseManager.GrabLicense(renew, client_network_keys, client, ref granted);

            // On success the reply echoes the ClientDetails built from the request, not a record
            // held by the manager.
            if (granted)
                return WebApiResult<ClientDetails>.Success(client);

            return WebApiResult<ClientDetails>.Failure(message);
        }

        [HttpPost, Route("Heartbeat", Name = "Heartbeat")]
        [ResponseCache(Location = ResponseCacheLocation.Client, NoStore = true)]
        public WebApiResult<ClientDetails> ServerHeartbeat([FromBody]LicensingHeartbeatRequest heartbeat_request)
        {
            var client = CreateClientDetails(heartbeat_request);

            // Unlike Grab, the reply is the manager's own record, so an unknown client gets the
            // Not connected failure.
            var client_details = _licenseManager.FindAndRenewClientLicense(client.ID);

            if (client_details != null)
            {
                _logger.Info("Heartbeat message successful for client {0}", client.ID);
                return WebApiResult<ClientDetails>.Success(client_details);
            }

            _logger.Warn("Heartbeat message failed for client {0}", client.ID);
            return WebApiResult<ClientDetails>.Failure("Not connected");
        }

        [HttpPost, Route("Release", Name = "Release")]
        [ResponseCache(Location = ResponseCacheLocation.Client, NoStore = true)]
        public WebApiResult ReleaseLicense([FromBody]LicensingReleaseRequest release_request)
        {
            var client = CreateClientDetails(release_request);

            var client_details = _licenseManager.FindClientFromID(client.ID);

            // DisconnectClient runs only when a record exists; a missing client and a refused
            // disconnect give the same failure.
            if (client_details != null && _licenseManager.DisconnectClient(client_details))
            {
                _logger.Info("Release license successful for client {0}", client.ID);
                return WebApiResult.Success();
            }

            _logger.Warn("Release license failed for client {0}", client.ID);
            return WebApiResult.Failure("Not connected");
        }

        [HttpPost, Route("GetFile", Name = "GetFile")]
        [ResponseCache(Location = ResponseCacheLocation.Client, NoStore = true)]
        public LicensingGetFileResponse GetFile([FromBody]LicensingGetFileRequest get_file_request)
        {
            _logger.Debug("Licensing GetFile");
            var client = CreateClientDetails(get_file_request);

            var renew = _licenseManager.FindAndRenewClientLicense(client.ID) != null;

            // A null key is the only failure signal checked below, so error is copied into the
            // response only then.
            var (key, error) = _licenseManager.GetFile(client, renew);

            var response = new LicensingGetFileResponse
            {
#pragma warning disable CS0612 // Type or member is obsolete
                Timestamp = DateTime.UtcNow
#pragma warning restore CS0612 // Type or member is obsolete
            };

            if (key != null)
            {
                response.ok = true;
                response.result = key;
            }
            else
            {
                response.ok = false;
                response.ErrorMessage = error;
            }

            return response;
        }

        private ClientDetails CreateClientDetails(LicensingRequestModel request_model)
        {
            return new ClientDetails
            {
                ComputerName = request_model.ComputerName,
                ConnectedSince = request_model.ConnectedSince,
                DomainName = request_model.DomainName,
                UserName = request_model.UserName,
                LastCheck = request_model.LastCheck
            };
        }

        /// <summary>
        /// ServerDataPath is read from a static member of ServerSettings, while the other values
        /// come from the injected instance.
        /// </summary>
        private LicenseServerInfo GetServerInfo()
        {
            return new LicenseServerInfo
            {
                ServerName = CommonFunctions.GetServerNameWithDomain(),
                ServerDataPath = ServerSettings.ServerDataPath,
                PoolDataPath = _serverSettings.PoolDataPath,
                LogFile = _serverSettings.LogFilePath,
                LicenseServerPort = _serverSettings.LicenseServerPort,
                WebServerScheme = _serverSettings.WebServerScheme,
                WebServerPort = _serverSettings.WebServerPort
            };
        }
    }
}
