/*
 * Holds one parsed line of an INI file, keeping its raw text, its kind, and for settings its
 * section, key and value.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;

namespace SolsaVan.Settings
{
    [DebuggerDisplay("IniLine: {Text}")]
    public class IniLine
    {
        public string Text { get; set; }
        public LineType Type { get; set; }
        public string Section { get; set; }
        /// <summary>
        /// Only section lines get a list; it holds every line up to the next header.
        /// </summary>
        public List<IniLine> Lines { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }

        /// <summary>
        /// Built the same way IniFile builds its dictionary keys, so it lines up with those
        /// entries.
        /// </summary>
        public string FullKey
        {
            get { return IniFile.GenerateFullKey(this.Section, this.Key); }
        }
    }
}
