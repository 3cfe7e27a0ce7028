using System;
using System.Collections.Generic;
using PriraTor.AuthorityServer.Contracts.Models;
using PriraTor.AuthorityServer.Contracts.Request;
using SolsaVan.Licensing;

namespace SolsaVan.Database
{
    public interface IAuditDB
    {
        /// <summary>
        /// Get all license request log records
        /// </summary>
        IList<LicenseRequestLog> GetAllLicenseRequestLog();

        /// <summary>
        /// Get the license log statistics
        /// </summary>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        LicensesReport GetLicenseLogStatistics(DateTime? startDate, DateTime? endDate);

        /// <summary>
        /// Get a summary of the license requests over time
        /// </summary>
        /// <param name="request"></param>
        List<LicenseRequestLogReportLine> GetLicenseLogReport( LicenseReportRequest request );

        /// <summary>
        /// Add a license request log record. This audit table is used to report on license request history including failures.
        /// </summary>
        /// <param name="client_details"></param>
        /// <param name="action"></param>
        /// <param name="message"></param>
        /// <param name="successful_request"></param>
        /// <param name="already_connected"></param>
        /// <param name="onHoldEntry">If machine is on hold add the details of the hold so it can be logged</param>
        bool AddLicenseRequestLog(ClientDetails client_details, string action, string message, string licenseFileName, LicensePool licensePool,  bool successful_request = false, bool already_connected = false, OnHoldEntry onHoldEntry = null);

        /// <summary>
        /// Check Audit records are being captured
        /// </summary>
        AuditStatus GetAuditStatus();

        string GetReportCSV(LicenseReportRequest request);
    }
}
