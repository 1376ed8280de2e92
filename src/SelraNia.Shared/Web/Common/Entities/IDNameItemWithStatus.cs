/*
 * An id and name pair with an int status, which is 0 when the constructor is given none.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class IDNameItemWithStatus : IDNameItem
	{
		public IDNameItemWithStatus()
		{
		}

		public IDNameItemWithStatus(long id, string name, int status = 0)
			: base(id, name)
		{
			Status = status;
		}

		public int Status { get; set; }
	}
}
