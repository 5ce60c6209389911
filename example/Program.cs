/*
 * Resets the passwords of users in two OUs, logging in with a fixed admin account to the directory
 * named by the first argument. Each user gets a new 8-character pronounceable password that is
 * already expired, and is printed with its expiry date. Three more passwords are printed at the
 * end.
 */
using System;
using System.Collections.Generic;

namespace Misadex.ActiveDirectory.PasswordManager.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // With no argument, args[0] throws IndexOutOfRangeException.
            var settings = new AdInfo(args[0], "admin", "Adm1nPass");
            var generator = new PronounceablePasswordGenerator();
            var handler = new UserHandler();
            var ous = new List<string> { "OU=Sales,DC=example,DC=com", "OU=Support,DC=example,DC=com" };

            // The false keeps disabled users, and display names containing "(temp)" are excluded.
            foreach (var user in handler.FindUsersInOu(settings, ous, false, "(temp)"))
            {
                var password = generator.GenerateSingle(8);
                handler.ResetPassword(user, password, true);
                Console.WriteLine($"{user.DisplayName ?? "(no display name)"}: {password}, expires {handler.GetExpirationDate(user)}");
            }

            Console.WriteLine("More passwords: " + string.Join(", ", generator.GenerateMultiple(8, 3)));
        }
    }
}
