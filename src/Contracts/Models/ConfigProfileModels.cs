/*
 * Data shapes for configuration profile updates and imports. An import response reports the folder
 * and file counts and whether a PriraTor config was found, and carries a temporary directory path
 * plus flags for completion and an existing profile.
 */
using System.Collections.Generic;

namespace PriraTor.AuthorityServer.Contracts.Models
{
    public class ConfigProfileUpdate
    {
        public string ProfileName { get; set; }
        public List<string> Files { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class ConfigProfileImportResponse
    {
        public string RootDir { get; set; }
        public string ConfigProfileDir { get; set; }
        public string Name { get; set; }
        public bool HasPriraTorConfig { get; set; }
        public int NumberOfFolders { get; set; }
        public int NumberOfFiles { get; set; }
        public bool CompletedImport { get; set; }
        public string TempDirectoryPath { get; set; }
        public bool AlreadyExists { get; set; }
    }
}
