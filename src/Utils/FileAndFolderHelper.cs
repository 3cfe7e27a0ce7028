/*
 * Filesystem helpers for backups and restores: temporary folders, Windows long-path prefixes,
 * recursive copies that report errors as text instead of throwing, deletes that only log failures,
 * and zip extraction kept inside a target folder. UnzipInTempDirectory ties several together. It
 * makes a fresh temporary folder, extracts the archive into it with each entry path checked by
 * GetPathInsideFolder and prefixed by AddLongPathPrefix, and returns the folder with the prefix
 * applied.
 */
using NLog;
using System;
using System.IO;
using System.IO.Compression;

namespace PriraTor.AuthorityServer.Utils
{
    public static class FileAndFolderHelper
    {
        private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();
        private const string LONG_PATH_PREFIX = @"\\?\";
        private const string ZIP_EXTENSION = ".zip";

        /// <summary>
        /// A new, empty temporary folder
        /// </summary>
        public static string GetTempPath()
        {
            // A GUID in N form, 32 hex digits without hyphens, makes the name unique, and the
            // folder is created on disk before its path is returned.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>
        /// Windows needs the \\?\ prefix for paths longer than MAX_PATH; other systems take the path as it is
        /// </summary>
        public static string AddLongPathPrefix(string path)
        {
            // Windows is recognised by its backslash separator. Paths that already carry the
            // prefix, and any path starting with two backslashes, such as a network share, are
            // returned unchanged.
            if (Path.DirectorySeparatorChar != '\\' || path.StartsWith(LONG_PATH_PREFIX) || path.StartsWith(@"\\"))
            {
                return path;
            }
            // The path is made absolute first, because the prefix applies to full paths; for
            // example, C:\data\x becomes \\?\C:\data\x.
            return LONG_PATH_PREFIX + Path.GetFullPath(path);
        }

        public static DirectoryInfo CreateDirectoryInfoWithLongPathName(string path)
        {
            return new DirectoryInfo(AddLongPathPrefix(path));
        }

        public static string CreateZipFileName(string archiveFolderName)
        {
            return archiveFolderName + ZIP_EXTENSION;
        }

        /// <summary>
        /// A missing folder is skipped and contents are deleted too. Failures are only logged, so
        /// callers are not told whether the folder was removed.
        /// </summary>
        public static void DeleteFolder(DirectoryInfo folder)
        {
            try
            {
                if (folder.Exists)
                {
                    folder.Delete(true);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Could not delete folder '{0}'", folder.FullName);
            }
        }

        public static void DeleteFile(FileInfo file)
        {
            try
            {
                if (file.Exists)
                {
                    file.Delete();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Could not delete file '{0}'", file.FullName);
            }
        }

        /// <summary>
        /// Copies a folder and all that it holds; returns the errors met, '|' separated
        /// </summary>
        public static string CopyAll(DirectoryInfo source, DirectoryInfo target)
        {
            string errors = "";
            // The target is created even when the source is empty.
            Directory.CreateDirectory(target.FullName);
            foreach (FileInfo file in source.GetFiles())
            {
                // A failed file does not stop the copy. Each error text ends with ' | ' and the
                // texts are joined, so an empty result means no file copy failed.
                errors += CopyFile(file, new DirectoryInfo(Path.Combine(target.FullName, file.Name)));
            }
            foreach (DirectoryInfo sub_folder in source.GetDirectories())
            {
                errors += CopyAll(sub_folder, new DirectoryInfo(Path.Combine(target.FullName, sub_folder.Name)));
            }
            return errors;
        }

        /// <summary>
        /// Copies a file to the path given (a restore gives each file item's own path); returns the error met, if any
        /// </summary>
        public static string CopyFile(FileInfo source, DirectoryInfo target)
        {
            try
            {
                // The target is the destination file path despite its DirectoryInfo type. Its
                // parent folder is created first, and an existing file is overwritten.
                Directory.CreateDirectory(Path.GetDirectoryName(target.FullName));
                source.CopyTo(target.FullName, true);
                return "";
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Could not copy '{0}' to '{1}'", source.FullName, target.FullName);
                return "Could not copy " + source.FullName + ": " + ex.Message + " | ";
            }
        }

        /// <summary>
        /// The full path of a relative path under a folder; one that leads out of the folder is refused
        /// </summary>
        public static string GetPathInsideFolder(string folder, string relative_path)
        {
            // The trailing separator stops a sibling such as /data/apple from passing as inside
            // /data/app.
            string folder_path = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string path = Path.GetFullPath(Path.Combine(folder_path, relative_path));
            // Both paths are made full, so .. segments are resolved before the check. For example,
            // ../x under /data/app throws, and a path equal to the folder itself is refused as
            // well.
            if (!path.StartsWith(folder_path) || path.Length == folder_path.Length)
            {
                throw new ArgumentException("'" + relative_path + "' is not a path inside " + folder);
            }
            return path;
        }

        public static void ExtractLongFolderZipFiles(ZipArchive archive, string destinationFolder)
        {
            // The archive is disposed here, so the caller must not use it afterwards.
            using (archive)
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Each entry is checked just before it is written. An entry leading out of the
                    // folder throws, and entries already extracted stay in place.
                    string path = GetPathInsideFolder(destinationFolder, entry.FullName);
                    // Names ending in a slash are folder entries: the folder is created and the
                    // entry skipped. Other entries get their parent folders first and overwrite
                    // any existing file.
                    if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
                    {
                        Directory.CreateDirectory(AddLongPathPrefix(path));
                        continue;
                    }
                    Directory.CreateDirectory(AddLongPathPrefix(Path.GetDirectoryName(path)));
                    entry.ExtractToFile(AddLongPathPrefix(path), true);
                }
            }
        }

        public static DirectoryInfo UnzipInTempDirectory(byte[] zipBytes)
        {
            // The temporary folder is not removed here, even when extraction throws; deleting it
            // is left to the caller, for example with DeleteFolder.
            string temp_path = GetTempPath();
            using (var stream = new MemoryStream(zipBytes))
            {
                ExtractLongFolderZipFiles(new ZipArchive(stream, ZipArchiveMode.Read), temp_path);
            }
            return CreateDirectoryInfoWithLongPathName(temp_path);
        }
    }
}
