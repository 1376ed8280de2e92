using System;
using System.Text.RegularExpressions;

namespace SelraNia.Common.Validation
{
    public static class EmailValidator
    {
        private static readonly Regex s_emailRegex = new Regex(
            @"^[A-Za-z0-9!#$%&'*+/=?^_`{|}~-]+(\.[A-Za-z0-9!#$%&'*+/=?^_`{|}~-]+)*@([A-Za-z0-9]([A-Za-z0-9-]*[A-Za-z0-9])?\.)+[A-Za-z]{2,}$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>Whether <paramref name="email"/> is one well-formed address (local part @ domain with a top-level domain).</summary>
        public static bool IsEmailValid(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                return false;
            }

            email = email.Trim();
            return email.Length <= 254 && s_emailRegex.IsMatch(email);
        }

        /// <summary>Doubles the apostrophes of an address, so that it can stand in a quoted filter or SQL literal.</summary>
        public static string FixApostrophes(string email)
        {
            return email == null ? null : email.Replace("'", "''");
        }
    }
}
