/*
 * Wraps one LicensePoolData object, loaded from or created at a file path together with the
 * licensing database, and exposes the operations that the license server and other callers use.
 * These cover finding and renewing clients, granting and releasing seats, handing out license
 * keys, and maintaining license files, pools, machine assignments and machine holds. Most methods
 * pass straight through to LicensePoolData. GrabLicense, GetFile and DisconnectClient also write
 * request entries to the audit database. The pool data is only built when licensing is enabled at
 * construction, and every method that uses it depends on that.
 */
using PriraTor.AuthorityServer.Contracts;
using PriraTor.AuthorityServer.Contracts.Models;
using PriraTor.AuthorityServer.Licensing;
using SolsaVan.Database;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Http;

namespace SolsaVan.Licensing
{
    public class LicensePoolManager
    {
        private static NLog.ILogger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Age threshold in minutes that KillZombieClients hands to RemoveExpiredClients.
        /// </summary>
        private const double _ZOMBIE_MINUTES = 20.0;

        private string _licensePoolDataFilePath;
        private LicensePoolData _licensePoolData;
        private ILicensingDB _licenseDb;
        private IAuditDB _auditDb;

        private const string DEFAULT_POOL_NAME = "Default Pool";

        /// <summary>
        /// When use_licensing is false, the database is not touched and _licensePoolData stays
        /// null. Otherwise, an empty pool table is first seeded with a single pool named "Default
        /// Pool", so the pool data loaded next has at least one pool.
        /// </summary>
        public LicensePoolManager(ILicensingDB license_db, IAuditDB audit_db, string license_pool_data_file_path, bool use_licensing)
        {
            _licenseDb = license_db;
            _auditDb = audit_db;
            _licensePoolDataFilePath = license_pool_data_file_path;
            if (use_licensing)
            {
                // Make sure that the default license pool exists
                if (!_licenseDb.GetAllLicensePools().Any())
                {
                    _licenseDb.AddLicensePool(DEFAULT_POOL_NAME, "", 0, "");
                }

                // Load the license pool from the database
                _licensePoolData = LoadOrCreateLicensePool();
            }
        }

        /// <summary>
        /// Loads from the file when it already exists at the configured path and creates it
        /// otherwise. Both branches are given the licensing database.
        /// </summary>
        internal LicensePoolData LoadOrCreateLicensePool()
        {
            if (File.Exists(_licensePoolDataFilePath))
                return LicensePoolData.Load(_licensePoolDataFilePath, _licenseDb);
            
            return LicensePoolData.Create(_licensePoolDataFilePath, _licenseDb);
        }

        /// <summary>
        /// Calls ClearOnHoldExpired first, then returns the live pool data object itself rather
        /// than a copy.
        /// </summary>
        public LicensePoolData ServerStatus()
        {
            _licensePoolData.ClearOnHoldExpired();

            return _licensePoolData;
        }

        internal ClientDetails FindClientFromID(string client_id)
        {
            ClientDetails client = _licensePoolData.FindClientFromID(client_id);

            return client;
        }

        /// <summary>
        /// Uses the same lookup as FindClientFromID, but a client that is found gets LastCheck set
        /// to the current UTC time. An unknown ID returns null.
        /// </summary>
        internal ClientDetails FindAndRenewClientLicense(string client_id)
        {
            ClientDetails client = _licensePoolData.FindClientFromID(client_id);
            if (client != null)
                client.LastCheck = DateTime.UtcNow;

            return client;
        }

        /// <summary>
        /// Refreshes the file list before returning the pool data's own collection.
        /// </summary>
        internal IList<LicenseFile> GetLicenseFiles()
        {
            _licensePoolData.RefreshLicenseFiles();

            return _licensePoolData.LicenseFiles;
        }

        /// <summary>
        /// Stores the bytes in the pool data folder first, then registers the file by name with the
        /// given seat count.
        /// </summary>
        internal void AddLicenseFile(string file_name, int seat_count, byte[] file_bytes)
        {
            _licensePoolData.AddFileToPoolDataFolder(file_name, file_bytes);
            _licensePoolData.AddLicenseFile(file_name, seat_count, true);

            _logger.Info("License file added " + file_name);
        }

        /// <summary>
        /// Registers files by name only, each with a seat count of 1. No bytes are written here.
        /// </summary>
        internal void AddLicenseFiles(IEnumerable<string> filenames)
        {
            foreach (var filename in filenames)
            {
                _licensePoolData.AddLicenseFile(filename, 1, true);

                _logger.Info("License file added " + filename);
            }
        }

