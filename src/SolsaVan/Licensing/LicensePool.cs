/*
 * Holds one license pool's settings in memory: its index, name, notes, the attached license file
 * with its seat count, the machine names assigned to it and the clients currently connected.
 * SetLicenseFile attaches or detaches a license file and keeps the stored file name and index in
 * step with it.
 */
using PriraTor.AuthorityServer.Contracts.Models;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolsaVan.Licensing
{
    public class LicensePool
    {
        public int PoolIndex                                { get; set; } = 0;
        public string Name                                  { get; set; }
        public string Notes                                 { get; set; }
        public string LicenseFileName                       { get; set; }
        public int LicenseFileIndex                         { get; set; }
        public int LicenseCount                             { get; set; } = 0;
        public LicenseFile License                          { get; set; } = null;
        public IList<string> Machines                       { get; set; }
        public IList<ClientDetails> Clients                 { get; set; }

        private static NLog.ILogger _logger = LogManager.GetCurrentClassLogger();

        public LicensePool()
        {
            Machines = new List<string>();
            Clients = new List<ClientDetails>();
        }

        /// <summary>
        /// Returns the zero-based position of the name in Machines, ignoring case under the
        /// invariant culture, or -1 if nothing matches; e.g. "pc-01" finds an entry stored as
        /// "PC-01".
        /// </summary>
        public int IndexOfMachine(string machine_name)
        {
            return Machines.ToList().FindIndex(item => item.Equals(machine_name, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// A negative license_count, including the default -1, attaches the file but leaves
        /// LicenseCount unchanged. A count from 0 up to license.Count replaces it. A larger count
        /// is refused with a warning: with license.Count 10, passing 12 keeps the old LicenseCount.
        /// Passing null detaches the file and sets the file name to empty and the count to 0.
        /// </summary>
        public void SetLicenseFile(LicenseFile license, int license_count = -1)
        {
            if (license != null)
            {
                _logger.Info("Attaching license file '{0}' to pool '{1}': {2}", license.FileName, Name, license_count == -1 ? "" : license_count.ToString());

                License = license;
                LicenseFileName = license.FileName;
                LicenseFileIndex = license.FileIndex;

                if (license_count >= 0)
                {
                    if (license_count <= license.Count)
                        LicenseCount = license_count;
                    else
                    {
                        _logger.Warn("License file '{0}' only has {1} licenses available", license.FileName, license.Count);
                    }
                }
            }
            else
            {
                _logger.Info("Clearing the license from pool '{0}'", Name);
                License = null;
                LicenseFileName = "";
                LicenseCount = 0;
            }
        }
    }
}
