/*
 * Describes a delegate by id and name, whether it is direct, and its type both as the shared enum
 * and as a plain int.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class DelegateItem
	{
		public long ID { get; set; }
		public bool IsDirect { get; set; }
		public string Name { get; set; }
		public SelraNia.Common.Types.UserTypesEnum PrincipalType { get; set; }
		public int UserType { get; set; }
	}
}
