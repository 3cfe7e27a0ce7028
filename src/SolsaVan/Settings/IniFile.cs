/*
 * Reads an INI-style text file into a list of line objects plus a flat dictionary of section.key
 * values, serves typed reads and writes on that dictionary, and writes the file back. Load keeps
 * every source line, including blanks, comments and invalid lines, with settings nested under
 * their section line, so Save can reproduce the layout. Getters and SetValue use only the
 * dictionary, and WriteSection emits the dictionary value ahead of the value stored on the line.
 * Keys are lower-cased, so lookups ignore case. Encrypted values pass through the private Rijndael
 * helpers.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SolsaVan.Settings
{
    public class IniFile
    {
        /// <summary>
        /// Shared by every instance; the instance hash code is added to debug messages to tell
        /// instances apart.
        /// </summary>
        private static ILogger _logger = LogManager.GetCurrentClassLogger();
        private static readonly char[] EQUALS_SYMBOL = new[] { '=' };
        private static readonly char[] QUOTE_CHARS = new[] { '"', '\'' };
        /// <summary>
        /// Matches a whole trimmed line such as "[Network]", capturing "Network"; brackets inside
        /// the name stop it from matching.
        /// </summary>
        private static Regex SECTION_PATTERN = new Regex("^\\[(?<Section>[^\\[\\]]+)\\]$", RegexOptions.Compiled);
        private static byte[] ENCRYPTION_KEY = Encoding.ASCII.GetBytes("REPLACE_WITH_32_BYTE_SECRET_KEY!");
        private static int SHORT_SIZE = 2;
        private string _iniFilePath;
        private List<string> _errors;
        /// <summary>
        /// Static, so saves from every instance are serialized, not just saves from the same
        /// object.
        /// </summary>
        private static readonly object _mutex = new object();
        /// <summary>
        /// Top level holds section lines and any lines before the first section; each section line
        /// owns its own child list.
        /// </summary>
        private List<IniLine> _lines;
        /// <summary>
        /// Lower-cased "section.key" to current value, the single source of truth for reads and for
        /// Save.
        /// </summary>
        private Dictionary<string, string> _values;

        /// <summary>
        /// Accumulates across Load calls; Load replaces lines and values but never clears this
        /// list.
        /// </summary>
        public IEnumerable<string> Errors
        {
            get
            {
                return this._errors;
            }
        }

        public IniFile()
        {
            this._lines = new List<IniLine>();
            this._values = new Dictionary<string, string>();
            this._errors = new List<string>();
        }

        public bool GetBooleanValue(string section, string key, bool default_value = false)
        {
            // A missing key yields "", which ReadBooleanValue turns into default_value.
            return IniFile.ReadBooleanValue(this.GetValue(section, key, ""), default_value);
        }

        public int GetIntegerValue(string section, string key, int default_value = 0)
        {
            return IniFile.ReadInt32Value(this.GetValue(section, key, ""), default_value);
        }

        protected IniLine GetSection(string section)
        {
            // Returns the first match, so with duplicate headers in the file, new keys go under
            // the earliest one.
            return this._lines.FirstOrDefault(item => item.Type == LineType.Section && item.Section == section);
        }

        protected void AddSection(string section)
        {
            this._lines.Add(new IniLine()
            {
                Text = "[" + section + "]",
                Type = LineType.Section,
                Section = section,
                Lines = new List<IniLine>()
            });
        }

        public string GetValue(string section, string key, string default_value = "")
        {
            // "Main", "Port" becomes "main.port", so case differences between callers and the file
            // do not matter.
            var fullKey = IniFile.GenerateFullKey(section, key);
            if (this._values.ContainsKey(fullKey))
                return this._values[fullKey];
            else
                return default_value;
        }

        public string GetEncryptedValue(string section, string key, string default_value = "")
        {
            var fullKey = IniFile.GenerateFullKey(section, key);
            // A stored value that fails to decrypt comes back as "", not default_value.
            if (this._values.ContainsKey(fullKey))
                return IniFile.DecryptSetting(this._values[fullKey]);
            else
                return default_value;
        }

        public void SetBooleanValue(string section, string key, bool value)
        {
            this.SetValue(section, key, IniFile.WriteBooleanValue(value));
        }

        public void SetIntegerValue(string section, string key, int value)
        {
            this.SetValue(section, key, value.ToString());
        }

        public void SetEncryptedValue(string section, string key, string value)
        {
            this.SetValue(section, key, IniFile.EncryptSetting(value));
        }

        public void SetValue(string section, string key, string value)
        {
            var fullKey = IniFile.GenerateFullKey(section, key);
            // An existing key only needs its dictionary entry replaced; WriteSection picks the new
            // value up from there.
            if (!this._values.ContainsKey(fullKey))
            {
                var sectionLine = this.GetSection(section);
                if (sectionLine == null)
                {
                    IniFile._logger.Debug("Adding IniFile section {0} {1}", section, this.GetHashCode());
                    this.AddSection(section);
                    sectionLine = this.GetSection(section);
                }
                // New settings go before the section's trailing comment and blank lines, which
                // usually lead into the next section. With [a=1, blank, #c] the index walks from 3
                // down to 1, so the new line lands right after a=1.
                int index = sectionLine.Lines.Count;
                while (index > 0 && (sectionLine.Lines[index - 1].Type == LineType.Comment || sectionLine.Lines[index - 1].Type == LineType.Blank))
                    --index;
                // Text is left unset because WriteSection builds setting lines from Key and the
                // dictionary value.
                sectionLine.Lines.Insert(index, new IniLine()
                {
                    Type = LineType.Setting,
                    Section = section,
                    Key = key,
                    Value = value
                });
            }
            this._values[fullKey] = value;
        }

        public static int ReadInt32Value(string str, int default_value = 0)
        {
            int result;
            if (!int.TryParse(str, out result))
                return default_value;
            else
                return result;
        }

        public static bool ReadBooleanValue(string str, bool default_value = false)
        {
            str = str.Trim();
            if (!string.IsNullOrEmpty(str))
            {
                // Only the first character counts: " Yes " gives true, "no" or "0" gives false,
                // and whitespace-only input gives default_value.
                switch (str.ToLowerInvariant()[0])
                {
                    case '1':
                    case 't':
                    case 'y':
                        return true;
                }

                return false;
            }

            return default_value;
        }

        public static string WriteBooleanValue(bool value)
        {
            if (value)
                return "True";
            else
                return "False";
        }

        /// <summary>
        /// Output is base64 of [2-byte IV length][IV][ciphertext]. The IV is random per call, so
        /// encrypting the same text twice gives different strings. With the default 16-byte IV and
        /// PKCS7 padding, "hello" becomes 2+16+16 = 34 bytes, or 48 base64 characters.
        /// </summary>
        private static string EncryptSetting(string plaintext)
        {
            try
            {
                // convert strings to bytes
                var unencryptedBytes = Encoding.UTF8.GetBytes(plaintext);

                // encrypt bytes
                var rijndael = new RijndaelManaged();
                // The 32-byte key selects 256-bit Rijndael; the IV generated by RijndaelManaged is
                // reused here and stored in the output.
                var cryptoTransformer = rijndael.CreateEncryptor(ENCRYPTION_KEY, rijndael.IV);
                var encryptedBytes = cryptoTransformer.TransformFinalBlock(unencryptedBytes, 0, unencryptedBytes.Length);

                // bundle up encrypted bytes and IV
                var cipherBytes = new byte[SHORT_SIZE + rijndael.IV.Length + encryptedBytes.Length];
                // The length prefix lets DecryptSetting find where the IV ends and the ciphertext
                // starts.
                BitConverter.GetBytes(Convert.ToInt16(rijndael.IV.Length)).CopyTo(cipherBytes, 0);
                rijndael.IV.CopyTo(cipherBytes, SHORT_SIZE);
                encryptedBytes.CopyTo(cipherBytes, rijndael.IV.Length + SHORT_SIZE);

                // base64 encode the encrypted data
                return Convert.ToBase64String(cipherBytes);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed; callers then store "" as the setting.
                IniFile._logger.Error(ex, "Error creating encrypted setting. Empty string will be returned.");
                return "";
            }
        }

        private static string DecryptSetting(string ciphertext)
        {
            try
            {
                // convert to bytes
                var cipherBytes = Convert.FromBase64String(ciphertext);

                // extract the bytes containing the random rgbIV.  
                var rijndael = new RijndaelManaged();

                Int16 rgbIVLength = BitConverter.ToInt16(cipherBytes, 0);

                // Guards Array.Copy from reading past the buffer when the prefix is larger than
                // the data that follows.
                if (rgbIVLength > cipherBytes.Length - SHORT_SIZE)
                    return "";

                var IV = new byte[rgbIVLength];
                Array.Copy(cipherBytes, SHORT_SIZE, IV, 0, rgbIVLength);

                // decrypt the encrypted text
                var cryptoTransformer = rijndael.CreateDecryptor(ENCRYPTION_KEY, IV);
                // Everything after the prefix and IV is ciphertext; a wrong key or a damaged value
                // throws and ends in the catch.
                var decryptedBytes = cryptoTransformer.TransformFinalBlock(cipherBytes, SHORT_SIZE + rgbIVLength, cipherBytes.Length - (SHORT_SIZE + rgbIVLength));

                // convert the decrypted bytes to a UTF8 string
                return Encoding.UTF8.GetString(decryptedBytes);
            }
            catch (Exception ex)
            {
                IniFile._logger.Error(ex, "Error decrypting setting. Empty string will be returned.");
                return "";
            }
        }

        /// <summary>
        /// On a read failure the previous lines and values are left untouched and false is
        /// returned.
        /// </summary>
        public virtual bool Load(string filePath)
        {
            this._iniFilePath = filePath;
            string[] sourceLines;
            try
            {
                sourceLines = File.ReadAllLines(this._iniFilePath);
            }
            catch (FileNotFoundException ex)
            {
                IniFile._logger.Error(ex, "Could not find settings file {0}", this._iniFilePath);
                this._errors.Add(string.Format("File not found '{0}'", this._iniFilePath));
                return false;
            }
            catch (Exception ex)
            {
                IniFile._logger.Error(ex, "Error loading settings file {0}", this._iniFilePath);
                this._errors.Add(string.Format("Error loading INI file '{0}': {1}", this._iniFilePath, ex.Message));
                return false;
            }
            this._lines = new List<IniLine>(sourceLines.Length);
            this._values = new Dictionary<string, string>(sourceLines.Length);
            // Lines go to the top level until a section header switches this to that section's
            // child list.
            List<IniLine> currentLines = this._lines;
            // Empty until the first header, so non-blank, non-comment lines before it are counted
            // as invalid.
            string section = "";
            for (int index = 0; index < sourceLines.Length; ++index)
            {
                string line = sourceLines[index];
                // The untrimmed text is kept so blank, comment and invalid lines are written back
                // exactly as read.
                IniLine lineObj = new IniLine()
                {
                    Text = line
                };
                line = line.Trim();
                
                if (string.IsNullOrWhiteSpace(line))
                {
                    lineObj.Type = LineType.Blank;
                }
                else if (line.StartsWith("#") || line.StartsWith(";"))
                {
                    lineObj.Type = LineType.Comment;
                }
                else
                {
                    Match match = IniFile.SECTION_PATTERN.Match(line);
                    if (match.Success)
                    {
                        lineObj.Type = LineType.Section;
                        lineObj.Section = match.Groups["Section"].Value;
                        lineObj.Lines = new List<IniLine>();
                        currentLines = lineObj.Lines;
                        section = lineObj.Section;
                    }
                    else if (!string.IsNullOrEmpty(section))
                    {
                        // Splits on the first '=' only: "url=a=b" gives key "url" and value "a=b".
                        string[] parts = line.Split(IniFile.EQUALS_SYMBOL, 2);
                        if (parts.Length == 2)
                        {
                            lineObj.Type = LineType.Setting;
                            lineObj.Section = section;
                            lineObj.Key = parts[0].Trim();
                            // Quotes are stripped from both ends independently, so "'x'" and
                            // "\"x'" both become x.
                            lineObj.Value = parts[1].Trim().Trim(IniFile.QUOTE_CHARS);
                            // A repeated key within the file overwrites the earlier value in the
                            // dictionary.
                            this._values[lineObj.FullKey] = lineObj.Value;
                        }
                        else
                            lineObj.Type = LineType.Invalid;
                    }
                    else
                        lineObj.Type = LineType.Invalid;
                }
                if (lineObj.Type == LineType.Invalid)
                    this._errors.Add(string.Format("Invalid line in file: line {0} '{1}'", index + 1, lineObj.Text));
                // Sections always attach at the top level, so sections never nest.
                if (lineObj.Type == LineType.Section)
                    this._lines.Add(lineObj);
                else
                    currentLines.Add(lineObj);
            }
            return true;
        }

        public bool Save(string filePath = "")
        {
            if (string.IsNullOrEmpty(filePath))
                filePath = this._iniFilePath;
            IniFile._logger.Debug("Saving settings file '{0}' {1}", Path.GetFileName(filePath), this.GetHashCode());
            bool saved = false;
            List<string> contents = new List<string>();
            // Serializes the whole tree into memory before any file is touched.
            this.WriteSection(contents, "", this._lines);
            string destFileName = filePath + ".tmp";
            string backupFileName = filePath + ".bak";
            // The file is written to a .tmp first, the old file is moved to .bak, and then .tmp is
            // renamed into place, so a failed write leaves the old file in place.
            lock (IniFile._mutex)
            {
                try
                {
                    File.Delete(destFileName);
                    File.WriteAllLines(destFileName, contents, Encoding.UTF8);
                    File.Delete(backupFileName);
                    if (File.Exists(filePath))
                        File.Move(filePath, backupFileName);
                    File.Move(destFileName, filePath);
                    saved = true;
                }
                catch (Exception ex)
                {
                    IniFile._logger.Error(ex, "Error saving settings file");
                }
            }
            // Errors are only logged here; they are not added to Errors.
            return saved;
        }

        private void WriteSection(List<string> contents, string sectionName, List<IniLine> lines)
        {
            foreach (var lineObj in lines)
            {
                switch (lineObj.Type)
                {
                    case LineType.Blank:
                    case LineType.Comment:
                    case LineType.Invalid:
                        contents.Add(lineObj.Text);

                        break;

                    case LineType.Section:
                        // Headers are rebuilt from the section name, so spacing inside the
                        // original header text is not kept.
                        contents.Add("[" + lineObj.Section + "]");
                        this.WriteSection(contents, lineObj.Section, lineObj.Lines);
                        break;

                    case LineType.Setting:
                        if (this._values.ContainsKey(lineObj.FullKey))
                            contents.Add(string.Format("    {0}={1}", lineObj.Key, this._values[lineObj.FullKey]));
                        else
                            contents.Add(string.Format("    {0}={1}", lineObj.Key, lineObj.Value));
                        break;
                }
            }
        }

        internal static string GenerateFullKey(string section, string key)
        {       
            // Joins with a dot and lower-cases, so "Main"/"Port" gives "main.port".
            return (section + "." + key).ToLowerInvariant();    // All sections and keys in this App are case insensitive
        }
    }
}
