/*
 * Declares a delegate taking an expression, an item, its parent item and a replaceDocID flag
 * (false by default), returning a string.
 */
using System.Collections.Generic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;

namespace SelraNia.Server.Calculations
{
	public delegate string ReplaceBookmarkValues(string expression, Item item, Item parentItem, bool replaceDocID = false);
}