        /// <summary>
        /// The pool is found before the client is disconnected, so the audit entry can name it.
        /// When no pool is found, the audited file name is null.
        /// </summary>
        internal bool DisconnectClient(ClientDetails client_to_disconnect)
        {
            var pool = _licensePoolData.FindPoolContainingClient(client_to_disconnect, _licensePoolData.Pools);
            bool result = _licensePoolData.DisconnectClient(client_to_disconnect);

            _auditDb.AddLicenseRequestLog(client_to_disconnect, "DISCONNECT", "", pool?.LicenseFileName, pool, result, false);

            return result;
        }

        /// <summary>
        /// Returns either a key or an error text; the other one is null. A machine on hold is
        /// refused first, even when a pool would match. Otherwise the key text is the pool license
        /// text, a dot, and the count of other clients in the pool. With 3 clients in the pool, a
        /// caller already among them gets the suffix .2, while a new caller gets .3. If no pool
        /// fits, the key is null and the refusal is audited.
        /// </summary>
        internal (LicenseKey, string) GetFile(ClientDetails client_details, bool already_connected)
        {
            string result_text = null;
            LicenseKey result = null;

            var machine = _licensePoolData.FindMachineOnHold(client_details.ComputerName);
            var pool = _licensePoolData.FindPoolForClient(client_details, _licensePoolData.Pools);

            if (machine != null)
            {
                result_text = $"Cannot get license for '{client_details.ComputerName}': Machine is on hold until {machine.ReleaseTime.ToLocalTime():yyyy-MM-dd HH:mm}";
                _logger.Info(result_text);
                _auditDb.AddLicenseRequestLog(client_details, "GET LICENSE", result_text, "", pool, false, false, machine);
                return (result, result_text);
            }

            if (pool != null)
            {
                int num_connections = pool.Clients.Count;
                if (already_connected)
                    num_connections--;

                result = new LicenseKey
                {
                    Text = $"{pool.License.Text}.{num_connections}",
                    ServerName = CommonFunctions.GetServerNameWithDomain()
                    };
            }
            else
            {
                result_text = "Could not find a license pool for client " + client_details.ID;
                _logger.Info(result_text);
                _auditDb.AddLicenseRequestLog(client_details, "GET LICENSE", result_text, "", null, false);
            }

            return (result, result_text);
        }

        /// <summary>
        /// Serialises every client of every pool with WriteClientDetails and joins the results with
        /// commas. The result is empty when no client is connected.
        /// </summary>
        internal string GetClientList()
        {
            return string.Join(",", _licensePoolData.Pools.SelectMany(pool => pool.Clients).Select(TcpMessage.WriteClientDetails));
        }

