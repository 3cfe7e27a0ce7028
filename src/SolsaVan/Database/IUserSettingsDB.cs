/*
 * Declares per-user name/value setting storage; SetUserSettings writes one value to several
 * setting names at once, and deletion uses a string setting id rather than user and name.
 */
using System.Collections.Generic;
using PriraTor.AuthorityServer.Contracts.Models;

namespace SolsaVan.Database
{
    public interface IUserSettingsDB
    {
        List<UserSetting> GetUserSettings(string username);
        UserSetting GetUserSetting(string username, string setting_name);
        UserSetting SetUserSetting(string username, string setting_name, string setting_value);
        bool SetUserSettings(string username, List<string> setting_names, string setting_value);
        bool DeleteUserSetting(string userSettingId);
    }
}
