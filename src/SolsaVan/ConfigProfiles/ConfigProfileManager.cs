using PriraTor.AuthorityServer.Contracts.Models;
using PriraTor.AuthorityServer.Utils;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Collections;

namespace SolsaVan.ConfigProfiles
{
    /// <summary>
    /// Internal structure to hold the intel on each file
    /// </summary>
    public class FileDetails
    {
        public string FilePath { get; set; }
        public string FileName { get; set; }
        public DateTime FileModTime { get; set; }
        public Int64 FileSize { get; set; }
        public bool StillExists { get; set; } // used when re-scanning
    }

    /// <summary>
    /// The new Config Profile manager to keep track of files within a directory structure
    /// Serves the workstations to check for any updates they may need.
    /// </summary>
    public class ConfigProfileManager
    {
        Stopwatch _stopwatch;
        const string WORKSTATION_LICENSE_FILE = "PriraTor.lic";
        const string PRIRATOR_CONFIG_FILE = "PriraTor.cfg";
        
        bool _useConfigProfiles;
        public string ProfileRoot { get; private set; }
        /// <summary>
        /// Keyed by the lower-cased profile folder name and compared without case. Each inner map
        /// is keyed by the file's path relative to ProfileRoot, profile folder included (e.g.
        /// "alpha\sub\a.cfg"), and compares with case.
        /// </summary>
        Dictionary<string, Dictionary<string, FileDetails>> _profiles;
        /// <summary>
        /// This map compares with case, so it is only ever read and written with the lower-cased
        /// names used as keys in _profiles.
        /// </summary>
        Dictionary<string, DateTime> _newestFileTime;
        DateTime _lastUpdateTime;
        int _refreshIntervalSeconds;

        ConfigProfileExclusions _exclusions;

        private static ILogger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Hands out the live dictionary that UpdateProfiles rewrites on each crawl, not a
        /// snapshot.
        /// </summary>
        public Dictionary<string , Dictionary<string, FileDetails>> Profiles { get { return _profiles; } }

        public ConfigProfileManager()
        {
            _profiles = new Dictionary<string, Dictionary<string, FileDetails>>( StringComparer.InvariantCultureIgnoreCase );
            _newestFileTime = new Dictionary<string, DateTime>();

            _exclusions = new ConfigProfileExclusions();

            _stopwatch = new Stopwatch();
        }

        /// <summary>
        /// This will be kicked off at statup
        /// </summary>
        /// <param name="profile_root"></param>
        public bool Initialise(bool use_config_profiles, string profile_root, int refresh_interval)
        {
            _useConfigProfiles = use_config_profiles;

            if(_useConfigProfiles == false)
            {
                _logger.Info("Config profiles are disabled via the Server.UseConfigProfiles setting");
                return false;
            }
            else
            {
                ProfileRoot = profile_root;
                // MinValue makes the first UpdateProfiles call crawl whatever the refresh interval
                // is.
                _lastUpdateTime = DateTime.MinValue;
                _refreshIntervalSeconds = refresh_interval;
                // Returns false when the root is missing or the first crawl fails; profiles stay
                // enabled, so later calls try the crawl again.
                return UpdateProfiles(false);
            }
        }

