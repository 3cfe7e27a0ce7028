/*
 * Holds one license file's name, trimmed text and UTC modification time, plus flags that mark it
 * as missing, a duplicate or count-confirmed. Details load from disk only when a folder is given;
 * otherwise the caller fills in the properties. ConfirmLicenseCount and CheckConfirmedCount work
 * as a pair, keeping a text copy of the count to compare against.
 */
using NLog;
using System;
using System.IO;

namespace SolsaVan.Licensing
{
    public class LicenseFile
    {
        private static NLog.ILogger _logger = LogManager.GetCurrentClassLogger();

        public int FileIndex { get; set; }
        public string FileName { get; set; }
        public DateTime ModDate { get; set; }
        public string Text { get; set; }
        public int Count { get; set; }
        public bool IsDuplicate { get; set; }
        public bool FileIsMissing { get; set; }
        public string ConfirmedCount { get; set; } = "";
        public bool LicenseCountWasReset { get; set; }

        public LicenseFile(string folder, string file_name)
        {
            FileName = file_name;
            // With no folder nothing is read, so Text stays null and FileIsMissing stays false.
            if (!string.IsNullOrEmpty(folder))
            {
                ReadFileDetails(folder);
            }
        }

        public static string ReadLicenseText(string file_path)
        {
            return File.ReadAllText(file_path).Trim();
        }

        /// <summary>
        /// Reads the text and modification date of the file; false when the file is missing
        /// </summary>
        public bool ReadFileDetails(string folder)
        {
            // A missing file leaves Text and ModDate at their previous values.
            string file_path = Path.Combine(folder, FileName);
            FileIsMissing = !File.Exists(file_path);
            if (FileIsMissing)
            {
                _logger.Warn("License file '{0}' is missing", file_path);
                return false;
            }
            Text = ReadLicenseText(file_path);
            ModDate = File.GetLastWriteTimeUtc(file_path);
            return true;
        }

        public bool IsValid()
        {
            // An instance never read from disk counts as valid unless IsDuplicate is set.
            return !FileIsMissing && !IsDuplicate;
        }

        public void ConfirmLicenseCount(int expected_num)
        {
            // Setting both values together makes CheckConfirmedCount return true until Count
            // changes.
            Count = expected_num;
            ConfirmedCount = expected_num.ToString();
        }

        public bool CheckConfirmedCount()
        {
            // Starts false, since the empty ConfirmedCount never equals Count's text, "0"
            // included.
            return ConfirmedCount == Count.ToString();
        }
    }
}
