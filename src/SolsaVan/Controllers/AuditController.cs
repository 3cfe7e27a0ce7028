/*
 * Exposes read-only HTTP endpoints under api/v1/audit that query the injected IAuditDB for license
 * request logs, filtered log reports, statistics, a CSV export and an audit status. Each action
 * requires authorization, is marked no-store so responses are never cached, and hands its work to
 * a single IAuditDB call. All actions except the CSV export turn an ArgumentException into a 400
 * whose body is built by ActionResultErrorHelper, while other exception types are not caught
 * there.
 */
using System;
using System.Linq;
using System.Net;
using SolsaVan.Database;
using SolsaVan.Settings;
using PriraTor.AuthorityServer.Contracts.Request;
using PriraTor.AuthorityServer.Utils;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NLog;

namespace SolsaVan.Controllers
{
    [Route("api/v1/audit")]
    public class AuditController : ControllerBase
    {
        /// <summary>
        /// One static logger shared by every instance of the controller.
        /// </summary>
        private static ILogger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Data source for every action, set once in the constructor.
        /// </summary>
        private IAuditDB _auditDB;

        /// <summary>
        /// Only the audit store is kept from the injected arguments.
        /// </summary>
        public AuditController(ServerSettings settings, IAuditDB auditDB)
        {
            _auditDB = auditDB;
        }

        [Route("license-request-logs")]
        [HttpGet]
        [Authorize]
        [ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult GetLicenseRequestLogs() {
            _logger.Debug("AuditController: GetLicenseRequestLogs");
            try
            {
                // Sorts newest first by Created, and ToList runs the query here inside the try, so
                // an ArgumentException raised while enumerating is caught rather than surfacing
                // later during serialization.
                var result = _auditDB.GetAllLicenseRequestLog().OrderByDescending(log => log.Created).ToList();
                return Ok(result);
            }
            catch (ArgumentException e) {
                _logger.Error("AuditController: Could not get License Request logs: " + e.Message);
                return BadRequest(ActionResultErrorHelper.CreateErrorResponse(HttpStatusCode.BadRequest, "Could not get License Request logs: " + e.Message));
            }
        }

        [Route("license-request-logs/report")]
        [HttpPost]
        [Authorize]
        [ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult GetLicenseRequestLogReports([FromBody] LicenseReportRequest licenseReportRequest)
        {
            _logger.Debug("AuditController: GetLicenseRequestLogs");
            try
            {
                // The whole request, Take included, is handed to the store, and ToList
                // materializes the result inside the try.
                var result = _auditDB.GetLicenseLogReport(licenseReportRequest).ToList();
                return Ok(result);
            }
            catch (ArgumentException e)
            {
                _logger.Error("AuditController: Could not get License Request logs: " + e.Message);
                return BadRequest(ActionResultErrorHelper.CreateErrorResponse(HttpStatusCode.BadRequest, "Could not get License Request logs: " + e.Message));
            }
        }

        [Route("statistics")]
        [HttpPost]
        [Authorize]
        [ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult GetLicenseRequestReport([FromBody] LicenseReportRequest licenseReportRequest)
        {
            _logger.Debug("AuditController: GetLicenseRequestReport");
            try
            {
                // Only the date range is forwarded, so Take from the body has no effect on
                // statistics.
                var result = _auditDB.GetLicenseLogStatistics(licenseReportRequest.StartDate, licenseReportRequest.EndDate);
                return Ok(result);
            }
            catch (ArgumentException e)
            {
                _logger.Error("AuditController: Could not get License Request report: " + e.Message);
                return BadRequest(ActionResultErrorHelper.CreateErrorResponse(HttpStatusCode.BadRequest, "Could not get License Request report: " + e.Message));
            }
        }

        [Route("report/csv")]
        [HttpGet]
        [Authorize]
        [ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult GetReportCSV(string startDate, string endDate, string take)
        {
            _logger.Debug("GetReportCSV");
            try
            {
                // Query strings are parsed with the current culture, and a missing or malformed
                // date throws and ends in the 404 below.
                DateTime start = DateTime.Parse(startDate);
                DateTime end = DateTime.Parse(endDate);

                // Convert.ToInt32 maps a null take to 0 and throws on non-numeric text, so take=50
                // gives Take 50 and an absent take gives 0.
                LicenseReportRequest licenseReportRequest = new LicenseReportRequest()
                {
                    StartDate = start,
                    EndDate = end,
                    Take = Convert.ToInt32(take)
                };

                var result = _auditDB.GetReportCSV(licenseReportRequest);
                // The store returns the CSV as one string, sent as text/csv in the platform
                // default encoding.
                return Content(result, "text/csv", System.Text.Encoding.Default);
            }
            catch (Exception e)
            {
                // Unlike the other actions, every exception type is caught here and answered with
                // 404 and its message, and nothing is logged.
                return NotFound("Could not create report. Exception: " + e.Message);
            }
        }

        [Route("status")]
        [HttpGet]
        [Authorize]
        [ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult GetAuditStatus()
        {
            _logger.Debug("AuditController: GetAuditStatus");
            try
            {
                var result = _auditDB.GetAuditStatus();
                return Ok(result);
            }
            catch (ArgumentException e)
            {
                _logger.Error("AuditController: Could not get audit status: " + e.Message);
                return BadRequest(ActionResultErrorHelper.CreateErrorResponse(HttpStatusCode.BadRequest, "Could not get audit status: " + e.Message));
            }
        }
    }
}
