/*
 * Delegate signature: a delegate ID and a template ID in, a FullTemplate out.
 */
using System.Collections.Generic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;

namespace SelraNia.Server.Calculations
{
	public delegate FullTemplate GetFullTemplate(long delegateID, long templateID);
}