        /// <summary>
        /// The first optional parameter must be a license string made of a pool's license text
        /// followed by a number. With no parameters, or with no pool matching that string, the
        /// method returns an empty string, command_succeeded stays false, and nothing is audited.
        /// Every other outcome writes exactly one CONNECT audit entry.
        /// </summary>
        internal string GrabLicense(bool already_connected, string[] optional_parameters, ClientDetails client_details, ref bool command_succeeded)
        {
            string result = "";
            string message = "";
            command_succeeded = false;
            if (optional_parameters.Length > 0)
            {
                var pool = _licensePoolData.FindPoolContainingLicense(optional_parameters[0], client_details);
                if (pool != null)
                {
                    // The part of the parameter after the pool's license text must parse as an
                    // integer. For example, license text ABC with parameter ABC7 gives 7. Text
                    // that does not parse is reported as a corrupt connection string.
                    bool valid = int.TryParse(optional_parameters[0].Substring(pool.License.Text.Length), out int expected_num);
                    if (valid)
                    {
                        // if the license count hasn't been confirmed, confirm it now
                        if (string.IsNullOrEmpty(pool.License.ConfirmedCount))
                            pool.License.ConfirmLicenseCount(expected_num);

                        _licensePoolData.ValidateLicenseUsage(pool, expected_num);

                        // if already connected then it shouldn't double count that client
                        if ((already_connected && pool.Clients.Count <= pool.LicenseCount) ||
                            (!already_connected && pool.Clients.Count < pool.LicenseCount))
                        {
                            _logger.Debug("Pool '{0}': connected - {1}  max - {2}", pool.Name, pool.Clients.Count, pool.LicenseCount);
                            if (!already_connected)
                            {
                                // ConnectedSince is copied from LastCheck rather than read from
                                // the clock again.
                                client_details.ConnectedSince = client_details.LastCheck;
                                var connected = _licensePoolData.AddClientToPool(client_details, pool);
                                if (connected)
                                {
                                    message = $"Client '{client_details.ID}' connected to pool '{pool.Name}'. Seat {pool.Clients.Count} of {pool.LicenseCount}";
                                    _logger.Info(message);
                                    command_succeeded = true;
                                    result = TcpMessage.WriteClientDetails(client_details);
                                }
                                else
                                {
                                    message = $"Client '{client_details.ID}' failed to connect to pool '{pool.Name}'.";
                                    _logger.Warn(message);
                                    command_succeeded = false;
                                    result = "Failed to connect to pool";
                                }
                            }
                            else
                            {
                                command_succeeded = true;
                                message = $"Client '{client_details.ID}' is already connected to pool '{pool.Name}'.";
                            }
                        }
                        else
                        {
                            message = $"Client '{client_details.ID}' failed to connect to pool '{pool.Name}': all {pool.LicenseCount} seats are currently in use";
                            _logger.Warn(message);
                            // More clients than seats means the counts are out of step.
                            // ClearClients is then called on the whole pool data, not just this
                            // pool, and this message replaces the one that is audited.
                            if (pool.Clients.Count > pool.LicenseCount)
                            {
                                message = $"Pool '{pool.Name}' has {pool.Clients.Count} clients and only {pool.LicenseCount} seats. Clearing all clients.";
                                _logger.Error(message);
                                _licensePoolData.ClearClients();
                            }
                            command_succeeded = false;
                            result = "Failed to acquire license - all are currently in use";
                        }
                    }
                    else
                    {
                        message = $"Client connection string is corrupted from client {client_details.ID}";
                        _logger.Error(message);
                        command_succeeded = false;
                        result = "Failed to acquire license - corrupt connection string";
                    }

                    _auditDb.AddLicenseRequestLog(client_details, "CONNECT", message, pool.LicenseFileName, pool, command_succeeded, already_connected);
                }
            }

            return result;
        }

        /// <summary>
        /// Called by LicenseServer once its listening loop ends.
        /// </summary>
        internal void Shutdown()
        {
            _licensePoolData.ClearClients();
        }

        /// <summary>
        /// Called on every pass of the server's listening loop.
        /// </summary>
        internal void KillZombieClients()
        {
            _licensePoolData.RemoveExpiredClients(_ZOMBIE_MINUTES);
        }

        internal bool UpdateLicenseFile(int file_index, int license_count)
        {
            return _licensePoolData.UpdateLicenseFile(file_index, license_count);
        }

        internal bool RenewLicenseFile(int original_file_index, int new_file_index)
        {
            return _licensePoolData.RenewLicenseFile(original_file_index, new_file_index);
        }

        internal bool DeleteLicenseFile(int file_index)
        {
            return _licensePoolData.DeleteLicenseFile(file_index);
        }

        internal int AddLicensePool(LicensePool new_pool)
        {
            return _licensePoolData.AddLicensePool(new_pool);
        }

        /// <summary>
        /// Returns null when no pool has that index.
        /// </summary>
        internal LicensePool GetLicensePoolByIndex(int pool_index)
        {
            return _licensePoolData.Pools.FirstOrDefault(pool => pool.PoolIndex == pool_index);
        }

        internal bool DeleteLicensePool(int pool_index)
        {
            return _licensePoolData.DeleteLicensePool(pool_index);
        }

        internal bool UpdateLicensePool(int pool_index, string pool_name, int license_file_index, int license_count, string notes)
        {
            return _licensePoolData.UpdateLicensePool(pool_index, pool_name, license_file_index, license_count, notes);
        }

        internal bool AddMachineToPool(int pool_index, string machine_name)
        {
            return _licensePoolData.AddMachineToPool(pool_index, machine_name);
        }

        internal bool RemoveMachineFromPool(int pool_index, string machine_name)
        {
            return _licensePoolData.RemoveMachineFromPool(pool_index, machine_name);
        }

        internal bool PutMachineOnHold(string machine_name)
        {
            return _licensePoolData.PutMachineOnHold(machine_name);
        }

        /// <summary>
        /// Returns false without calling ClearOnHold when the machine is not on hold.
        /// </summary>
        internal bool TakeMachineOffHold(string machine_name)
        {
            var machine = _licensePoolData.FindMachineOnHold(machine_name);

            return machine != null && _licensePoolData.ClearOnHold(machine);
        }
    }
}
