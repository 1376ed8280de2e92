/*
 * A single email address, set at construction or afterwards.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Admin
{
	public class EmailItem
	{
		public EmailItem()
		{
		}

		public EmailItem(string email)
		{
			Email = email;
		}

		public string Email { get; set; }
	}
}
