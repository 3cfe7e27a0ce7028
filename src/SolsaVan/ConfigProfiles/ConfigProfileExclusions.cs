using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SolsaVan.ConfigProfiles
{
    /// <summary>
    /// Object to handle that files that Config Profiles allow and are tracked
    /// </summary>
    class ConfigProfileExclusions
    {
        /// <summary>
        /// Every rule is tested from the start of the path string, so paths are expected relative
        /// to the config profile folder, as the examples below show.
        /// </summary>
        List<Regex> _exclusions;

        /// <summary>
        /// Setup the Regex excluded rules
        /// </summary>
        public ConfigProfileExclusions()
        {
            _exclusions = new List<Regex>();
            // With only a leading ^ each rule is a prefix test. "^Logs" also rejects "Logs/a.txt",
            // "LogsOld" and "logs.txt", because case is ignored.
            _exclusions.Add(new Regex(@"^Authority",    RegexOptions.Compiled | RegexOptions.IgnoreCase ));
            _exclusions.Add(new Regex(@"^Backups", RegexOptions.Compiled| RegexOptions.IgnoreCase));          // Eg ConfigProfileName/Backups is not tracked
            _exclusions.Add(new Regex(@"^Cache", RegexOptions.Compiled| RegexOptions.IgnoreCase));             // Eg ConfigProfileName/Cache is not tracked
            _exclusions.Add(new Regex(@"^Deleted", RegexOptions.Compiled| RegexOptions.IgnoreCase));           // Eg ConfigProfileName/Deleted is not tracked
            _exclusions.Add(new Regex(@"^Input", RegexOptions.Compiled| RegexOptions.IgnoreCase));             // Eg ConfigProfileName/Input is not tracked
            _exclusions.Add(new Regex(@"^Logs", RegexOptions.Compiled| RegexOptions.IgnoreCase));              // Eg ConfigProfileName/Logs is not tracked
            _exclusions.Add(new Regex(@"^Output", RegexOptions.Compiled| RegexOptions.IgnoreCase));            // Eg ConfigProfileName/Output is not tracked
            _exclusions.Add(new Regex(@"^Recovery", RegexOptions.Compiled| RegexOptions.IgnoreCase));          // Eg ConfigProfileName/Recovery is not tracked
            _exclusions.Add(new Regex(@"^Reports", RegexOptions.Compiled| RegexOptions.IgnoreCase));           // Eg ConfigProfileName/Reports is not tracked
            _exclusions.Add(new Regex(@"^Routing", RegexOptions.Compiled| RegexOptions.IgnoreCase));           // Eg ConfigProfileName/Routing is not tracked
            _exclusions.Add(new Regex(@"^WorkFlow", RegexOptions.Compiled | RegexOptions.IgnoreCase));         // Eg ConfigProfileName/Workflow or ConfigProfileName/Workflows is not tracked
            _exclusions.Add(new Regex(@"^PriraTor.lck$", RegexOptions.Compiled| RegexOptions.IgnoreCase));      // Eg ConfigProfileName/PriraTor.lck is not tracked
            // The leading .* lets this rule reject a .timestamp file at any depth, e.g.
            // "Sub/Dir/lock.timestamp".
            _exclusions.Add(new Regex(@"^.*\.timestamp$", RegexOptions.Compiled | RegexOptions.IgnoreCase));   // Eg ConfigProfileName/lock.timestamp is not tracked
        }

        /// <summary>
        /// Check the file not excluded
        /// </summary>
        /// <param name="path"></param>
        public bool IsPathAllowed(string path)
        {
            // The first matching rule rejects the path, so rule order never changes the result. An
            // empty path matches no rule and is allowed. A null path makes IsMatch throw.
            foreach( Regex regex in _exclusions)
            {
                if (regex.IsMatch(path))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
