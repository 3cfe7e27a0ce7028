/*
 * Exposes REST endpoints under api/v1/licensing for reading and changing license files, license
 * pools, the machines assigned to pools and the machines put on hold. Every action hands its work
 * to the injected LicensePoolManager and turns the manager's answer into an HTTP result: a domain
 * object or model, a bool, a pool index, or an exception caught and reported with its message.
 * Domain objects are converted to API models by the two private converters. Lists are sorted with
 * an invariant, case-insensitive comparer, so clients get a stable order however names are cased.
 * Read endpoints disable response caching, and most write endpoints require the Admin role.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using SolsaVan.Licensing;
using System.IO;
using SolsaVan.Database;
using SolsaVan.Settings;
using PriraTor.AuthorityServer.Utils;
using NLog;
using PriraTor.AuthorityServer.Contracts.Models;

namespace SolsaVan.Controllers
{
    [Route("api/v1/licensing")]
    public class LicenseController : ControllerBase
    {
        private ServerSettings _settings;
        private LicensePoolManager _licenseManager;
        private IAuditDB _auditDB;

        /// <summary>
        /// All three dependencies come from the ASP.NET Core container. The manager holds the
        /// licensing state that every endpoint reads or changes.
        /// </summary>
        public LicenseController(ServerSettings settings, LicensePoolManager manager, IAuditDB auditDB)
        {
            _settings = settings;
            _licenseManager = manager;
            _auditDB = auditDB;
        }

        /// <summary>
        /// Returns a fixed ServerMode.OK without touching the manager, so it answers even when
        /// licensing state is unavailable. Disabling the cache makes each check reach the server.
        /// </summary>
        [Route("server-check"), HttpGet, ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
        public ServerMode ServerCheck()
        {
            _logger.Debug("LicenseController: ServerCheck");
            return ServerMode.OK;
        }

        [Route("status"), HttpGet, ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
        public LicensingStatus Status()
        {
            _logger.Debug("LicenseController: Status");

            // One ServerStatus call supplies files, pools and on-hold entries, so all three lists
            // come from the same snapshot. Sorting is case-insensitive: files "b.lic" and "A.lic"
            // come back as "A.lic", "b.lic".
            var poolStatus = _licenseManager.ServerStatus();
            return new LicensingStatus
            {
                Server = CommonFunctions.GetServerInfo(),
                LicenseFiles = poolStatus.LicenseFiles
                    .OrderBy(f => f.FileName, StringComparer.InvariantCultureIgnoreCase)
                    .Select(license => ConvertLicenseFileToModel(license))
                    .ToList(),
                Pools = poolStatus.Pools
                    .OrderBy(p => p.Name, StringComparer.InvariantCultureIgnoreCase)
                    .Select(pool => ConvertLicensePoolToModel(pool))
                    .ToList(),
                OnHold = poolStatus.OnHold
                    .OrderBy(e => e.MachineName, StringComparer.InvariantCultureIgnoreCase)
                    .ToList()
            };
        }


        // License files endpoints

        [Route("license-files"), HttpGet, Authorize, ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
        public IList<LicenseFileModel> GetLicenseFiles()
        {
            _logger.Debug("LicenseController: license-files");
            // Builds the same file listing shown by Status, but from GetLicenseFiles instead of a
            // full server snapshot.
            return _licenseManager.GetLicenseFiles()
                .OrderBy(f => f.FileName, StringComparer.InvariantCultureIgnoreCase)
                .Select(file => ConvertLicenseFileToModel(file))
                .ToList();
        }

        [Route("license-files"), HttpPut, Authorize]
        public IList<LicenseFileModel> RefreshLicenseFiles()
        {
            _logger.Debug("LicenseController: RefreshLicenseFiles");

            // Changes nothing in this method and returns exactly what the GET on the same route
            // returns.
            return GetLicenseFiles();
        }

        [Route("license-files/Upload/{fileName}/{seatCount}", Name = "UploadLicenseFile"), HttpPost, Authorize(Roles = "Admin")]
        public IActionResult UploadLicenseFile(string fileName, int seatCount)
        {
            _logger.Debug("LicenseController: AddLicenseFile");
            try
            {
                // The whole request body is copied into memory and passed to the manager as a byte
                // array. The file name and seat count come from the route, not the body.
                var memStream = new MemoryStream();
                Request.Body.CopyTo(memStream);
                var fileContent = memStream.ToArray();
                // Any exception from reading the body or adding the file is caught below and
                // becomes a 400 carrying the exception message.
                _licenseManager.AddLicenseFile(fileName, seatCount, fileContent);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "LicenseController: File upload failed");
                return BadRequest(ActionResultErrorHelper.CreateErrorResponse(System.Net.HttpStatusCode.BadRequest, $"File upload failed: {ex.Message}"));
            }

            // On success the caller gets the refreshed, sorted file list, so the new file is
            // visible without a second request.
            return Ok(this.GetLicenseFiles());
        }

        /// <summary>
        /// The min(1) constraint means index 0 or a negative index never matches this route. Only
        /// Count from the body reaches the manager; FileName is used only in the log line.
        /// </summary>
        [Route("license-files/{fileIndex:int:min(1)}", Name = "UpdateLicenseFile"), HttpPut, Authorize(Roles = "Admin")]
        public IActionResult UpdateLicenseFile(int fileIndex, [FromBody]LicenseFileModel fileData)
        {
            _logger.Debug("LicenseController: UpdateLicenseFile {0}, '{1}'", fileIndex, fileData.FileName);
            try
            {
                // Exceptions from the manager, for example for an unknown index, are turned into a
                // 400 below.
                _licenseManager.UpdateLicenseFile(fileIndex, fileData.Count);
                return StatusCode(204);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "LicenseController: Updating license file failed");
                return BadRequest(ActionResultErrorHelper.CreateErrorResponse(System.Net.HttpStatusCode.InternalServerError, $"Updating license file failed: {ex.Message}"));
            }
        }

        [Route("license-files/{originalFileIndex:int:min(1)}/Renew/{newFileIndex:int:min(1)}", Name = "RenewLicenseFile"),
            HttpPost, Authorize(Roles = "Admin")]
        public IActionResult RenewLicenseFile(int originalFileIndex, int newFileIndex)
        {
            _logger.Debug("LicenseController: RenewLicenseFile {0}, '{1}'", originalFileIndex, newFileIndex);
            try
            {
                // Equal indices are rejected with 409 before the manager is called, so a file is
                // never renewed by itself.
                if(originalFileIndex == newFileIndex)
                {
                    _logger.Info("Identical file supplied for renewal, no action required");
                    return StatusCode(409, ActionResultErrorHelper.CreateErrorResponse(System.Net.HttpStatusCode.Conflict, $"Identical file supplied for renewal, no action required"));
                }

                // The manager signals an ordinary failure by returning false, which becomes a 500.
                // An exception instead becomes a 400 through the catch block.
                if (_licenseManager.RenewLicenseFile(originalFileIndex, newFileIndex))
                {
                    return StatusCode(204);
                }
                else
                {
                    return StatusCode(500, ActionResultErrorHelper.CreateErrorResponse(System.Net.HttpStatusCode.InternalServerError, $"Identical file supplied for renewal, no action required"));
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "LicenseController: Renewing license file failed");
                return BadRequest(ActionResultErrorHelper.CreateErrorResponse(System.Net.HttpStatusCode.BadRequest, $"Renewing license file failed: {ex.Message}"));
            }

        }

        [Route("license-files/{fileIndex:int:min(1)}", Name = "DeleteLicenseFile"), HttpDelete, Authorize(Roles = "Admin")]
        public IActionResult DeleteLicenseFile(int fileIndex)
        {
            _logger.Debug("LicenseController: DeleteLicenseFile {0}", fileIndex);
            try
            {
                // A true result means the file was removed. False gives a bare 500 with no body,
                // and an exception gives a 500 with the message.
                if (_licenseManager.DeleteLicenseFile(fileIndex))
                {
                    return StatusCode(204);
                }
                else
                {
                    return StatusCode(500);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "LicenseController: Renewing license file failed");
                return StatusCode(500, ActionResultErrorHelper.CreateErrorResponse(System.Net.HttpStatusCode.InternalServerError, $"Renewing license file failed: {ex.Message}"));
            }
        }


        // License pool endpoints

        [Route("license-pools/{poolIndex:int:min(1)}", Name = "GetPoolByID"), HttpGet, Authorize, ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult GetLicensePool(int poolIndex)
        {
            _logger.Debug("LicenseController: GetLicensePool {0}", poolIndex);
            // A null pool means no pool has this index, reported as 404.
            var pool = _licenseManager.GetLicensePoolByIndex(poolIndex);
            if (pool == null)
            {
                return NotFound(ActionResultErrorHelper.CreateErrorResponse(System.Net.HttpStatusCode.NotFound, $"The license pool supplied does not exist"));
            }
            return Ok(ConvertLicensePoolToModel(pool));
        }

        [Route("license-pools", Name = "LicensePools"), HttpPost, Authorize(Roles = "Admin")]
        public IActionResult AddLicensePool([FromBody] LicensePoolModel new_pool)
        {
            _logger.Debug("LicenseController: AddLicensePool '{0}'", new_pool.Name);

            // Only these five fields are copied from the request model; PoolIndex, Clients,
            // Machines and License in the body are ignored. The manager returns the new pool's
            // index, and a negative value means the pool was not added.
            var poolIndex = _licenseManager.AddLicensePool(new LicensePool
            {
                Name = new_pool.Name,
                Notes = new_pool.Notes,
                LicenseFileName = new_pool.LicenseFileName,
                LicenseFileIndex = new_pool.LicenseFileIndex,
                LicenseCount = new_pool.LicenseCount
            });

            if (poolIndex >= 0)
            {
                _logger.Info("Added license pool '{0}'", new_pool.Name);
                // The pool is read back from the manager so the response shows what was actually
                // stored, including fields the manager fills in. The Location header is built from
                // the GetPoolByID route with the returned index.
                new_pool = ConvertLicensePoolToModel(_licenseManager.GetLicensePoolByIndex(poolIndex));
                return Created(Url.Link("GetPoolByID", new { poolIndex }), new_pool);
            }
            else
            {
                var message = $"Failed to add license pool '{new_pool.Name}'";
                _logger.Error(message);
                return StatusCode(409, ActionResultErrorHelper.CreateErrorResponse(System.Net.HttpStatusCode.InternalServerError, message));
            }
        }

        [Route("license-pools/{poolIndex:int:min(1)}", Name = "DeleteLicensePool"), HttpDelete, Authorize(Roles = "Admin")]
        public IActionResult DeleteLicensePool(int poolIndex)
        {
            _logger.Debug("LicenseController: DeleteLicensePool {0}", poolIndex);

            if (_licenseManager.DeleteLicensePool(poolIndex))
            {
                return StatusCode(204);
            }
            else
            {
                return NotFound(ActionResultErrorHelper.CreateErrorResponse(System.Net.HttpStatusCode.NotFound, $"The license pool supplied does not exist"));
            }
        }

        [Route("license-pools/{poolIndex:int:min(1)}", Name = "UpdateLicensePool"), HttpPut, Authorize]
        public IActionResult UpdateLicensePool(int poolIndex, [FromBody] LicensePool poolData)
        {
            _logger.Debug("LicenseController: UpdateLicensePool {0}, '{1}'", poolIndex, poolData.Name);
            try
            {
                // The body is bound straight to the LicensePool domain type. The route index
                // selects the pool, and only name, file index, count and notes are passed on. Any
                // exception becomes a 400.
                _licenseManager.UpdateLicensePool(poolIndex, poolData.Name, poolData.LicenseFileIndex, poolData.LicenseCount, poolData.Notes);
                return Ok();
            }
            catch (Exception ex)
            {
                return BadRequest(ActionResultErrorHelper.CreateErrorResponse(System.Net.HttpStatusCode.NotFound, $"Could not update the license pool: {ex.Message}"));
            }
        }

        [Route("license-pools/{poolIndex:int:min(1)}/machines", Name = "AddMachineToPool"), HttpPost, Authorize]
        public IActionResult AddMachineToPool(int poolIndex, [FromBody] Machine machine)
        {
            _logger.Debug("LicenseController: AddMachineToPool {0}, '{1}'", poolIndex, machine.MachineName);
            try
            {
                // The Location link uses the machine name lowercased with invariant culture.
                // Whether that link finds the machine depends on how IndexOfMachine compares
                // names.
                _licenseManager.AddMachineToPool(poolIndex, machine.MachineName);
                return Created(Url.Link("GetMachineInPool", new { poolIndex, machineName = machine.MachineName.ToLowerInvariant() }), new { machine.MachineName });
            }
            catch (Exception ex)
            {
                return BadRequest(ActionResultErrorHelper.CreateErrorResponse(System.Net.HttpStatusCode.NotFound, $"Could not add machine to the pool: {ex.Message}"));
            }
        }

        [Route("license-pools/{poolIndex:int:min(1)}/machines/{machineName}", Name = "GetMachineInPool")]
        [HttpGet, Authorize, ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
        public ActionResult<string> GetMachineInPool(int poolIndex, string machineName)
        {
            _logger.Debug("LicenseController: GetMachineInPool {0}, '{1}'", poolIndex, machineName);
            var pool = _licenseManager.GetLicensePoolByIndex(poolIndex);
            // IndexOfMachine returns -1 for a machine that is absent. A missing pool and a missing
            // machine give the same 404.
            if (pool == null || pool.IndexOfMachine(machineName) == -1)
            {
                return NotFound(ActionResultErrorHelper.CreateErrorResponse(System.Net.HttpStatusCode.NotFound, "The machine is not in the license pool"));
            }
            // Returns the name as stored in the pool, which can differ from the request's
            // machineName if the lookup ignores case.
            return pool.Machines[pool.IndexOfMachine(machineName)];
        }

        [Route("license-pools/{poolIndex:int:min(1)}/machines/{machineName}", Name = "RemoveMachineFromPool")]
        [HttpDelete, Authorize(Roles = "Admin")]
        public IActionResult RemoveMachineFromPool(int poolIndex, string machineName)
        {
            _logger.Debug("LicenseController: RemoveMachineFromPool {0}, '{1}'", poolIndex, machineName);
            // False covers both an unknown pool and a machine that is not in the pool. Either case
            // is reported as 404.
            if (_licenseManager.RemoveMachineFromPool(poolIndex, machineName))
            {
                return StatusCode(204);
            }
            else
            {
                return NotFound(ActionResultErrorHelper.CreateErrorResponse(System.Net.HttpStatusCode.NotFound, "Could not remove machine from the pool"));
            }
        }


        // On Hold endpoints

        [Route("on-hold/machines/{machineName}", Name = "PutMachineOnHold"), HttpPut, Authorize]
        public IActionResult PutMachineOnHold(string machineName, [FromBody] Machine machine)
        {
            // Only the machine name from the route is used; the bound body is not read. A false
            // result from the manager becomes 404.
            _logger.Debug("LicenseController: PutMachineOnHold '{0}'", machineName);
            if (_licenseManager.PutMachineOnHold(machineName))
            {
                return StatusCode(204);
            }
            else
            {
                return NotFound(ActionResultErrorHelper.CreateErrorResponse(System.Net.HttpStatusCode.NotFound, "Could not put machine on hold"));
            }
        }

        [Route("on-hold/machines/{machineName}", Name = "TakeMachineOffHold"), HttpDelete, Authorize]
        public IActionResult TakeMachineOffHold(string machineName)
        {
            _logger.Debug("LicenseController: TakeMachineOffHold '{0}'", machineName);
            // Mirrors PutMachineOnHold. The manager's bool decides between 204 and 404, and no
            // body is needed.
            if (_licenseManager.TakeMachineOffHold(machineName))
            {
                return StatusCode(204);
            }
            else
            {
                return NotFound(ActionResultErrorHelper.CreateErrorResponse(System.Net.HttpStatusCode.NotFound, "Could not take machine off hold"));
            }
        }

        /// <summary>
        /// Expects a non-null pool. Clients are ordered by ComputerName and machine names by
        /// themselves, both ignoring case. A pool with no linked license keeps License null instead
        /// of converting it.
        /// </summary>
        private static LicensePoolModel ConvertLicensePoolToModel(LicensePool pool)
        {
            return new LicensePoolModel
            {
                PoolIndex = pool.PoolIndex,
                Name = pool.Name,
                Notes = pool.Notes,
                Clients = pool.Clients
                   .OrderBy(client => client.ComputerName, StringComparer.InvariantCultureIgnoreCase)
                   .ToList(),
                Machines = pool.Machines
                    .OrderBy(name => name, StringComparer.InvariantCultureIgnoreCase)
                    .ToList(),
                LicenseFileName = pool.LicenseFileName,
                LicenseFileIndex = pool.LicenseFileIndex,
                LicenseCount = pool.LicenseCount,
                License = pool.License == null ? null : ConvertLicenseFileToModel(pool.License)
            };
        }
        /// <summary>
        /// CountConfirmed is computed by calling CheckConfirmedCount at conversion time, so each
        /// listing calls it once per file and reflects the file's state at that moment.
        /// </summary>
        private static LicenseFileModel ConvertLicenseFileToModel(LicenseFile license)
        {
            return new LicenseFileModel
            {
                FileIndex = license.FileIndex,
                FileName = license.FileName,
                Count = license.Count,
                CountConfirmed = license.CheckConfirmedCount(),
                IsDuplicate = license.IsDuplicate,
                IsMissing = license.FileIsMissing,
                LicenseCountWasReset = license.LicenseCountWasReset
            };
        }

        // Logging
        private static Logger _logger = LogManager.GetCurrentClassLogger();
    }
}
