/*
 * Keeps the in-memory view of license files, license pools, connected clients and on-hold
 * machines, mirroring a licensing database and a folder of .lic files. Load and Create build an
 * instance: RefreshLicenseFiles reloads files, pools and holds from the database and reconciles
 * them with the folder, then LoadLicenseFiles reads each file's details, binds pools to their file
 * by name and flags files that share text. Pool, machine and file edits are checked against the
 * in-memory lists, written through ILicensingDB, and then applied to the lists. Client allocation
 * runs through FindPoolContainingLicense, FindPoolForClient and AddClientToPool, which touch only
 * the in-memory lists. Refreshes carry clients across, and expired holds are pruned lazily when
 * looked up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PriraTor.AuthorityServer.Contracts.Models;
using SolsaVan.Exceptions;
using NLog;

namespace SolsaVan.Licensing
{
    /// <summary>
    /// Object representing the List of all available pools for use by clients
    /// </summary>
    public class LicensePoolData
    {
        /// <summary>
        /// Shared by all instances, including the static Load and Create factories.
        /// </summary>
        private static ILogger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Name given to the pool that Create prepares.
        /// </summary>
        private const string DEFAULT_POOL_NAME = "Default Pool";
        /// <summary>
        /// Glob passed to Directory.GetFiles, so only files ending in .lic in the pool data folder
        /// are scanned.
        /// </summary>
        private const string LICENSE_FILENAME_PATTERN = "*.lic";
        /// <summary>
        /// Length of a hold set by PutMachineOnHold, added to the current UTC time.
        /// </summary>
        private const int ON_HOLD_MINUTES = 30;

        /// <summary>
        /// Path to the folder containing license files
        /// </summary>
        public string PoolDataFolder
        {
            get // Compute the folder name from the current file path
            {
                // PoolDataFilePath may be a connection string. The directory part is taken first
                // and a leading prefix is then stripped: "Data Source=C:\pool\data.db" gives "Data
                // Source=C:\pool" and then "C:\pool". A path without the prefix is returned as is,
                // and a null directory stays null.
                string prefix = "Data Source=";
                string folder = Path.GetDirectoryName (PoolDataFilePath);
                if (folder != null && folder.StartsWith (prefix))
                {
                    folder = folder.Remove (0, prefix.Length);
                }

                return folder;
            }
        }

        /// <summary>
        /// Path to the file containing this list
        /// </summary>
        public string PoolDataFilePath { get; private set; }

        /// <summary>
        /// Counters handed out by the GetNext*Index methods. Initialise starts each at 1, and
        /// RefreshLicenseFiles resets the file and pool counters to the list counts.
        /// </summary>
        internal int MaxFileIndex { get; set; }
        internal int MaxPoolIndex { get; set; }
        internal int MaxClientIndex { get; set; }

        /// <summary>
        /// List of license files. Each file has a Count, which represents the
        /// allowed number of licensed clients/seats for that file
        /// </summary>
        public IList<LicenseFile> LicenseFiles { get; set; }

        /// <summary>
        /// List of license pools
        /// </summary>
        public IList<LicensePool> Pools { get; set; }

        /// <summary>
        /// Machines temporarily barred from getting a pool. Entries come from the database and are
        /// removed once their release time has passed.
        /// </summary>
        public IList<OnHoldEntry> OnHold { get; set; }

        /// <summary>
        /// Every persistent change goes through this. RefreshLicenseFiles and the edit methods use
        /// it without a null check, so it must be set before they run.
        /// </summary>
        public SolsaVan.Database.ILicensingDB LicenseDB { get; set; }

        /// <summary>
        /// Load / Create full constructor. Only used internally - all creators should use the Create and Load methods.
        /// </summary>
        /// <param name="pool_data_file_path"></param>
        /// <param name="license_db"></param>
        public LicensePoolData (string pool_data_file_path, SolsaVan.Database.ILicensingDB license_db)
        {
            // Used by Create. The lists start empty, and nothing is read from the database until
            // RefreshLicenseFiles is called.
            _logger.Debug ("Creating LicensePoolData from main constructor");
            this.PoolDataFilePath = pool_data_file_path;
            LicenseDB = license_db;

            Initialise ();
        }

        /// <summary>
        /// Minimalist constructor, used by JSON.NET to create the initial object.
        /// The JSON property initialisers are the ones which will complete the creation.
        /// Also used internally in Load()
        /// </summary>
        public LicensePoolData ()
        {
            // PoolDataFilePath and LicenseDB stay unset here; Load fills them through an object
            // initialiser.
            _logger.Debug ("Creating LicensePoolData from JSON constructor");

            Initialise ();
        }

        /// <summary>
        /// Resets all three lists to empty and all index counters to 1. Both constructors call it
        /// before anything is loaded, so it discards nothing.
        /// </summary>
        private void Initialise ()
        {
            _logger.Debug ("Initialising LicensePoolData");
            LicenseFiles = new List<LicenseFile> ();
            Pools = new List<LicensePool> ();
            OnHold = new List<OnHoldEntry> ();
            MaxFileIndex = 1;
            MaxPoolIndex = 1;
            MaxClientIndex = 1;
        }

        /// <summary>
        /// Add a new license file to the database
        /// </summary>
        public bool AddLicenseFile (string file_name, int count, bool save_config = true)
        {
            // The LicenseFile constructor reads the named file from PoolDataFolder. Any failure
            // there or in the database call is logged and reported as false rather than thrown.
            // The in-memory LicenseFiles list is not updated here; RefreshLicenseFiles reloads it
            // after each add.
            try
            {
                LicenseFile file = new LicenseFile (PoolDataFolder, file_name);
                // The given count is set on the file before it is stored, so the database receives
                // this seat count.
                file.Count = count;

                return LicenseDB.AddLicenseFile (file_name, file.ModDate, file.Text, file.Count);
            }
            catch (Exception e)
            {
                _logger.Error (e, "Error adding license file '{0}'", file_name);
            }

            return false;
        }

        /// <summary>
        /// Add a file to the pool data folder
        /// </summary>
        /// <param name="file_name"></param>
        /// <param name="file_bytes"></param>
        public void AddFileToPoolDataFolder (string file_name, byte [] file_bytes)
        {
            // Both paths are normalised with GetFullPath. A file_name holding ".." or an absolute
            // path then resolves outside the folder and fails the prefix test; for example
            // "..\x.lic" resolves into the parent folder.
            string folder_path = Path.GetFullPath (PoolDataFolder + Path.DirectorySeparatorChar);
            string target_path = Path.GetFullPath (PoolDataFolder + Path.DirectorySeparatorChar + file_name);
            // The length test rejects a name that resolves to the folder itself, such as an empty
            // name.
            if (!target_path.StartsWith (folder_path, StringComparison.OrdinalIgnoreCase) ||
                target_path.Length <= folder_path.Length)
            {
                string error_message = string.Format ("Cannot add file '{0}': Invalid file name", file_name);
                _logger.Warn (error_message);
                throw new ArgumentException (error_message);
            }

            // Overwrites any file of the same name. The file is not registered in the database
            // until RefreshLicenseFiles discovers it.
            File.WriteAllBytes (target_path, file_bytes);
        }

        private int GetNextFileIndex ()
        {
            // Post-increment: starting at 1, the first call returns 1 and leaves the counter at 2.
            return MaxFileIndex++;
        }

        private int GetNextPoolIndex ()
        {
            return MaxPoolIndex++;
        }

        private int GetNextClientIndex ()
        {
            return MaxClientIndex++;
        }

        /// <summary>
        /// Returns a particular client's details
        /// </summary>
        /// <param name="client_id"></param>
        /// <returns></returns>
        public ClientDetails FindClientFromID (string client_id)
        {
            // Linear search over every pool's clients by exact ID. It returns the first match, or
            // null when no pool holds the ID.
            foreach (LicensePool pool in Pools)
            {
                foreach (ClientDetails details in pool.Clients)
                {
                    if (details.ID == client_id) { return details; }
                }
            }
            return null; // If not found
        }

        /// <summary>
        /// Matches by client ID rather than by object, so a new ClientDetails with the same ID
        /// finds the pool that holds the older object.
        /// </summary>
        public LicensePool FindPoolContainingClient (ClientDetails client_details, IEnumerable<LicensePool> pools_to_search) => 
            pools_to_search.FirstOrDefault (p => p.Clients.Any (client => client.ID == client_details.ID));

        /// <summary>
        /// Checks in order: a machine on hold gets no pool; a client already in a pool keeps it
        /// while that pool's license is valid. Otherwise, pools listing this machine by name
        /// (ignoring case) come before pools with an empty machine list. Every candidate needs a
        /// license, a positive LicenseCount and a valid license. For example, with pool A listing
        /// "PC1" and pool B listing no machines, PC1 gets A if A's license is valid, otherwise B. A
        /// pool that lists only other machines is not picked for a new allocation.
        /// </summary>
        public LicensePool FindPoolForClient (ClientDetails client_details, IEnumerable<LicensePool> pools_to_search)
        {
            OnHoldEntry item = FindMachineOnHold (client_details.ComputerName);
            if (item != null)
            {
                _logger.Info ("Cannot allocate a pool for '{0}': Machine is on hold until {1}", client_details.ComputerName,
                     item.ReleaseTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm") );
                return null;
            }
            LicensePool client_pool = FindPoolContainingClient (client_details, pools_to_search);
            if (client_pool != null && client_pool.License.IsValid()) { return client_pool; }

            // The concatenation keeps named-machine pools ahead of open pools, and FirstOrDefault
            // returns null when no candidate's license is valid.
            return pools_to_search
                .Where (pool => pool.License != null && pool.LicenseCount > 0 &&
                    pool.Machines.Contains (client_details.ComputerName, StringComparer.InvariantCultureIgnoreCase))
                .Concat (pools_to_search.Where (pool => pool.Machines.Count == 0 && pool.License != null && pool.LicenseCount > 0))
                .FirstOrDefault (pool => pool.License.IsValid());
        }


        /// <summary>
        /// Searches all pools for any that have a License matching the client's wanted license, then checks the pool fits their
        /// computer name too.
        /// Will return null if no pool matches
        /// </summary>
        /// <param name="client_license_text">Text of the license they want</param>
        /// <param name="client_details">Client requesting access. Mostly for their computer name</param>
        /// <returns></returns>
        internal LicensePool FindPoolContainingLicense (string client_license_text, ClientDetails client_details)
        {
            // Prefix match: the client's text must start with the pool's license text, so trailing
            // extra content is accepted. Only pools with a license pass. The filter is lazy and
            // runs when FindPoolForClient enumerates it.
            IEnumerable<LicensePool> pools = Pools.Where (pool => {
                return pool.License != null &&
                    client_license_text.StartsWith (pool.License.Text);
            });

            return FindPoolForClient (client_details, pools);
        }

        /// <summary>
        /// Adds new client to a pool
        /// Will return false if you give it a null pool.
        /// </summary>
        /// <param name="client_details"></param>
        /// <param name="pool"></param>
        /// <returns></returns>
        internal bool AddClientToPool (ClientDetails client_details, LicensePool pool)
        {
            // No seat check or duplicate-membership check is made here. A null pool returns false
            // without changing the client.
            if (pool != null)
            {
                // Every add takes a fresh index, including clients re-added during
                // RefreshLicenseFiles, so a client's index changes on each refresh.
                client_details.ClientIndex = GetNextClientIndex ();
                pool.Clients.Add (client_details);

                _logger.Info ("Added client {0} to pool {1}", client_details.ID, pool.Name);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes a client from the pool containing it
        /// </summary>
        /// <param name="client">The client we wish to disconnect</param>
        /// <returns></returns>
        internal bool DisconnectClient (ClientDetails client)
        {
            // A client found in no pool passes a null pool on, and DisconnectClientFromPool then
            // returns false.
            LicensePool pool = this.FindPoolContainingClient(client, this.Pools);
            return DisconnectClientFromPool (client, pool);
        }

        internal bool DisconnectClientFromPool (ClientDetails client, LicensePool pool, bool save_config = true)
        {
            if (pool != null)
            {
                // Contains and Remove use the list's equality for ClientDetails, so the caller's
                // object must compare equal to the stored one, unlike the ID match used to find
                // the pool.
                if (pool.Clients.Contains (client))
                {
                    pool.Clients.Remove (client);
                    // The count logged is the number of clients still connected to the pool after
                    // the removal.
                    _logger.Info ("Disconnected client '{0}'. {1} license(s) in use in pool '{2}'.", client.ID, pool.Clients.Count, pool.Name);

                    return true;
                }
                else
                {
                    _logger.Warn ("Can't disconnect client '{0}' from pool {1}: Client not connected to this pool.", client.ComputerName, pool.Name);
                }
            }
            return false;
        }

        /// <summary>
        /// Reloads license files, pools and on-hold machines from the database, then:
        /// * Rescans the Pool Data Folder for new License files, adding them to the database.
        /// * Marks license files that are missing from the folder, or found again.
        /// * Marks license files that duplicate another file's text.
        /// </summary>
        public bool RefreshLicenseFiles ()
        {
            // Failures before the try block, such as a database read or a missing folder,
            // propagate as exceptions. Failures inside it are logged and return false.
            _logger.Debug ("RefreshLicenseFiles");
            bool result = false;
            LicenseFiles = LicenseDB.GetAllLicenseFiles ();
            // Names only, without the folder, so they compare directly with stored FileName
            // values. The directory is listed once, so files added during the refresh are not
            // seen.
            IEnumerable<string> files_on_disk = Directory.GetFiles (this.PoolDataFolder, LICENSE_FILENAME_PATTERN).Select (Path.GetFileName);
            // Names known to the database before any new file is registered below.
            IEnumerable<string> stored_files = this.LicenseFiles.Select (file => file.FileName);

            MaxFileIndex = LicenseFiles.Count;

            // Connected clients exist only in memory. The old pool list is kept so each client can
            // be moved into the freshly loaded pool with the same PoolIndex.
            IList<LicensePool> previous_pools = Pools;
            Pools = LicenseDB.GetAllLicensePools();
            foreach (LicensePool pool in previous_pools)
            {
                LicensePool current_pool = Pools.Single(p => p.PoolIndex == pool.PoolIndex);
                if (current_pool != null)
                {
                    foreach (ClientDetails client in pool.Clients)
                    {
                        // AddClientToPool gives each carried-over client a new ClientIndex.
                        AddClientToPool(client, current_pool);
                    }
                }
            }

            MaxPoolIndex = Pools.Count;
            // Holds from the database replace the in-memory list. Expired holds are not pruned
            // here.
            OnHold = LicenseDB.GetAllOnHoldMachines();

            // PART ONE: IS THERE A NEW FILE?
            try
            {
                foreach (string filename in files_on_disk)
                {
                    // Do we have a new file that isn't being tracked?
                    if (!stored_files.Contains (filename, StringComparer.OrdinalIgnoreCase))
                    {
                        _logger.Debug ("Discovered new license file '{0}'", filename);
                        // Registered with one seat. The list is then reloaded so the later passes
                        // see the new file.
                        AddLicenseFile (filename, 1, false);

                        LicenseFiles = LicenseDB.GetAllLicenseFiles();
                    }
                    else // this file is already known to us, but may have been missing
                    {
                        // A stored file that was flagged missing and is back on disk gets its flag
                        // cleared in memory and in the database.
                        LicenseFile db_license_file = LicenseFiles.SingleOrDefault(file => file.FileName == filename);

                        if (db_license_file != null &&  db_license_file.FileIsMissing)
                        {
                            _logger.Debug("Missing license file '{0}' has been re-added", filename);
                            MarkFileAsMissing(db_license_file, false);
                        }
                    }
                }

                // PART TWO: ARE FILES MISSING?
                foreach (LicenseFile license_file in LicenseFiles)
                {
                    // Only files not yet flagged are marked here, so the missing warning is logged
                    // once per disappearance.
                    if (!license_file.FileIsMissing &&
                            !files_on_disk.Contains (license_file.FileName, StringComparer.OrdinalIgnoreCase))
                    {
                        // We now know we have a license file that isn't where we thought
                       MarkFileAsMissing(license_file);

                    }

                    // Check that the file hasn't changed on disk
                    bool text_found_on_disk = false;
                    // Every disk file is read for each stored file, so one refresh costs stored
                    // files × disk files reads. A stored file counts as unchanged if any disk file
                    // has identical text, even under another name.
                    foreach (string file in files_on_disk)
                    {
                        string text = LicenseFile.ReadLicenseText(Path.Combine(PoolDataFolder, file));
                        if (license_file.Text == text)
                        {
                            text_found_on_disk = true;
                            break;
                        }

                    }

                    // No disk file holds this text. If the name is still on disk, the content was
                    // edited and the file is marked changed; otherwise it is marked missing.
                    if(!text_found_on_disk)
                    {
                        if (files_on_disk.Contains (license_file.FileName, StringComparer.OrdinalIgnoreCase))
                            MarkFileAsChanged(license_file);
                        else
                            MarkFileAsMissing(license_file);
                    }

                    // Text is compared ordinally across all stored files. When two or more share a
                    // text, each of them is flagged; for example, a.lic and b.lic with equal text
                    // both become duplicates. A file whose text is now unique has its flag
                    // cleared, so deleting one copy makes the other usable on the next refresh.
                    if (license_file.Text != null)  // only bother check if we read the file.
                    {
                        // check whether we already know of a file with the same text
                        IEnumerable<LicenseFile> duplicates = LicenseFiles.Where(file => file.Text.Equals(license_file.Text, StringComparison.Ordinal));

                        if (duplicates.Count() > 1) // their texts are equal...
                        {
                            // ...but the file names are different
                            foreach (LicenseFile duplicate_file in duplicates)
                            {
                                if (!duplicate_file.IsDuplicate)
                                {
                                    duplicate_file.IsDuplicate = true;
                                    _logger.Warn("License file '{0}' is a duplicate. Cannot allocate licenses from this file.",
                                        duplicate_file.FileName);
                                }
                            }

                        }
                        else
                        {

                            if (license_file.IsDuplicate)
                            {
                                license_file.IsDuplicate = false;
                                _logger.Info("License file '{0}' is no longer a duplicate and can now be used.",
                                    license_file.FileName);
                            }
                        }
                    }

                }
                // Reached only when both passes finish. Changes made before an exception stay in
                // place, because the catch only logs them.
                result = true;
            }
            catch (Exception e)
            {
                _logger.Error (e, "Error discovering new license files");
            }
            return result;
        }


        /// <summary>
        /// Sets the in-memory flag and the database flag together so they stay in step. Passing
        /// missing=false re-admits a file that has come back.
        /// </summary>
        private void MarkFileAsMissing(LicenseFile license_file, bool missing = true)
        {
            if (missing)
            {
                _logger.Warn("License file '{0}' is missing. Cannot allocate licenses from this file.", license_file.FileName);
            }
            else
            {
                _logger.Info("Missing file '{0}' has been replaced. Re-adding it.", license_file.FileName);
            }

            license_file.FileIsMissing = missing;
            LicenseDB.MarkLicenseFileAsMissing(license_file.FileName, missing);
        }

        /// <summary>
        /// Clearing ConfirmedCount makes the file unconfirmed again, which allows UpdateLicenseFile
        /// to change its seat count.
        /// </summary>
        private void MarkFileAsChanged(LicenseFile license_file)
        {
            _logger.Warn("License file '{0}' has changed on disk.", license_file.FileName);
            license_file.ConfirmedCount = "";
            LicenseDB.MarkLicenseFileAsChanged(license_file.FileName);
        }

        /// <summary>
        /// Sums LicenseCount over every pool whose license file name equals this pool's. If the sum
        /// exceeds max_clients_for_license, every such pool drops to zero and this pool gets all
        /// the seats. For example, with a maximum of 5 and pools of 3 and 4, the total of 7 exceeds
        /// 5, so both drop to 0 and the given pool gets 5. Returns false only when that reset
        /// happens.
        /// </summary>
        internal bool ValidateLicenseUsage (LicensePool pool, int max_clients_for_license)
        {
            bool result = true;
            int licenses_allocated = 0;
            IEnumerable<LicensePool> pools_on_same_license = Pools.Where(p => p.License != null && p.License.FileName == pool.LicenseFileName);
            if (pools_on_same_license != null) { 
                licenses_allocated = pools_on_same_license.Sum (p => p.LicenseCount);
            
                _logger.Debug ("License file '{0}': Seats {1} Allocated {2}", pool.LicenseFileName, max_clients_for_license, licenses_allocated);

                if (licenses_allocated > max_clients_for_license)
                {
                    _logger.Warn ("License file '{0}' is overallocated. All seats for this file have been reallocated to the '{1}' pool",
                        pool.LicenseFileName, pool.Name);
                    foreach (LicensePool p in pools_on_same_license) { p.LicenseCount = 0; }
                    pool.LicenseCount = max_clients_for_license;

                    // The pool's license also records the new count and a flag showing the count
                    // was reset.
                    pool.License.Count = max_clients_for_license;
                    pool.License.LicenseCountWasReset = true;
                    result = false;
                }

            }
            return result;
        }

        /// <summary>
        /// Drops every connected client from every pool in memory. Pools, machines and the database
        /// are left unchanged.
        /// </summary>
        public void ClearClients ()
        {
            foreach (LicensePool pool in Pools) { pool.Clients.Clear (); }
        }

        /// <summary>
        /// Changes the license count of an unconfirmed license file to the amount specified
        /// </summary>
        /// <param name="file_index"></param>
        /// <param name="new_license_count"></param>
        /// <returns></returns>
        internal bool UpdateLicenseFile (int file_index, int new_license_count)
        {
            // Only an unconfirmed file, whose ConfirmedCount is null or empty, can change. A
            // confirmed file or an unknown index logs and returns false without touching the
            // database.
            LicenseFile file = LicenseFiles.FirstOrDefault (f => f.FileIndex == file_index);
            if (file != null)
            {
                if (string.IsNullOrEmpty (file.ConfirmedCount))
                {
                    file.Count = new_license_count;
                    // The in-memory count is set first, then the database is updated; the method
                    // returns true after that call.
                    LicenseDB.UpdateLicenseFile (file, new_license_count);
                    _logger.Info ("Updated unconfirmed license count for '{0}' to {1}", file.FileName, new_license_count);
                    return true;

                }
                else
                {
                    _logger.Error ("Attempt to change license count on confirmed file '{0}'", file.FileName);
                }
            }
            else
            {
                _logger.Warn ("Cannot find license file with index {0}", file_index);
            }
            return false;
        }

        /// <summary>
        /// Replaces a license file with a new one, retaining any pools. Used for when a customer buys new seats
        /// without wishing to return the old license
        /// </summary>
        /// <param name="original_file_index"></param>
        /// <param name="new_file_index"></param>
        /// <returns></returns>
        internal bool RenewLicenseFile (int original_file_index, int new_file_index)
        {
            // Each pool on the old file is re-pointed through UpdateLicensePool, keeping its name,
            // count and notes, so that method's seat and duplicate checks apply. If one throws,
            // the pools already moved stay moved and the old file is kept. After the moves, the
            // old file is deleted from the database and from the folder.
            LicenseFile original_license_file = LicenseFiles.FirstOrDefault (file => file.FileIndex == original_file_index);
            LicenseFile new_license_file = LicenseFiles.FirstOrDefault (file => file.FileIndex == new_file_index);
            if (original_license_file != null && new_license_file != null)
            {
                // Move all pools to new file
                IEnumerable<LicensePool> pools_to_update = Pools.Where(p => p.License != null)
                    .Where(p => p.License.FileIndex == original_license_file.FileIndex);

                foreach (LicensePool p in pools_to_update)
                {
                    UpdateLicensePool (p.PoolIndex, p.Name, new_license_file.FileIndex, p.LicenseCount, p.Notes);
                }

                // Delete old file
                DeleteLicenseFile (original_license_file.FileIndex);
                _logger.Info ("Renewal of license for '{0}' to {1}", original_license_file.FileName, new_license_file.FileName);
                return true;
            }
            else
            {
                _logger.Warn("Cannot find license file with index {0} or index {1}", original_file_index, new_file_index);
            }
            return false;
        }

        /// <summary>
        /// Deletes a license file from the database, and from the pool data folder if it is there
        /// </summary>
        /// <param name="file_index"></param>
        /// <returns></returns>
        internal bool DeleteLicenseFile (int file_index)
        {
            // Order: the database row first, then the in-memory list, then the disk file. If the
            // database call throws, nothing else changes and false is returned. A file flagged
            // missing skips the disk step. If the disk delete fails, the method still returns
            // false, although the file is already gone from the database and from the list.
            LicenseFile file = this.LicenseFiles.FirstOrDefault (f => f.FileIndex == file_index);
            if (file != null)
            {
                string full_path = Path.Combine (PoolDataFolder, file.FileName);
                try
                {
                    LicenseDB.DeleteLicenseFile (file.FileName);

                    LicenseFiles.Remove (file);

                    if (!file.FileIsMissing)
                    {
                        // only attempt to delete the file if it exists. If the file is missing there will be a log entry for that already.
                        if (File.Exists (full_path)) {
                            File.Delete (full_path);
                        } else {
                            _logger.Warn ("License file is missing when attempting delete '{0}'", Path.GetFileName(full_path)); 
                        }
                        _logger.Info ("Deleted license file '{0}'", Path.GetFileName(full_path));
                    }
                    return true;
                }
                catch (Exception e)
                {
                    _logger.Error (e, "Could not delete the license file '{0}'", Path.GetFileName(full_path));
                }
            }
            else
            {
                _logger.Warn ("Cannot find license file with index {0}", file_index);
            }
            return false;
        }

        /// <summary>
        /// Creates a new license pool using the given name. Will fail if an identical pool name already exists.
        /// </summary>
        /// <param name="new_pool"></param>
        internal int AddLicensePool (LicensePool new_pool)
        {
            // Returns the new pool's database index, or -1 when the name is empty or already used.
            // The name comparison ignores case in the current culture. An unknown LicenseFileIndex
            // is not an error; the pool is saved without a bound file.
            int result = -1;
            if (!String.IsNullOrEmpty (new_pool.Name) &&
                !Pools.Select (pool => pool.Name).Contains (new_pool.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                LicenseFile license_file = LicenseFiles.FirstOrDefault (file => file.FileIndex == new_pool.LicenseFileIndex);
                if (license_file != null)
                {
                    new_pool.SetLicenseFile (license_file, -1);
                }

                LicensePool saved_pool = LicenseDB.AddLicensePool (new_pool.Name, new_pool.LicenseFileName, new_pool.LicenseCount, new_pool.Notes);

                // The object added to Pools is the one the database returns, not new_pool.
                Pools.Add (saved_pool);
                result = saved_pool.PoolIndex;

            }
            else
            {
                _logger.Warn ("Can't add pool named '{0}' - name is empty or not unique", new_pool.Name);
            }

            return result;
        }

        /// <summary>
        /// Deletes a Pool.
        /// </summary>
        /// <param name="pool_index"></param>
        internal bool DeleteLicensePool (int pool_index)
        {
            // An unknown pool throws NotFoundException instead of returning false. A known pool is
            // removed from memory even if the database reports failure, and its connected clients
            // go with it.
            LicensePool pool = Pools.FirstOrDefault (p => p.PoolIndex == pool_index);
            if (pool != null)
            {
                _logger.Info ("Deleting pool '{0}'", pool.Name);

                bool result = LicenseDB.DeleteLicensePool (pool.PoolIndex);

                Pools.Remove(pool);
                return result;
            } else
            {
                string error_message = string.Format ("Cannot delete pool {0}: No such pool", pool_index);
                _logger.Warn (error_message);
                throw new NotFoundException(error_message);
            }
        }

        /// <summary>
        /// All checks run before any change, so a thrown NotFoundException, ConflictException or
        /// ArgumentException leaves the pool untouched. The edits dictionary records which changes
        /// passed. Notes are always replaced, and the result is whether the database returned an
        /// updated pool.
        /// </summary>
        internal bool UpdateLicensePool (int pool_index, string new_name, int license_file_index, int new_license_count,
            string new_notes)
        {
            Dictionary<string, bool> edits = new Dictionary<string, bool>() { { "name", false }, { "license", false }, { "count", false } };

            LicensePool pool = Pools.FirstOrDefault (p => p.PoolIndex == pool_index);
            if (pool == null)
            {
                string error_message = string.Format ("Cannot update pool {0}: No such pool", pool_index);
                _logger.Warn (error_message);
                throw new NotFoundException(error_message);
            }

            // Changing name?
            if (pool.Name != new_name)
            {
                // This name check is an exact, case-sensitive comparison.
                if (Pools.Any (p => p.Name == new_name))
                {
                    string error_message = "Cannot rename pool '" + pool.Name + "' to '" + new_name + "': Name already taken";
                    _logger.Warn (error_message);
                    throw new ConflictException (error_message);
                }
                else
                {
                    edits["name"] = true;
                }
            }


            // Changing License?
            LicenseFile license_file = pool.License;
            // A pool with no license always counts as a license change, so the target file must
            // exist and must not be a duplicate.
            if (license_file == null || pool.License.FileIndex != license_file_index) // license change
            {
                license_file = LicenseFiles.FirstOrDefault (file => file.FileIndex == license_file_index);
                if (license_file == null)
                {
                    string error_message = string.Format ("Can not find license '{0}': File not found", license_file_index);
                    _logger.Warn (error_message);
                    throw new NotFoundException (error_message);
                }
                if (license_file.IsDuplicate)
                {
                    string error_message = string.Format ("Can not use license '{0}': Duplicate license", license_file_index);
                    _logger.Warn (error_message);
                    throw new ArgumentException (error_message);
                }

                edits["license"] = true;
            }

            // allocating a different number of seats?
            if (pool.LicenseCount != new_license_count || edits["license"])
            { // check there's sufficient seats to cover this change
                // Seats after the change are the counts of pools already on the target file, minus
                // this pool's own count if it is on that file, plus the new count. With a 10-seat
                // file, this pool at 3 and another at 5, a new count of 6 gives 8 - 3 + 6 = 11 >
                // 10, which throws. Moving a 2-seat pool onto a file where others hold 7 of 10
                // gives 7 + 2 = 9, which passes.
                int count_after_change = Pools.Where(p => p.LicenseFileName == license_file.FileName).Sum(p => p.LicenseCount);
                count_after_change = count_after_change - (pool.LicenseFileName == license_file.FileName ? pool.LicenseCount : 0) + new_license_count;

                if (count_after_change > license_file.Count)
                {
                    string error_message = string.Format ("License file '{0}' does not have {1} licenses available", license_file.FileName, new_license_count);
                    _logger.Warn (error_message);
                    throw new ArgumentException (error_message);
                }

                edits["count"] = true;

            }

            // Do edits
            if (edits["name"])
            {
                _logger.Info ("Renaming pool '{0}' to '{1}'", pool.Name, new_name);
                pool.Name = new_name;
            }

            if (edits["license"])
            {
                // A license change also applies the new count through SetLicenseFile, so the
                // count-only branch is skipped.
                pool.SetLicenseFile (license_file, new_license_count);
            }
            else if (edits["count"])
            {
                _logger.Info ("Setting pool '{0}' license count to {1}", pool.Name, new_license_count);
                pool.LicenseCount = new_license_count;
            }
            pool.Notes = new_notes;

            return LicenseDB.UpdateLicensePool (pool) != null;
        }

        /// <summary>
        /// Checks run in order: valid name, not on hold, not listed in any pool (ignoring case),
        /// and the pool exists. Each failure logs and throws, so the method only ever returns true.
        /// This keeps each machine name in at most one pool.
        /// </summary>
        internal bool AddMachineToPool (int pool_index, string machine_name)
        {
            LicensePool pool;
            // Valid Machine Name?
            if (!CommonFunctions.IsValidComputerName (machine_name))
            {
                string error_message = string.Format("Cannot add {0} to pool {1}: Invalid machine name", machine_name, pool_index);
                _logger.Warn (error_message);
                throw new ArgumentException (error_message);
            }

            //  Is machine on hold?
            if (IsMachineOnHold (machine_name))
            {
                string error_message = string.Format ("Cannot add {0} to pool {1}: Machine is on hold", machine_name, pool_index);
                _logger.Warn (error_message);
                throw new InvalidOperationException (error_message);
            }

            // Check whether already in a pool
            foreach (LicensePool p in Pools)
            {
                if (p.Machines.Contains (machine_name, StringComparer.InvariantCultureIgnoreCase))
                {
                    string error_message = "Cannot add '" + machine_name + "': Already in pool " + p.Name;
                    _logger.Warn (error_message);
                    throw new ConflictException(error_message);
                }

            }

            // Check the requested Pool exists
            pool = Pools.FirstOrDefault (p => p.PoolIndex == pool_index);
            if (pool == null)
            {
                string error_message = string.Format ("Cannot add '{0}' to pool {1}: No such pool", machine_name, pool_index);
                _logger.Warn (error_message);
                throw new NotFoundException (error_message);
            }

            // its all okay, add the machine:
            LicenseDB.AddMachine (machine_name, pool.PoolIndex);
            pool.Machines.Add (machine_name);

            _logger.Info ("Added machine '{0}' to pool '{1}'", machine_name, pool.Name);
            return true;
        }

        /// <summary>
        /// An unknown pool or an unlisted machine throws NotFoundException, so any value that is
        /// returned is true.
        /// </summary>
        internal bool RemoveMachineFromPool (int pool_index, string machine_name)
        {
            bool result = false;
            // Check the requested Pool exists
            LicensePool pool = Pools.FirstOrDefault (p => p.PoolIndex == pool_index);
            if (pool != null)
            {
                // Check that machine is in pool
                int machine_index = pool.IndexOfMachine(machine_name);
                // A value of -1 from IndexOfMachine is treated as not listed.
                if (machine_index != -1)
                {
                    LicenseDB.DeleteMachine (pool.PoolIndex, machine_name);
                    // Remove machine from pool
                    pool.Machines.RemoveAt (machine_index);
                    result = true;
                }

                if (result)
                {
                    _logger.Info ("Removed machine '{0}' from pool '{1}'", machine_name, pool.Name);
                }
                else
                {
                    string error_message = string.Format("Could not remove machine '{0}' from pool '{1}': Machine not found", machine_name, pool_index);
                    _logger.Warn(error_message);
                    throw new NotFoundException (error_message);
                }
            }
            else
            {
                string error_message = string.Format("Could not remove machine '{0}' from pool '{1}': No such pool", machine_name, pool_index);
                _logger.Warn (error_message);
                throw new NotFoundException (error_message);
            }
            return result;
        }

        /// <summary>
        /// Returns false without change if the machine is already on hold; an expired hold is
        /// cleared first and then counts as not on hold. The entry the database returns is kept in
        /// OnHold.
        /// </summary>
        internal bool PutMachineOnHold (string machine_name)
        {
            bool result = false;
            if (!IsMachineOnHold (machine_name))
            {
                DateTimeOffset release_time = DateTimeOffset.UtcNow.AddMinutes(ON_HOLD_MINUTES);
                OnHold.Add (LicenseDB.PutMachineOnHold (machine_name, release_time));

                // if the machine is currently activated, disconned it from the pool
                foreach (LicensePool pool in Pools)
                {
                    // The first connected client with this computer name, ignoring case, is
                    // disconnected, and the search stops at that pool.
                    ClientDetails client = pool.Clients.FirstOrDefault (c => c.ComputerName.Equals (machine_name, StringComparison.InvariantCultureIgnoreCase));
                    if (client != null)
                    {
                        DisconnectClientFromPool (client, pool, false);
                        break;
                    }
                }
                _logger.Info ("Placed machine '{0}' on hold until {1}", machine_name, release_time.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
                result = true;

            }
            else
            {
                _logger.Warn ("Can't put machine '{0}' on hold: Machine is already on hold", machine_name);
            }

            return result;
        }

        internal OnHoldEntry FindMachineOnHold (string machine_name)
        {
            ClearOnHoldExpired ();
            // Expired holds are pruned first, so an expired hold whose database removal succeeded
            // is not returned. The name match ignores case.
            return OnHold.FirstOrDefault (item => item.MachineName.Equals (machine_name, StringComparison.InvariantCultureIgnoreCase));
        }

        // Don't call from within a loop over the OnHoldList, or you may find yourself in a nasty recursive loop.
        internal void ClearOnHoldExpired ()
        {
            // Copied into a list because ClearOnHold removes from OnHold, which cannot change
            // while it is being enumerated. A hold whose database removal fails stays in the list
            // and is tried again on the next call.
            List<OnHoldEntry> entries_to_clear = OnHold.Where (item => item.ReleaseTime.ToUniversalTime() <= DateTimeOffset.UtcNow).ToList ();

            if (entries_to_clear.Any ())
            {
                foreach (OnHoldEntry entry in entries_to_clear)
                {
                    ClearOnHold (entry);
                }
            }
        }

        internal bool ClearOnHold (OnHoldEntry entry)
        {
            // The in-memory entry is removed only if the database removal succeeds, which keeps
            // the two lists in step.
            if (LicenseDB.RemoveMachineFromHold (entry.MachineName))
            {
                OnHold.Remove (entry);
                _logger.Info ("Cleared machine '{0}' from the on-hold list", entry.MachineName);
                return true;
            }
            return false;
        }

        internal bool IsMachineOnHold (string machine_name)
        {
            // The expiry check here covers an entry the pruning in FindMachineOnHold left in
            // place, such as one whose database removal failed.
            OnHoldEntry entry = FindMachineOnHold (machine_name);
            if (entry != null)
            {
                // And if it has expired, remove it from the list
                if (DateTimeOffset.UtcNow > entry.ReleaseTime)
                {
                    ClearOnHold (entry);
                    return false; // Machine is on hold no longer
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Return a new LicensePoolData object for the given path, filled from the license database
        /// </summary>
        /// <param name="file_path"></param>
        /// <param name="license_db"></param>
        /// <returns></returns>
        public static LicensePoolData Load (string file_path, SolsaVan.Database.ILicensingDB license_db)
        {
            // Order matters: RefreshLicenseFiles fills files and pools from the database,
            // LoadLicenseFiles then reads file details and binds pools, and expired holds are
            // cleared last.
            LicensePoolData result = new LicensePoolData ()
            {
                PoolDataFilePath = file_path,
                LicenseDB = license_db
            };

            result.RefreshLicenseFiles ();
            result.LoadLicenseFiles ();
            result.ClearOnHoldExpired ();

            return result;
        }

        /// <summary>
        /// For each stored file whose details read successfully, every pool naming that file is
        /// bound to it, and the file is then keyed by its text. A second file with the same text
        /// flags both files as duplicates. count is the number of distinct texts; for example,
        /// three readable files where two share text log 2. Files that fail to read are skipped and
        /// stay unbound.
        /// </summary>
        private void LoadLicenseFiles ()
        {
            int count = 0;
            Dictionary<string, LicenseFile> added_files = new Dictionary<string, LicenseFile> (LicenseFiles.Count);
            foreach (LicenseFile this_file in LicenseFiles)
            {
                // load each license file.
                if (this_file.ReadFileDetails (PoolDataFolder))
                {
                    // First, update any existing pool containing this file name to use the license file.
                    foreach (LicensePool license_pool in Pools.Where (p => p.LicenseFileName == this_file.FileName).ToList ())
                    {
                        license_pool.SetLicenseFile (this_file, -1);
                    }

                    if (added_files.ContainsKey (this_file.Text))
                    {
                        if (!this_file.IsDuplicate)
                        {
                            // then mark THIS file as an issue.
                            this_file.IsDuplicate = true;
                            _logger.Error ("License file '{0}' has been marked as a duplicate and cannot be used.", this_file.FileName);
                        }
                        if (!added_files [this_file.Text].IsDuplicate)
                        {
                            // also, mark the existing entry
                            added_files [this_file.Text].IsDuplicate = true;
                            _logger.Error ("License file '{0}' has been marked as a duplicate and cannot be used.", added_files [this_file.Text].FileName);
                        }
                    }
                    else
                    {
                        added_files [this_file.Text] = this_file;
                        count++;
                    }
                }
            }
            if (count > 0)
            {
                _logger.Info ("Validated {0} license file(s) successfully.", count);
            }
        }

        /// <summary>
        /// Create a new LicensePoolData object for the given path, filled from the license database.
        /// Prepares a default pool, using the license file if exactly one is found
        /// </summary>
        /// <param name="pool_data_file_path"></param>
        /// <param name="license_db"></param>
        public static LicensePoolData Create (string pool_data_file_path, SolsaVan.Database.ILicensingDB license_db)
        {
            // Unlike Load, this uses the full constructor. After loading, it builds a pool named
            // DEFAULT_POOL_NAME, bound with one seat only when exactly one license file exists.
            _logger.Info ("Creating a new license pool data file");
            LicensePoolData result = new LicensePoolData (pool_data_file_path, license_db);
            result.RefreshLicenseFiles ();
            result.LoadLicenseFiles ();

            _logger.Info ("Creating default license pool");
            LicensePool pool = new LicensePool ()
            {
                Name = DEFAULT_POOL_NAME
            };
            if (result.LicenseFiles.Count == 1)
            {
                _logger.Info ("Auto-adding license file {0} to default license pool", result.LicenseFiles [0].FileName);
                pool.SetLicenseFile (result.LicenseFiles [0], 1);
            }

            return result;
        }

        /// <summary>
        /// A client expires when its last check plus the given minutes is at or before now. With 10
        /// minutes, a client last seen 10 or more minutes ago is removed. Removal is in memory
        /// only.
        /// </summary>
        internal void RemoveExpiredClients (double minutes_since_contact)
        {
            foreach (LicensePool pool in Pools)
            {
                // The ToList snapshot lets the loop remove clients from the same list it filtered.
                foreach (ClientDetails client in pool.Clients.Where (client => client.LastCheck.AddMinutes (minutes_since_contact) <= DateTimeOffset.UtcNow).ToList ())
                {
                    pool.Clients.Remove (client);
                }
            }
        }

    }
}
