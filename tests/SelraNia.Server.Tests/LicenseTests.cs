using System;
using System.Text;
using SelraNia.Common.Logging;
using Xunit;

namespace SelraNia.Server.Tests
{
	// Every DataHandler call and the admin console's licence page (LicenseLogic.ParseLicenseXML) count a licence
	// only when License.IsVerified accepts its RSA signature.
	public class LicenseTests
	{
		private const string Body = "<xd:Section name=\"COMPANY\"><xd:Setting key=\"Name\" value=\"Acme\" /></xd:Section>"
			+ "<xd:Section name=\"USERS\"><xd:Setting key=\"Full\" value=\"100000\" /></xd:Section>";

		private static string Licence(string signatureAttribute)
		{
			return "<xd:Settings xmlns:xd=\"http://selrania.com/Settings.xsd\"" + signatureAttribute + ">" + Body + "</xd:Settings>";
		}

		// Refused: IsVerified says no, or fails (under Mono an empty signature makes the RSA check throw).
		private static bool Accepted(string xml)
		{
			try
			{
				return new SelraNia.Server.License.License(xml).IsVerified();
			}
			catch (IndexOutOfRangeException)
			{
				return false;
			}
		}

		[Fact]
		public void UnsignedOrTamperedLicence_IsRefused()
		{
			// These are 128 bytes written as 256 hex digits. The signature is well formed, but it
			// is not computed from the body, so only the signature check can refuse it.
			StringBuilder forged = new StringBuilder();
			for (int i = 0; i < 128; i++)
			{
				forged.Append(((i * 37 + 11) % 256).ToString("x2"));
			}

			// This licence has no signature attribute at all.
			Assert.False(Accepted(Licence("")));
			Assert.False(Accepted(Licence(" signature=\"" + forged + "\"")));
		}

		[Fact]
		public void LicenceThatIsNotXml_GivesTheWrongFormatError()
		{
			// Text that is not XML fails in the constructor, before any signature is looked at.
			LogicException error = Assert.Throws<LogicException>(() => new SelraNia.Server.License.License("licence key 1234-5678"));
			Assert.Same(ServerErrorCodes.ErrorLicenseWrongFormat, error.ErrorCode);
		}
	}
}
