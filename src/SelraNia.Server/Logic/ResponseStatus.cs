/*
 * Handshake outcomes: Valid, or the license, client or error condition that applies.
 */
namespace SelraNia.Server.Logic
{
	/// <summary>The handshake's verdict (WebLogic.ResponseFromException).</summary>
	public enum ResponseStatus
	{
		Valid,
		LicenseDomainNotMatch,
		LicenseDomainPeriod,
		LicenseLastsUpgradeDate,
		ClientIsNotSupported,
		ErrorIn
	}
}
