/*
 * Response shapes: error details, backups extended with schedule, configuration and storage
 * figures, and a success-or-failure wrapper that the licensing file response extends.
 */
using System;
using PriraTor.AuthorityServer.Contracts.Models;

namespace PriraTor.AuthorityServer.Contracts.Response
{
    public class ErrorResponse
    {
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class BackupResponse : Backup
    {
        public BackupSchedule BackupSchedule { get; set; }
        public BackupConfiguration Configuration { get; set; }
        public BackupStorageInfo StorageInfo { get; set; }
    }

    public class BackupRestoreResponse
    {
    }

    public class WebApiResult
    {
        public bool ok { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Success leaves ErrorMessage null; Failure sets ok to false and stores the message
        /// exactly as given.
        /// </summary>
        public static WebApiResult Success() => new WebApiResult { ok = true };

        public static WebApiResult Failure(string error_message) => new WebApiResult { ok = false, ErrorMessage = error_message };
    }

    public class WebApiResult<T>
    {
        public bool ok { get; set; }
        public T result { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Failure leaves result at default(T), which is null for reference types such as
        /// LicenseKey, so callers need to check ok before reading it.
        /// </summary>
        public static WebApiResult<T> Success(T result) => new WebApiResult<T> { ok = true, result = result };

        public static WebApiResult<T> Failure(string error_message) => new WebApiResult<T> { ok = false, ErrorMessage = error_message };
    }

    public class LicensingGetFileResponse : WebApiResult<LicenseKey>
    {
        [Obsolete]
        public DateTime Timestamp { get; set; }
    }

    public class LoginResponse
    {
        public string Token { get; set; }
    }
}
