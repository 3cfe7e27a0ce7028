/*
 * Exposes api/v1/backups endpoints to list, read, create, edit, delete, run and restore backups.
 * Backup records are read and written through the injected IBackupsDB, and responses and status
 * are shaped by the injected BackupService instance. Scheduling, running and restoring go through
 * static BackupService members. Create, edit and delete keep background schedule jobs in step with
 * the stored record, which makes the order of the store call and the job change matter in those
 * actions. Most actions turn an ArgumentException into a 400 built by ActionResultErrorHelper,
 * RunBackup has no handler, and other exception types pass through.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using PriraTor.AuthorityServer.Contracts.Response;
using PriraTor.AuthorityServer.Services;
using PriraTor.AuthorityServer.Utils;
using SolsaVan.Database;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NLog;
using PriraTor.AuthorityServer.Contracts.Request;

namespace SolsaVan.Controllers
{
    [Route("api/v1/backups")]
    public class BackupController : ControllerBase
    {
        /// <summary>
        /// One static logger shared by every instance of the controller.
        /// </summary>
        private static ILogger _logger = LogManager.GetCurrentClassLogger();

        private IBackupsDB _backupsDB;
        /// <summary>
        /// Instance used for BuildBackupResponse, GetBackupStatus and GetBackup, while schedule,
        /// run and restore helpers are called on the type itself.
        /// </summary>
        private BackupService _backupService;

        public BackupController(IBackupsDB backupsDB, BackupService backupService)
        {
            _backupsDB = backupsDB;
            _backupService = backupService;
        }

        [Route("", Name = "GetBackups")]
        [HttpGet]
        [Authorize]
        [ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult GetBackups()
        {
            _logger.Debug("BackupController: GetBackups");
            try
            {
                // Each stored backup is mapped through BuildBackupResponse and the list is
                // materialized inside the try, so an ArgumentException from either step reaches
                // the catch.
                return Ok(_backupsDB.GetAllBackups().Select(backup => _backupService.BuildBackupResponse(backup)).ToList());

            }
            catch (ArgumentException e)
            {
                _logger.Error("BackupController: Could not get backups: " + e.Message);
                return BadRequest(ActionResultErrorHelper.CreateErrorResponse(HttpStatusCode.BadRequest, "Could not get backups: " + e.Message));
            }
        }

        [Route("status", Name = "GetBackupStatus")]
        [HttpGet]
        [Authorize]
        [ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult GetBackupStatus()
        {
            _logger.Debug("BackupController: GetBackupStatus");
            try
            {
                // Status comes from the service, not straight from the store.
                return Ok(_backupService.GetBackupStatus());
            }
            catch (ArgumentException e)
            {
                _logger.Error("BackupController: Could not get backups status: " + e.Message);
                return BadRequest(ActionResultErrorHelper.CreateErrorResponse(HttpStatusCode.BadRequest, "Could not get backups status: " + e.Message));
            }
        }

        [Route("{backupid}", Name = "GetBackup")]
        [HttpGet]
        [Authorize]
        [ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult GetBackup(string backupid)
        {
            _logger.Debug("BackupController: GetBackup");
            try
            {
                // Lookup goes through the service, and the found record is shaped with the same
                // BuildBackupResponse the list uses.
                var result = _backupService.GetBackup(backupid);
                return Ok(_backupService.BuildBackupResponse(result));
            }
            catch (ArgumentException e)
            {
                _logger.Error("BackupController: Could not get audit status: " + e.Message);
                return BadRequest(ActionResultErrorHelper.CreateErrorResponse(HttpStatusCode.BadRequest, "Could not get audit status: " + e.Message));
            }
        }

        [Route("items", Name = "GetItems")]
        [HttpGet]
        [Authorize]
        [ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult GetItems()
        {
            _logger.Debug("BackupController: GetItems");
            try
            {
                // Items are returned exactly as the store gives them, without BuildBackupResponse.
                var result = _backupsDB.GetAllBackupItems();
                return Ok(result);
            }
            catch (ArgumentException e)
            {
                _logger.Error("BackupController: Could not get backup items: " + e.Message);
                return BadRequest(ActionResultErrorHelper.CreateErrorResponse(HttpStatusCode.BadRequest, "Could not get backup items: " + e.Message));
            }
        }


        [Route("", Name = "CreateBackup")]
        [HttpPost]
        [Authorize]
        [ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult CreateBackup([FromBody] BackupRequest backupRequest)
        {
            // The name is logged as sent, before trimming.
            _logger.Debug("BackupController: CreateBackup '{0}'", backupRequest.Name);
            try
            {
                // Trimming first means " nightly " and "nightly" count as the same name in the
                // check below, and the trimmed value is what gets stored.
                backupRequest.Name = backupRequest.Name.Trim();

                // Contains uses default string equality, which is ordinal and case-sensitive, so
                // "Nightly" and "nightly" can coexist, while an exact match returns 400 and
                // nothing is written.
                if (_backupsDB.GetAllBackups().Select(b => b.Name).Contains(backupRequest.Name)) {
                    var error = "BackupController: Could not create backup: " + backupRequest.Name + " already in use";
                    _logger.Error(error);
                    return BadRequest(ActionResultErrorHelper.CreateErrorResponse(HttpStatusCode.BadRequest,
                        error));
                }

                // The record is stored first so the schedule job is built from the saved backup
                // returned by the store.
                var result = _backupsDB.CreateBackup(backupRequest);

                // If there is a schedule registered create a background job.
                if (BackupService.BackupHasSchedule(result))
                {
                    BackupService.CreateBackupScheduleJob(result);
                }

                // The client receives the service-shaped response, not the raw stored record.
                return Ok(_backupService.BuildBackupResponse(result));
            }
            catch (ArgumentException e)
            {
                _logger.Error("BackupController: Could not create backup: " + e.Message);
                return BadRequest(ActionResultErrorHelper.CreateErrorResponse(HttpStatusCode.BadRequest, "Could not create backup: " + e.Message));
            }
        }

        [Route("{backupId}", Name = "EditBackup")]
        [HttpPut]
        [Authorize]
        [ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult EditBackup(string backupId, [FromBody] UpdateBackupRequest updateBackupRequest)
        {
            // The record to update is found by the Id in the body, and the route backupId only
            // appears in this log line.
            _logger.Debug("BackupController: EditBackup '{0}'", backupId);
            try
            {
                // Get the backup to check scheduling.
                var oldBackup = _backupsDB.GetBackup(updateBackupRequest.Id);

                // Now update the backup.
                var updatedBackup = _backupsDB.UpdateBackup(updateBackupRequest);

                // Check to see if we need disable existing backup schedule.
                if (BackupService.BackupHasSchedule(oldBackup))
                {
                    // The old record was read before UpdateBackup so its schedule is still known,
                    // and its job is always removed before any new one is created, so a changed or
                    // dropped schedule leaves no stale job behind.
                    BackupService.RemoveBackupScheduleJob(oldBackup);
                }

                // If new backup has active backup schedule, start new background job.
                if (BackupService.BackupHasSchedule(updatedBackup))
                {
                    BackupService.CreateBackupScheduleJob(updatedBackup);
                }

                // Returns the raw updated record, unlike create and get, which return
                // BuildBackupResponse output.
                return Ok(updatedBackup);
            }
            catch (ArgumentException e)
            {
                _logger.Error("BackupController: Could not edit backup: " + e.Message);
                return BadRequest(ActionResultErrorHelper.CreateErrorResponse(HttpStatusCode.BadRequest, "Could not edit backup: " + e.Message));
            }
        }

        [Route("{backupId}", Name = "DeleteBackup")]
        [HttpDelete]
        [Authorize]
        [ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult DeleteBackup(string backupId)
        {
            _logger.Debug("BackupController: DeleteBackup '{0}'", backupId);
            try
            {
                // Read before deletion so its schedule can still be checked, and the job is
                // removed before the record disappears.
                var backup = _backupsDB.GetBackup(backupId);

                // Check if scheduled, disable.
                if (BackupService.BackupHasSchedule(backup))
                {
                    BackupService.RemoveBackupScheduleJob(backup);
                }

                _backupsDB.DeleteBackup(backupId);
                return Ok();
            }
            catch (ArgumentException e)
            {
                _logger.Error("BackupController: Could not delete backup: " + e.Message);
                return BadRequest(ActionResultErrorHelper.CreateErrorResponse(HttpStatusCode.BadRequest, "Could not delete backup: " + e.Message));
            }
        }

        [Route("{backupId}/logs", Name = "GetBackupLogs")]
        [HttpGet]
        [Authorize]
        [ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult GetBackupRuns(string backupId)
        {
            _logger.Debug("BackupController: RunBackup '{0}'", backupId);
            try
            {
                // Run history for one backup comes straight from the store.
                return Ok(_backupsDB.GetBackupRuns(backupId));
            }
            catch (ArgumentException e)
            {
                _logger.Error("BackupController: Could not get backup logs: " + e.Message);
                return BadRequest(ActionResultErrorHelper.CreateErrorResponse(HttpStatusCode.BadRequest, "Could not get backup logs: " + e.Message));
            }
        }

        [Route("{backupId}/run", Name = "RunBackup")]
        [HttpPost]
        [Authorize]
        [ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
        public async Task<IActionResult> RunBackup(string backupId)
        {
            _logger.Debug("BackupController: RunBackup '{0}'", backupId);
            // Awaited without a try, so exceptions from Run are not turned into a 400 by this
            // action.
            var result = await BackupService.Run(backupId);

            // Success needs Errors to be exactly the empty string, and a null or any text leads to
            // 400 with that text appended.
            if (result.Errors == "")
            {
                return Ok(result);
            }
            return BadRequest(ActionResultErrorHelper.CreateErrorResponse(HttpStatusCode.BadRequest, "Could not run the backup: " + result.Errors));
        }

        /// <summary>
        /// createSnapshot is bound from the route, so restore/abc/true asks for a snapshot while
        /// restoring run abc.
        /// </summary>
        [Route("restore/{backupRunId}/{createSnapshot}", Name = "RestoreFromBackup")]
        [HttpPost]
        [Authorize]
        [ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult RestoreFromBackup(string backupRunId, bool createSnapshot)
        {
            _logger.Debug("BackupController: RestoreFromBackup '{0}'", backupRunId);
            try
            {
                // Restore reports failure as a message, and a null or empty result means success
                // with an empty BackupRestoreResponse.
                var result = BackupService.Restore(backupRunId, createSnapshot);

                if (string.IsNullOrEmpty(result))
                {
                    return Ok(new BackupRestoreResponse());
                }
                return BadRequest(ActionResultErrorHelper.CreateErrorResponse(HttpStatusCode.BadRequest, "Could not restore backup: " + result));
            }
            catch (ArgumentException e)
            {
                return BadRequest(ActionResultErrorHelper.CreateErrorResponse(HttpStatusCode.BadRequest, "Could not restore backup: " + e.Message));
            }
        }
        
        /// <summary>
        /// Restricted to the Admin role, stricter than the plain Authorize on the other actions.
        /// </summary>
        [Route("restore/upload/{fileName}", Name = "BackupRestoreFromUpload")]
        [HttpPost]
        [Authorize(Roles = "Admin")]
        public IActionResult BackupRestoreFromUpload(string fileName)
        {
            _logger.Debug("BackupController: RestoreFromUpload '{0}'", fileName);
            try
            {
               
                // The raw request body, not a model-bound value, is copied fully into memory, so
                // the whole upload is held as one byte array before the service sees it.
                var ms = new MemoryStream();
                Request.Body.CopyTo(ms);
                var fileBytes = ms.ToArray();

                // Uses the same convention as RestoreFromBackup, where a null or empty result
                // means the restore succeeded.
                var result = BackupService.RestoreBackupFile(fileName, fileBytes);

                if (string.IsNullOrEmpty(result))
                {
                    return Ok(new BackupRestoreResponse());
                }
                return BadRequest(ActionResultErrorHelper.CreateErrorResponse(HttpStatusCode.BadRequest, "Could not restore backup: " + result));
            }
            catch (ArgumentException e)
            {
                // Logs the exception object itself so its stack trace is kept, unlike the
                // message-only logs elsewhere.
                _logger.Error(e, "BackupController: File upload restore failed");
                return BadRequest(ActionResultErrorHelper.CreateErrorResponse(HttpStatusCode.BadRequest, "Could not restore backup: " + e.Message));
            }
        }
    }
}
