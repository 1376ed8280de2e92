/*
 * Carries only an employee id.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class EmployeeItem
	{
		public long ID { get; set; }
	}
}
