using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Tables
{
	public class ABTableItem
	{
	}
}
