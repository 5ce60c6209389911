/*
 * Finds Active Directory user accounts and manages their passwords. FindUsersInOu opens a
 * separately authenticated context per organizational unit and gathers the matching users.
 * ResetPassword writes through a returned UserPrincipal. GetExpirationDate builds on
 * GetTimeUntilPasswordExpires, which reads the domain's maximum password age.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;

namespace Misadex.ActiveDirectory.PasswordManager
{
    public class UserHandler
    {
        public List<UserPrincipal> FindUsersInOu(
            AdInfo settings,
            List<string> ousToSearch,
            bool onlyEnabled = true,
            string excludeFilterContains = null)
        {
            var resultList = new List<UserPrincipal>();

            // A null filter turns exclusion off, so every found user is kept.
            var excludeActive = excludeFilterContains != null;

            foreach (var ou in ousToSearch)
            {
                PrincipalContext pr = new PrincipalContext(
                                ContextType.Domain,
                                settings.Domain,
                                ou,
                                ContextOptions.Negotiate | ContextOptions.Signing | ContextOptions.Sealing,
                                settings.User,
                                settings.Password);
                var qbeUser = new UserPrincipal(pr);
                // Query by example: setting Enabled limits the search to enabled accounts, while
                // leaving it unset matches both.
                if (onlyEnabled) qbeUser.Enabled = true;
                using var srch = new PrincipalSearcher(qbeUser);

                // Users with no display name pass the filter. The query runs inside AddRange,
                // before the searcher is disposed at the end of the iteration.
                var users = srch.FindAll().OfType<UserPrincipal>()
                                    .Where(user => !excludeActive || user.DisplayName == null || !user.DisplayName.Contains(excludeFilterContains));

                resultList.AddRange(users);
            }

            return resultList;
        }

        public void ResetPassword(UserPrincipal user, string newPassword, bool forceChangeAtNextLogin = false)
        {
            // A reset also re-enables the account, and nothing is stored until Save.
            user.Enabled = true;
            user.SetPassword(newPassword);
            if (forceChangeAtNextLogin) user.ExpirePasswordNow();
            user.Save();
        }

        public DateTime? GetExpirationDate(UserPrincipal user)
        {
            var timeUntilExpiration = GetTimeUntilPasswordExpires(user);
            if (timeUntilExpiration == null) return null;

            // The result is in local time.
            return DateTime.Now.Add(timeUntilExpiration.Value);
        }

        public TimeSpan? GetTimeUntilPasswordExpires(UserPrincipal user)
        {
            if (user.PasswordNeverExpires)
                return null;
            // maxPwdAge, on the domain above the user, counts negative 100 ns; a password that must
            // change at next logon has no set time.
            var domain = (DirectoryEntry)user.GetUnderlyingObject();
            while (domain.SchemaClassName != "domainDNS") domain = domain.Parent;
            dynamic maxPwdAge =
                domain.Properties.Cast<PropertyValueCollection>().First(
                    p => p.PropertyName == "maxPwdAge").Value;
            // maxPwdAge comes in high and low 32-bit halves. The low half is cast to uint so its
            // sign is not extended. 42 days, -36288000000000 ticks, gives 3628800 seconds.
            int maxPasswordAge =
                (int)
                (-((long)maxPwdAge.HighPart << 32 | (uint)maxPwdAge.LowPart) / TimeSpan.TicksPerSecond);
            // With no last-set time, the password counts as fully aged, so the result is zero.
            int passwordAge =
                user.LastPasswordSet == null ? maxPasswordAge :
                (int)
                (DateTime.UtcNow - user.LastPasswordSet.Value).TotalSeconds;
            // The result is negative once the password has already expired.
            return TimeSpan.FromSeconds(maxPasswordAge) - TimeSpan.FromSeconds(passwordAge);
        }
    }
}
