/*
 * NPoco mapping of ABEmails: one e-mail address of a principal; principal and address together
 * form the key.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABEmails")]
	[PrimaryKey("PrincipalID,Email", AutoIncrement = false)]
	public class ABEmail
	{
		public string Email { get; set; }
		public long PrincipalID { get; set; }
	}
}
