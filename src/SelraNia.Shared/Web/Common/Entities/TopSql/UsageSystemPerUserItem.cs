/*
 * Plain result row holding, as strings, a principal's name, email, department, role and subdomain,
 * the same details for a delegate, and activity, task and meeting figures.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class UsageSystemPerUserItem
	{
		public string Activities { get; set; }
		public string CreatedTasks { get; set; }
		public string DelegateDepartment { get; set; }
		public string DelegateName { get; set; }
		public string DelegateRole { get; set; }
		public string DelegateSubDomain { get; set; }
		public string Meetings { get; set; }
		public string PrincipalDepartment { get; set; }
		public string PrincipalEmail { get; set; }
		public string PrincipalName { get; set; }
		public string PrincipalRole { get; set; }
		public string PrincipalSubDomain { get; set; }
		/// <summary>
		/// The property names keep the spelling Recieved as it stands.
		/// </summary>
		public string RecievedMeetings { get; set; }
		public string RecievedTasks { get; set; }
	}
}
