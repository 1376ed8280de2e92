/*
 * Holds a long ID, a name and a title, with the relation given as text.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Users
{
	public class EmployeeRelationData
	{
		public long ID { get; set; }
		public string Name { get; set; }
		public string Relation { get; set; }
		public string Title { get; set; }
	}
}
