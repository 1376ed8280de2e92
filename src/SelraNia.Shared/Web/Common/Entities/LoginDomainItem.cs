/*
 * A login domain: its names, path, database name, id, and flags for whether it is active and
 * whether it is the default.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class LoginDomainItem
	{
		public string DBName { get; set; }
		public string DisplayName { get; set; }
		public string DomainPath { get; set; }
		public long ID { get; set; }
		public bool IsActive { get; set; }
		public bool IsDefault { get; set; }
		public string Name { get; set; }
	}
}
