/*
 * Sends system alerts from four strings or from one AlertDetails.
 */
using SelraNia.Common.Types;

namespace SelraNia.Common.API
{
	public interface IAdminLogic
	{
		bool SendSystemAlert(string from, string to, string subject, string body);
		bool SendSystemAlert(AlertDetails details);
	}
}
