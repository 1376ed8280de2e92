using SelraNia.Mobile.WebLogic;
using Xunit;

namespace SelraNia.Server.Tests
{
	// Login: PrincipalInfo keeps the principal ID in a cookie encrypted with Crypto.EncryptStringAES and reads it back on each call.
	public class LoginCookieTests
	{
		[Fact]
		public void Cookie_ReadsBackOnlyWithTheServersCode()
		{
			string cookie = Crypto.EncryptStringAES("1042", "server-code");

			// Encrypting the same text twice gives different cookies, so a cookie can only be
			// checked by decrypting it.
			Assert.NotEqual(cookie, Crypto.EncryptStringAES("1042", "server-code"));
			Assert.Equal("1042", Crypto.DecryptStringAES(cookie, "server-code"));
			// A wrong code must not give the ID back. Text that is no cookie gives null.
			Assert.NotEqual("1042", Crypto.DecryptStringAES(cookie, "other-code"));
			Assert.Null(Crypto.DecryptStringAES("not a cookie", "server-code"));
		}
	}
}
