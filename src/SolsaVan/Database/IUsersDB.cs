/*
 * Declares user account storage keyed by username; AddUser takes a clear-text password, a role and
 * accessible tabs, while UpdateUser changes role and tabs but not the password.
 */
using System.Collections.Generic;
using PriraTor.AuthorityServer.Contracts.Models;

namespace SolsaVan.Database
{
    public interface IUsersDB
    {
        List<User> GetUsers();
        User FindUser(string username);
        User AddUser(string username, string clear_text_password, string role, List<string> accessible_tabs);
        User UpdatePassword(string username, string new_text_password);
        User UpdateUser(string username, string role, List<string> accessible_tabs);
        bool DeleteUser(string username);
    }
}
