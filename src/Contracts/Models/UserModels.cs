/*
 * Data shapes for accounts and per-user named settings. UserSetting objects are filled by
 * SqliteUserSettingsDB, which gives each column it reads a fallback of 0, an empty string or
 * DateTime.MinValue.
 */
using System;
using System.Collections.Generic;

namespace PriraTor.AuthorityServer.Contracts.Models
{
    public class User
    {
        public int ID { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Role { get; set; }
        public List<string> AccessibleTabs { get; set; }
        public DateTime Created { get; set; }
    }

    public class UserSetting
    {
        public int ID { get; set; }
        public string Username { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public DateTime Created { get; set; }
    }
}
