/*
 * Hashes text with SHA-256 over its UTF-8 bytes and writes it as 64 lower-case hex characters;
 * null hashes the same as the empty string.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace SelraNia.Common.Helpers
{
	public static class HashHelper
	{
		/// <summary>The SHA-256 of the text's UTF-8 bytes, as lower-case hex.</summary>
		public static string ComputeHash(string text)
		{
			byte[] data = Encoding.UTF8.GetBytes(text ?? string.Empty);
			using (SHA256 sha = SHA256.Create())
			{
				byte[] hash = sha.ComputeHash(data);
				StringBuilder sb = new StringBuilder(hash.Length * 2);
				foreach (byte b in hash)
				{
					// "x2" pads each byte to two digits, so 10 becomes "0a".
					sb.Append(b.ToString("x2"));
				}
				return sb.ToString();
			}
		}
	}
}
