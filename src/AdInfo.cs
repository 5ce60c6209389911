/*
 * Holds the domain name and the account credentials that UserHandler passes to each
 * PrincipalContext it opens; all three stay settable after construction.
 */
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;

namespace Misadex.ActiveDirectory.PasswordManager
{
    public class AdInfo
    {
        public AdInfo(string domain, string user, string password)
        {
            Domain = domain;
            User = user;
            Password = password;
        }

        public string Domain { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
    }
}
