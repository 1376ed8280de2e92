/*
 * Maps session-token rows keyed by a caller-supplied SessionID string; with no TableName
 * attribute, NPoco takes the table name from the class name.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[PrimaryKey("SessionID", AutoIncrement = false)]
	public class ABSessionToken
	{
		public DateTime CreationTime { get; set; }
		public int NumberOfConcurrentRequests { get; set; }
		public long PrincipalID { get; set; }
		public string SessionID { get; set; }
		public string Token { get; set; }
		public DateTime TokenExpirationTime { get; set; }
		public DateTime UpdateTime { get; set; }
	}
}