        /// <summary>
        /// Given a list of profile names and the timestamp for their last update let us find the files they need to download
        /// </summary>
        /// <param name="profileNames"></param>
        /// <param name="newerThan"></param>
        public IList<ConfigProfileUpdate> FindFilesToUpdate(List<string> profileNames, DateTime newerThan)
        {
            // When profiles are disabled the list comes back empty. Otherwise it holds one entry
            // per requested name, in request order, with ErrorMessage set for names the server
            // does not have.
            var returnFolders = new List<ConfigProfileUpdate>();

            if (_useConfigProfiles == false)
            {
                _logger.Warn("FindFilesToUpdate: Config profiles are disabled via the Server.UseConfigProfiles setting");
            }
            else
            {
                _logger.Debug("FindFilesToUpdate: profiles [ {0} ], newer than {1}", string.Join(", ", profileNames), newerThan);

                // Crawls only once the refresh interval has passed, so the data used here can be
                // up to that many seconds old.
                UpdateProfiles();

                // Lower-cased so the returned ProfileName and the _newestFileTime lookup use the
                // same form as the tracked keys.
                foreach (string profileName in profileNames.Select(name => name.ToLowerInvariant()))
                {
                    ConfigProfileUpdate configProfileUpdate = new ConfigProfileUpdate
                    {
                        ProfileName = profileName,
                        Files = new List<string>(),
                        ErrorMessage = ""
                    };

                    if (_profiles.ContainsKey(profileName))
                    {
                        var profile = _profiles[profileName];

                        // When nothing in the profile is newer than the workstation's stamp, the
                        // per-file scan is skipped and only the root license file below is sent.
                        if (_newestFileTime[profileName] > newerThan)
                        {
                            foreach (string file_path in profile.Keys)
                            {
                                // We have a newer file then the workstation
                                if (profile[file_path].FileModTime > newerThan)
                                {
                                    configProfileUpdate.Files.Add(file_path);
                                }
                            }
                        }

                        // The license file at the root of the profile is always returned
                        var license_files_for_config_profile = profile.Values.Where(
                            f => string.Equals(f.FileName, WORKSTATION_LICENSE_FILE, StringComparison.InvariantCultureIgnoreCase));
                        foreach (var license_file in license_files_for_config_profile)
                        {
                            // Relative paths start with the profile folder, so
                            // "alpha\PriraTor.lic" splits into 2 parts and is sent, while
                            // "alpha\sub\PriraTor.lic" gives 3 and is not. The Contains check
                            // stops it being listed twice when it was already newer.
                            if (license_file.FilePath.Split(Path.DirectorySeparatorChar).Length == 2  // this ensures the license is being returned at the root level
                                && (!configProfileUpdate.Files.Contains(license_file.FilePath)))
                            {
                                configProfileUpdate.Files.Add(license_file.FilePath);
                            }
                        }
                    }
                    else
                    {
                        configProfileUpdate.ErrorMessage = $"Config profile '{profileName}' does not exist on the server";
                    }

                    returnFolders.Add(configProfileUpdate);
                }
            }

            return returnFolders;
        }
               
        /// <summary>
        /// Initiaites the config profile import process (AKA the importee)
        /// This method is called by the admin page UI when the importer renames and zips the data on a client,
        /// then the importee unzips the files and returning a report to the client of what the data would look like on the server
        /// </summary>
        /// <param name="config_profile_name"></param>
        /// <param name="byte_array"></param>
        public ConfigProfileImportResponse CreateImportConfigProfileReport(string config_profile_name, byte[] byte_array, bool delete_temp_dir = true)
        {
            // When delete_temp_dir is false the temp folder outlives this call, and the caller
            // must delete it through TempDirectoryPath.
            DirectoryInfo temp_dir = FileAndFolderHelper.UnzipInTempDirectory(byte_array);

            DirectoryInfo root_dir = FileAndFolderHelper.CreateDirectoryInfoWithLongPathName(temp_dir.FullName);

            FileInfo file_info = FindPriraTorConfigFileInDirInfo(temp_dir);

            if(file_info != null)
            {
                // Roots the profile at the folder holding PriraTor.cfg, so wrapper folders in the
                // zip are dropped when ImportConfigProfile copies from RootDir.
                root_dir = FileAndFolderHelper.CreateDirectoryInfoWithLongPathName(file_info.Directory.FullName);
            }

            // These counts cover the whole unzipped tree, not only the part under RootDir.
            int number_of_folders = Directory.GetDirectories(temp_dir.FullName, "*", SearchOption.AllDirectories).Length;
            int number_of_files = Directory.GetFiles(temp_dir.FullName, "*", SearchOption.AllDirectories).Length;

            var report = new ConfigProfileImportResponse
            {
                RootDir = root_dir.FullName,
                ConfigProfileDir = ProfileRoot,
                Name = config_profile_name,
                HasPriraTorConfig = file_info != null,
                NumberOfFolders = number_of_folders,
                NumberOfFiles = number_of_files,
                CompletedImport = false,
                TempDirectoryPath = temp_dir.FullName
            };

            // Compared without case, so an import whose name differs only in case is still
            // reported as existing.
            if(Profiles.FirstOrDefault(config_profile => config_profile.Key.ToLower() == config_profile_name.ToLower()).Key != null)
            {
                report.AlreadyExists = true;
            }

            if(delete_temp_dir)
            {
                FileAndFolderHelper.DeleteFolder(temp_dir);
            }

            return report;
        }

