/*
 * Declares MeetingLogic, which adds nothing to what it inherits from BaseMeetingLogic.
 */
using SelraNia.Common.Types;
using SelraNia.Common.Logging;

using SelraNia.Common.Entities;
using SelraNia.Common.DataSets;

using SelraNia.Server.Data;
using SelraNia.Common.Config;
using SelraNia.Shared.Resources.Messages;
using SelraNia.Common.Utilities;

namespace SelraNia.Server.Logic
{
	public class MeetingLogic : BaseMeetingLogic
	{
	}
}
