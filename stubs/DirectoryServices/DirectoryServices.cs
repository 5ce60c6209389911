// Stand-in for Active Directory and the Windows-only System.DirectoryServices API, with the members
// src/ calls. The domain is the path of a JSON directory file; Save writes back to it.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Authentication;
using System.Text.Json;

namespace System.DirectoryServices
{
    public class DirectoryEntry
    {
        public string SchemaClassName { get; set; }
        public DirectoryEntry Parent { get; set; }
        public List<PropertyValueCollection> Properties { get; } = new List<PropertyValueCollection>();
    }

    public class PropertyValueCollection
    {
        public string PropertyName { get; set; }
        public object Value { get; set; }
    }

    // The COM large integer that the directory gives for a 64-bit value.
    public class LargeInteger
    {
        public int HighPart { get; set; }
        public int LowPart { get; set; }
    }
}

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Domain
    }

    [Flags]
    public enum ContextOptions
    {
        Negotiate = 1,
        Signing = 8,
        Sealing = 16
    }

    internal class Account
    {
        public string SamAccountName { get; set; }
        public string Password { get; set; }
        public string DistinguishedName { get; set; }
        public string DisplayName { get; set; }
        public bool Enabled { get; set; }
        public bool PasswordNeverExpires { get; set; }
        public DateTime? PasswordLastSet { get; set; }
    }

    internal class DirectoryFile
    {
        public long MaxPasswordAge { get; set; }
        public List<Account> Accounts { get; set; }
    }

    public class PrincipalContext
    {
        private readonly string _path;
        private readonly string _container;

        public PrincipalContext(ContextType contextType, string name, string container, ContextOptions options, string userName, string password)
        {
            _path = name;
            _container = container;
            var directory = Load();
            if (!directory.Accounts.Any(a => a.SamAccountName == userName && a.Password == password))
                throw new AuthenticationException("The user name or password is incorrect.");
            MaxPasswordAge = directory.MaxPasswordAge;
        }

        internal long MaxPasswordAge { get; }

        private DirectoryFile Load()
        {
            return JsonSerializer.Deserialize<DirectoryFile>(File.ReadAllText(_path));
        }

        internal IEnumerable<Account> FindAll()
        {
            return Load().Accounts.Where(a => a.DistinguishedName.EndsWith(_container, StringComparison.OrdinalIgnoreCase));
        }

        internal void Save(Account account)
        {
            var directory = Load();
            directory.Accounts[directory.Accounts.FindIndex(a => a.DistinguishedName == account.DistinguishedName)] = account;
            File.WriteAllText(_path, JsonSerializer.Serialize(directory));
        }
    }

    public class UserPrincipal
    {
        private readonly Account _account;

        public UserPrincipal(PrincipalContext context)
        {
            Context = context;
        }

        internal UserPrincipal(PrincipalContext context, Account account)
        {
            Context = context;
            _account = account;
            Enabled = account.Enabled;
        }

        public bool? Enabled { get; set; }
        public string DisplayName => _account.DisplayName;
        public bool PasswordNeverExpires => _account.PasswordNeverExpires;
        public DateTime? LastPasswordSet => _account.PasswordLastSet;

        internal PrincipalContext Context { get; }

        public void SetPassword(string newPassword)
        {
            _account.Password = newPassword;
            _account.PasswordLastSet = DateTime.UtcNow;
        }

        public void ExpirePasswordNow()
        {
            _account.PasswordLastSet = null;
        }

        public void Save()
        {
            _account.Enabled = Enabled.Value;
            Context.Save(_account);
        }

        /// <summary>
        /// The real method returns the user's DirectoryEntry, whose Parent is its container; this
        /// stub's Parent is always a domain entry that holds maxPwdAge.
        /// </summary>
        public object GetUnderlyingObject()
        {
            var domain = new DirectoryEntry { SchemaClassName = "domainDNS" };
            domain.Properties.Add(new PropertyValueCollection { PropertyName = "maxPwdAge", Value = new LargeInteger { HighPart = (int)(Context.MaxPasswordAge >> 32), LowPart = (int)Context.MaxPasswordAge } });
            return new DirectoryEntry { SchemaClassName = "user", Parent = domain };
        }
    }

    public class PrincipalSearcher : IDisposable
    {
        private readonly UserPrincipal _queryFilter;

        public PrincipalSearcher(UserPrincipal queryFilter)
        {
            _queryFilter = queryFilter;
        }

        /// <summary>
        /// Filters only on Enabled, unlike the real PrincipalSearcher, which matches every property
        /// set on the query filter.
        /// </summary>
        public List<UserPrincipal> FindAll()
        {
            var context = _queryFilter.Context;
            return context.FindAll()
                .Where(a => _queryFilter.Enabled == null || a.Enabled == _queryFilter.Enabled)
                .Select(a => new UserPrincipal(context, a))
                .ToList();
        }

        /// <summary>
        /// Empty here; the real searcher releases its underlying directory search.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
