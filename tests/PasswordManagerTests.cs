/*
 * Tests the password generator and UserHandler's search, password reset and expiry methods against
 * a throwaway copy of directory.json. xUnit builds a new instance for each test, so the
 * constructor copies the file to a fresh temp path and Dispose deletes it. As a result, a reset
 * saved by one test never reaches another. Each AdInfo names that temp file as its domain, so
 * every lookup rereads the file.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using Xunit;

namespace Misadex.ActiveDirectory.PasswordManager.Tests
{
    public class PasswordManagerTests : IDisposable
    {
        /// <summary>
        /// Matches only 9 characters: a capital consonant, two lowercase vowel-consonant pairs,
        /// then four digits, so it fits GenerateSingle(9) alone.
        /// </summary>
        private const string Shape = "^[BCDFGHJKLMNPQRSTVWXZ]([aeiouy][bcdfghjklmnpqrstvwxz]){2}[0-9]{4}$";
        private static readonly List<string> BothOus = new List<string> { "OU=Sales,DC=example,DC=com", "OU=Support,DC=example,DC=com" };
        private static readonly TimeSpan MaxPasswordAge = TimeSpan.FromDays(90);

        private readonly UserHandler _handler = new UserHandler();
        private readonly AdInfo _admin = new AdInfo(Path.GetTempFileName(), "admin", "Adm1nPass");

        public PasswordManagerTests()
        {
            // Path.GetTempFileName has already created an empty file, so the copy needs the
            // overwrite flag.
            File.Copy("directory.json", _admin.Domain, true);
        }

        public void Dispose()
        {
            File.Delete(_admin.Domain);
        }

        private UserPrincipal FindUser(string displayName)
        {
            // Single throws unless exactly one user in either OU, enabled or not, has this display
            // name.
            return _handler.FindUsersInOu(_admin, BothOus, onlyEnabled: false).Single(u => u.DisplayName == displayName);
        }

        [Fact]
        public void GenerateSingle_GivesPronounceableLettersThenDigits()
        {
            Assert.Matches(Shape, new PronounceablePasswordGenerator().GenerateSingle(9));
        }

        [Fact]
        public void GenerateMultiple_GivesQuantityAskedFor()
        {
            var passwords = new PronounceablePasswordGenerator().GenerateMultiple(9, 5).ToList();
            Assert.Equal(5, passwords.Count);
            Assert.All(passwords, p => Assert.Matches(Shape, p));
        }

        [Fact]
        public void FindUsersInOu_KeepsEnabledUsersWhoseDisplayNameLacksFilter()
        {
            var users = _handler.FindUsersInOu(_admin, BothOus, excludeFilterContains: "(temp)");
            // The null entry is an enabled account without a display name, which the "(temp)"
            // filter keeps; the disabled Carl Dahl and the excluded Bo Lind drop out.
            Assert.Equal(new[] { "Anna Berg", null }, users.Select(u => u.DisplayName));
        }

        [Fact]
        public void FindUsersInOu_NotOnlyEnabled_KeepsDisabledUser()
        {
            var users = _handler.FindUsersInOu(_admin, BothOus, onlyEnabled: false);
            Assert.Equal(new[] { "Anna Berg", "Bo Lind (temp)", "Carl Dahl", null }, users.Select(u => u.DisplayName));
        }

        [Fact]
        public void ResetPassword_EnablesUserAndStoresNewPassword()
        {
            _handler.ResetPassword(FindUser("Carl Dahl"), "NewPass1");
            // Signing in as carl with the new password proves it was saved, since the context
            // constructor throws AuthenticationException when no account matches.
            var carl = new AdInfo(_admin.Domain, "carl", "NewPass1");
            var users = _handler.FindUsersInOu(carl, new List<string> { "OU=Support,DC=example,DC=com" });
            Assert.Contains(users, u => u.DisplayName == "Carl Dahl" && u.Enabled == true);
        }

        [Fact]
        public void PasswordExpiry_AfterResetIsMaximumAgeFromNow()
        {
            var user = FindUser("Anna Berg");
            _handler.ResetPassword(user, "NewPass1");
            // The 5-second lower margin absorbs the time between the reset and this check; the
            // upper bound is the full 90-day maximum age.
            Assert.InRange(_handler.GetTimeUntilPasswordExpires(user).Value, MaxPasswordAge.Add(TimeSpan.FromSeconds(-5)), MaxPasswordAge);
            var expires = _handler.GetExpirationDate(user).Value;
            // Compared with DateTime.Now, so the expiration date is expected in local time.
            Assert.InRange(expires, DateTime.Now.Add(MaxPasswordAge).AddSeconds(-5), DateTime.Now.Add(MaxPasswordAge));
        }

        [Fact]
        public void PasswordExpiry_IsNullWhenPasswordNeverExpires()
        {
            var admin = _handler.FindUsersInOu(_admin, new List<string> { "OU=Admins,DC=example,DC=com" }).Single();
            Assert.Null(_handler.GetTimeUntilPasswordExpires(admin));
            Assert.Null(_handler.GetExpirationDate(admin));
        }

        [Fact]
        public void ResetPassword_ForcingChangeStoresExpiredPassword()
        {
            _handler.ResetPassword(FindUser("Anna Berg"), "NewPass1", true);
            // The user is looked up again so the check reads the saved file, not the object that
            // was reset.
            Assert.True(_handler.GetTimeUntilPasswordExpires(FindUser("Anna Berg")) <= TimeSpan.Zero);
        }
    }
}