        /// <summary>
        /// This method is called to import the config profiles after the UI has reviewed the report
        /// </summary>
        /// <param name="config_profile_name"></param>
        /// <param name="byte_array"></param>
        public ConfigProfileImportResponse ImportConfigProfile(string config_profile_name, byte[] byte_array)
        {
            // The temp folder is kept so it can be copied from below; both branches delete it
            // afterwards.
            ConfigProfileImportResponse report = CreateImportConfigProfileReport(config_profile_name, byte_array, false);

            DirectoryInfo temp_dir = FileAndFolderHelper.CreateDirectoryInfoWithLongPathName(report.RootDir);
            DirectoryInfo profile_dir = FileAndFolderHelper.CreateDirectoryInfoWithLongPathName(FileAndFolderHelper.GetPathInsideFolder(ProfileRoot, config_profile_name));

            if(report.AlreadyExists == false)
            {
                FileAndFolderHelper.CopyAll(temp_dir, profile_dir);
                FileAndFolderHelper.DeleteFolder(new DirectoryInfo(report.TempDirectoryPath));
            }
            else
            {
                // The existing folder may differ in case from the name given. It is removed first
                // so files missing from the new zip do not linger, and the copy then lands under
                // the name as given.
                DirectoryInfo found_dir = new DirectoryInfo(FindProfileDirectory(config_profile_name));
                if(found_dir.Exists)
                {
                    FileAndFolderHelper.DeleteFolder(found_dir);
                }
                
                FileAndFolderHelper.CopyAll(temp_dir, profile_dir);
                FileAndFolderHelper.DeleteFolder(new DirectoryInfo(report.TempDirectoryPath));
            }

            // The imported files arrived now, whatever their dates in the zip
            foreach (string file in Directory.GetFiles(profile_dir.FullName, "*", SearchOption.AllDirectories))
            {
                // Stamping every file with the current time makes it newer than any workstation's
                // last update, so every file is sent again.
                File.SetLastWriteTimeUtc(file, DateTime.UtcNow);
            }
            
            report.CompletedImport = true;

            return report;
        }

        /// <summary>
        /// editing allows a user to change the config profile name; so that any clients which were using it will get the data again
        /// </summary>
        /// <param name="config_profile_name"></param>
        /// <param name="new_config_profile_name"></param>
        public string EditConfigProfile(string config_profile_name, string new_config_profile_name)
        {
            // An empty string means success; any other return value is a message for the caller to
            // show.
            string found_dir = FindProfileDirectory(config_profile_name);
            string renamed_found_dir = FileAndFolderHelper.GetPathInsideFolder(ProfileRoot, new_config_profile_name);

            if(!Directory.Exists(found_dir))
            {
                return config_profile_name + " does not exist";
            }

            // Checked without case, so a new name that matches an existing folder in another case
            // is refused.
            if(Directory.Exists(FindProfileDirectory(new_config_profile_name)))
            {
                return new_config_profile_name + " is already in use";
            }

            DirectoryInfo root_info = new DirectoryInfo(found_dir);

            root_info.MoveTo(renamed_found_dir);

            return "";
        }

        /// <summary>
        /// Deleting removes a config profile from the server
        /// </summary>
        /// <param name="config_profile_name"></param>
        public string DeleteConfigProfile(string config_profile_name)
        {
            // Same return convention as EditConfigProfile. The tracked entry is pruned on the next
            // crawl, not here.
            string found_dir = FindProfileDirectory(config_profile_name);

            if (!Directory.Exists(found_dir))
            {
                return config_profile_name + " does not exist";
            }

            FileAndFolderHelper.DeleteFolder(new DirectoryInfo(found_dir));

            return "";
        }

        /// <summary>
        /// Finds a profile's folder without regard to case (the profiles are listed in lower case); its path under the name given when there is none
        /// </summary>
        /// <param name="config_profile_name"></param>
        private string FindProfileDirectory(string config_profile_name)
        {
            // Falling back to the plain path instead of null lets callers test Directory.Exists
            // without a null check.
            return Directory.EnumerateDirectories(ProfileRoot).FirstOrDefault(dir => string.Equals(Path.GetFileName(dir), config_profile_name, StringComparison.InvariantCultureIgnoreCase))
                ?? FileAndFolderHelper.GetPathInsideFolder(ProfileRoot, config_profile_name);
        }

