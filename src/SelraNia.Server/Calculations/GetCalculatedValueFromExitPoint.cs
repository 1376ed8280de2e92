/*
 * Delegate signature CalculatedFieldsLogic calls for exit-point formulas, returning the value as a
 * string.
 */
using System.Collections.Generic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;

namespace SelraNia.Server.Calculations
{
	public delegate string GetCalculatedValueFromExitPoint(long delegateID, long fieldID, Item item, string formula);
}
