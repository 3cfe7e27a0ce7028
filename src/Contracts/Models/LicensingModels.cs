/*
 * Data shapes for the licensing service: clients, pools, license files, hold entries and server
 * details, gathered into a LicensingStatus snapshot. Request models share the
 * LicensingRequestModel fields, which match ClientDetails apart from ClientIndex and the derived
 * ID. Members are plain auto-properties without validation.
 */
using System;
using System.Collections.Generic;

namespace PriraTor.AuthorityServer.Contracts.Models
{
    /// <summary>
    /// ID is rebuilt on every read from ComputerName, DomainName and UserName joined by dots and
    /// lowered invariantly, so case alone never separates two clients; for PC1, CORP and User1 it
    /// gives pc1.corp.user1, and a null part becomes empty, as in .corp.user1. ID has no setter, so
    /// it cannot be assigned directly.
    /// </summary>
    public class ClientDetails
    {
        // One client is one user on one machine
        public string ID => $"{ComputerName}.{DomainName}.{UserName}".ToLowerInvariant();
        public int ClientIndex { get; set; }
        public string ComputerName { get; set; }
        public string DomainName { get; set; }
        public string UserName { get; set; }
        public DateTimeOffset ConnectedSince { get; set; }
        public DateTimeOffset LastCheck { get; set; }
    }

    public class LicenseKey
    {
        public string Text { get; set; }
        public string ServerName { get; set; }
    }

    public class OnHoldEntry
    {
        public string MachineName { get; set; }
        public DateTimeOffset ReleaseTime { get; set; }
    }

    public class Machine
    {
        public int PoolIndex { get; set; }
        public string MachineName { get; set; }
    }

    public class ServerInfo
    {
        public string ServerName { get; set; }
        public string Version { get; set; }
    }

    public class LicensingStatus
    {
        public ServerInfo Server { get; set; }
        public List<LicenseFileModel> LicenseFiles { get; set; }
        public List<LicensePoolModel> Pools { get; set; }
        public List<OnHoldEntry> OnHold { get; set; }
    }

    /// <summary>
    /// CountConfirmed, IsDuplicate, IsMissing and LicenseCountWasReset are independent flags;
    /// nothing here rules out any combination of them.
    /// </summary>
    public class LicenseFileModel
    {
        public int FileIndex { get; set; }
        public string FileName { get; set; }
        public int Count { get; set; }
        public bool CountConfirmed { get; set; }
        public bool IsDuplicate { get; set; }
        public bool IsMissing { get; set; }
        public bool LicenseCountWasReset { get; set; }
    }

    /// <summary>
    /// The license file appears as LicenseFileName, LicenseFileIndex and the License object;
    /// nothing here keeps these in step, and LicenseCount is stored apart from License.Count.
    /// </summary>
    public class LicensePoolModel
    {
        public int PoolIndex { get; set; }
        public string Name { get; set; }
        public string Notes { get; set; }
        public List<ClientDetails> Clients { get; set; }
        public List<string> Machines { get; set; }
        public string LicenseFileName { get; set; }
        public int LicenseFileIndex { get; set; }
        public int LicenseCount { get; set; }
        public LicenseFileModel License { get; set; }
    }

    public class LicensingRequestModel
    {
        public string ComputerName { get; set; }
        public string DomainName { get; set; }
        public string UserName { get; set; }
        public DateTimeOffset ConnectedSince { get; set; }
        public DateTimeOffset LastCheck { get; set; }
    }

    public class LicenseServerInfo
    {
        public string ServerName { get; set; }
        public string ServerDataPath { get; set; }
        public string PoolDataPath { get; set; }
        public string LogFile { get; set; }
        public int LicenseServerPort { get; set; }
        public string WebServerScheme { get; set; }
        public int WebServerPort { get; set; }
    }
}
