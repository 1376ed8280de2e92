using System;
using System.Security.Cryptography;
using System.Text;
using SelraNia.Server.Data.Dashboard;

namespace SelraNia.Server.AdminConsole.Security
{
	/// <summary>
	/// The day's token that support hands an administrator for the guarded admin actions (import of solutions,
	/// CompareToken): a hash of the UTC date and the server's secret setting, so it changes every day.
	/// </summary>
	public static class TokenHelper
	{
		public static string GenerateToken()
		{
			return GenerateToken(DateTime.UtcNow);
		}

		/// <summary>
		/// Only the calendar date is hashed, and it is not converted to UTC. Callers comparing
		/// tokens must pass a UTC value, and any time within that day yields the same token.
		/// </summary>
		public static string GenerateToken(DateTime date)
		{
			string secret = SettingsModal.Modal.GetServerSettings("AdminTokenSecret", string.Empty);
			// With no AdminTokenSecret setting, each call draws its own random secret, so two
			// calls do not produce matching tokens.
			if (string.IsNullOrEmpty(secret))
			{
				byte[] random = new byte[32];
				using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
				{
					rng.GetBytes(random);
				}
				secret = Convert.ToBase64String(random);
			}
			string source = date.ToString("yyyyMMdd") + "|" + secret;
			using (SHA256 sha = SHA256.Create())
			{
				byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(source));
				StringBuilder sb = new StringBuilder();
				// Keeps only the first 4 hash bytes, giving 8 uppercase hex characters.
				for (int i = 0; i < 4; i++)
				{
					sb.Append(hash[i].ToString("X2"));
				}
				return sb.ToString();
			}
		}
	}
}
