// Stand-in for Active Directory and the Windows-only System.DirectoryServices API, which cannot run
// here: only the members that src/ calls. The domain handed to PrincipalContext is the path of a JSON
// directory file (see stubs/directory.json); Save writes an account back into that file.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Authentication;
using System.Text.Json;

namespace System.DirectoryServices
{
    public class DirectoryEntry
    {
        public List<PropertyValueCollection> Properties { get; } = new List<PropertyValueCollection>();
    }

    public class PropertyValueCollection
    {
        public string PropertyName { get; set; }
        public object Value { get; set; }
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
        public DateTime PasswordLastSet { get; set; }
    }

    internal class DirectoryFile
    {
        public int MaxPasswordAge { get; set; }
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

        internal int MaxPasswordAge { get; }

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

        internal PrincipalContext Context { get; }

        public void SetPassword(string newPassword)
        {
            _account.Password = newPassword;
            _account.PasswordLastSet = DateTime.UtcNow;
        }

        public void ExpirePasswordNow()
        {
            _account.PasswordLastSet = DateTime.UtcNow.AddSeconds(-Context.MaxPasswordAge);
        }

        public void Save()
        {
            _account.Enabled = Enabled.Value;
            Context.Save(_account);
        }

        public object GetUnderlyingObject()
        {
            var entry = new DirectoryEntry();
            entry.Properties.Add(new PropertyValueCollection { PropertyName = "MaxPasswordAge", Value = Context.MaxPasswordAge });
            entry.Properties.Add(new PropertyValueCollection { PropertyName = "PasswordAge", Value = (int)(DateTime.UtcNow - _account.PasswordLastSet).TotalSeconds });
            return entry;
        }
    }

    public class PrincipalSearcher
    {
        private readonly UserPrincipal _queryFilter;

        public PrincipalSearcher(UserPrincipal queryFilter)
        {
            _queryFilter = queryFilter;
        }

        public List<UserPrincipal> FindAll()
        {
            var context = _queryFilter.Context;
            return context.FindAll()
                .Where(a => _queryFilter.Enabled == null || a.Enabled == _queryFilter.Enabled)
                .Select(a => new UserPrincipal(context, a))
                .ToList();
        }
    }
}