        /// <summary>
        /// This is used during the importing process, to determine if the xml config file exists in the config profile
        /// </summary>
        /// <param name="dir_info"></param>
        private FileInfo FindPriraTorConfigFileInDirInfo(DirectoryInfo dir_info)
        {
            // Only the first match is used; when the tree holds several PriraTor.cfg files, the
            // enumeration order decides which one wins.
            string file = Directory.GetFiles(dir_info.FullName, PRIRATOR_CONFIG_FILE, SearchOption.AllDirectories).FirstOrDefault();

            if(file == null)
            {
                return null;
            }

            return new FileInfo(file);
        }
        
        /// <summary>
        /// Crawl the ProfileRoot directory
        /// </summary>
        /// <param name="force_update">used for unit tests only</param>
        internal bool UpdateProfiles(bool force_update = false)
        {
            bool success = true;

            // A crawl runs once the interval has passed or when force_update is set. With
            // _lastUpdateTime at MinValue, the first call always crawls.
            if (Directory.Exists(ProfileRoot))
            {
                // check if the last update was greater then the refresh timer has expired, update the folders if so
                if ((_lastUpdateTime.AddSeconds(_refreshIntervalSeconds) < DateTime.UtcNow) | force_update)
                {
                    var sw2 = new Stopwatch();
                    sw2.Start();

                    // Key lists are copied with ToList, because removing from a dictionary while
                    // enumerating it throws.
                    try
                    {
                        // Check to see if any of the profiles are missing
                        foreach (var profileName in _profiles.Keys.ToList())
                        {
                            if (!Directory.Exists(FindProfileDirectory(profileName)))
                            {
                                // Delete the profile
                                _logger.Info("Profile directory '{0}' has been deleted, pruning it from the list", profileName);
                                // The _newestFileTime entry is kept. It is reset to tick 0 when
                                // the folder reappears, because the check below looks only at
                                // _profiles.
                                _profiles.Remove(profileName);
                            }
                        }

                        // Go through each profile directory 
                        foreach (var profilePath in Directory.EnumerateDirectories( ProfileRoot ))
                        {
                            var profilename = Path.GetFileName(profilePath).ToLowerInvariant();

                            // Check we are tracking a profile with that name
                            if (!_profiles.ContainsKey(profilename))
                            {
                                _profiles[profilename ] = new Dictionary<string, FileDetails>();
                                // Tick 0 is earlier than any file time, so the first file seen
                                // sets it.
                                _newestFileTime[profilename] = new DateTime(0, DateTimeKind.Utc);
                            }
                            
                            success = success && CheckProfileDirectory(profilename, profilePath);
                        }

                        if(success)
                        {
                            // Only a fully successful crawl restarts the interval, so a failed one
                            // is retried on the next call.
                            _lastUpdateTime = DateTime.UtcNow;
                        }
                    }
                    catch (ArgumentNullException dlex)
                    {
                        _logger.Error(dlex, "ConfigProfileManager: profile root directory is invalid '{0}'", ProfileRoot);
                        success = false;
                    }
                    catch ( DirectoryNotFoundException dnf )
                    {
                        _logger.Error(dnf, "ConfigProfileManager: profile root directory not found '{0}'", ProfileRoot);
                        success = false;
                    }
                    catch ( PathTooLongException ptl)
                    {
                        _logger.Error(ptl, "ConfigProfileManager: path too long '{0}'", ProfileRoot);
                        success = false;
                    }
                    catch ( UnauthorizedAccessException uaex)
                    {
                        _logger.Error(uaex, "ConfigProfileManager: no access to '{0}'", ProfileRoot);
                        success = false;
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "ConfigProfileManager: error reading '{0}'", ProfileRoot);
                        success = false;
                    }

                    sw2.Stop();
                    _logger.Debug("Completed profile folder crawl in {0} ms", sw2.ElapsedMilliseconds);
                }
                else
                {
                    _logger.Debug("Skipping profile update because we are within the threshold time.");
                }
            }
            else
            {
                _logger.Error("Profile root directory does not exist: '{0}'", ProfileRoot);
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Scan a the profile folders and the files in it.
        /// </summary>
        /// <param name="profileName"></param>
        /// <param name="profilePath"></param>
        private bool CheckProfileDirectory(string profileName, string profilePath)
        {
            _logger.Debug("Checking profile {0}", Path.GetFileName(profilePath));

            bool success = true;

            // Set the StillExists values to false
            foreach (var info in _profiles[profileName])
            {
                // Mark and sweep: every entry is cleared here, set again for each file still
                // found, and entries left unset are removed at the end. Files that are excluded,
                // hidden or that throw while being read are dropped as well.
                info.Value.StillExists = false;
            }

            // Scan the directory for files
            foreach (string path in Directory.EnumerateFileSystemEntries(profilePath, "*.*", SearchOption.AllDirectories))
            {
                // Force the long path prefixing
                string abspath = path;
                // Only the path used to touch the disk gets the prefix. relpath is cut from the
                // unprefixed path so its offsets stay right.
                if(abspath.Length > 245)
                {
                    abspath = FileAndFolderHelper.AddLongPathPrefix(path);
                }

                // Folders are enumerated too and are skipped here.
                if (File.Exists(abspath))
                {
                    // relpath assumes the path begins with ProfileRoot plus a separator: root
                    // "C:\p" and "C:\p\alpha\a.cfg" give "alpha\a.cfg". Exclusions then see the
                    // path inside the profile, "a.cfg" in that example.
                    try
                    {
                        // Get the relative path
                        string relpath = path.Substring(ProfileRoot.Length + 1);

                        // Check if the path is allowed AND the file is not hidden
                        if (_exclusions.IsPathAllowed(relpath.Substring(profileName.Length + 1)) && ((File.GetAttributes(abspath) & FileAttributes.Hidden) != FileAttributes.Hidden))
                        {
                            _logger.Debug("Found '{0}'", relpath);

                            // Check we are tracking this file already
                            if (!_profiles[profileName].ContainsKey(relpath))
                            {
                                _profiles[profileName][relpath] = new FileDetails();
                            }

                            // Update the file attributes
                            FileInfo fi = new FileInfo(abspath);
                            _profiles[profileName][relpath].FilePath = relpath;
                            _profiles[profileName][relpath].FileName = fi.Name;
                            // FileModTime and the profile's newest time both use the later of the
                            // creation time and the write time.
                            _profiles[profileName][relpath].FileModTime = NewestFileTime(fi);
                            _profiles[profileName][relpath].FileSize = fi.Length;

                            // Mark that we have seen this file
                            _profiles[profileName][relpath].StillExists = true;

                            // This only ever raises the profile's newest time; it does not drop
                            // when files are removed.
                            if(_newestFileTime[profileName] < NewestFileTime(fi))
                            {
                                _newestFileTime[profileName] = NewestFileTime(fi);
                            }
                        }
                        else
                        {
                            _logger.Debug("Excluded '{0}'", relpath);
                        }
                    }
                    catch (UnauthorizedAccessException uaEx)
                    {
                        _logger.Error(uaEx, "CheckProfileDirectory: No access to '{0}'", path);
                    }
                    catch (PathTooLongException ptlEx)
                    {
                        _logger.Error(ptlEx, "CheckProfileDirectory: Path too long '{0}'", path);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "CheckProfileDirectory: Error reading file '{0}'", path);
                    }
                }
            }

            // Check to see if any of the files we are tracking have been deleted
            foreach ( var path in _profiles[profileName].Keys.ToList())
            {
                // This loop uses a copied key list for the same reason as in UpdateProfiles.
                if ( !_profiles[profileName][path].StillExists )
                {
                    // Delete the file from the tracked profile
                    _logger.Info("File '{0}' has been deleted, no longer tracking", path);
                    _profiles[profileName].Remove(path);
                }
            }

            // Always true; per-file errors are logged and skipped rather than reported.
            return success;
        }

        /// <summary>
        /// Takes the later of the UTC creation and last-write times, so a file whose creation time
        /// is newer than its write time still counts as updated.
        /// </summary>
        DateTime NewestFileTime(FileInfo file)
        {
            if(file.CreationTimeUtc < file.LastWriteTimeUtc)
            {
                return file.LastWriteTimeUtc;
            }
            else
            {
                return file.CreationTimeUtc;
            }
        }
    }
}
