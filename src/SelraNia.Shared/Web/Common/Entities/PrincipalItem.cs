using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class PrincipalItem : Base.PrincipalBase
	{
		// -1 until a principal is read (the callers' "not found": WriteLoginAttemptToLog, GetPrincipalIDLoginHeader, GetAllData).
		public PrincipalItem()
		{
			PrincipalID = -1;
			// DataHandler takes new CultureInfo(Lang) on every call: until read, the language ItemNumeratorHelper gives a principal without one
			Lang = "he-IL";
			// Both delegate lists start empty rather than null on a new principal.
			DelegatesOf = new List<DelegateItem>();
			MyDelegates = new List<DelegateItem>();
		}

		public enum notificationOptions
		{
			Always,
		}

		public enum documentsNotificationOptions
		{
			IsDocument,
		}

		public bool CreateType { get; set; }
		public string DateFormat { get; set; }
		public int DefaultOptionFlags { get; set; }
		public int DefaultOptionFlagsValue { get; set; }
		public List<DelegateItem> DelegatesOf { get; set; }
		// Department, JobTitle: what GetPrincipalBaseSql adds for the admin console's users grid; IsDisabled, IsExternal: ABUsers' state it selects.
		public string Department { get; set; }
		public int DocumentsNotificationOptionsValue { get; set; }
		public string Email { get; set; }
		public DashboardItem HomePage { get; set; }
		public string HomePageJson { get; set; }
		public bool IsAdmin { get; set; }
		public bool IsAdminConsoleAllowed { get; set; }
		public bool IsDispatcherSettingsChangeAllowed { get; set; }
		public bool IsDisabled { get; set; }
		public bool IsDocSettingsChangeAllowed { get; set; }
		public bool IsExternal { get; set; }
		public bool IsNT { get; set; }
		public bool IsReportingAllowed { get; set; }
		public bool IsVirtual { get; set; }
		public bool IsWeb { get; set; }
		public string JobTitle { get; set; }
		public string Lang { get; set; }
		public DateTime LastLoginTime { get; set; }
		public string LoginName { get; set; }
		public List<DelegateItem> MyDelegates { get; set; }
		public int NotificationOptionsValue { get; set; }
		public string Role { get; set; }
		public long RoleID { get; set; }
		public List<IDNameItem> Roles { get; set; }
		public string Signature { get; set; }
		public long SubDomainID { get; set; }
		public string SubDomains { get; set; }
		public string SubDomainsLocalAdmin { get; set; }
		public bool UpdateType { get; set; }
		public WorkWeek WorkWeek { get; set; }
		public string WorkWeekJson { get; set; }

		public bool IsNotNull()
		{
			// An ID of 0 also counts as not found, along with the constructor's -1.
			return PrincipalID > 0;
		}

		// Whether the principal has the role by name: its own Role or one of its Roles.
		public bool HasRole(string role)
		{
			// A null or empty role matches nothing, even when Role is itself null or empty.
			if (string.IsNullOrEmpty(role))
			{
				return false;
			}
			if (string.Equals(Role, role, System.StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
			// Case is ignored here as for Role, and null entries in Roles are skipped.
			return Roles != null && Roles.Exists(r => r != null && string.Equals(r.Name, role, System.StringComparison.OrdinalIgnoreCase));
		}

		// Fills WorkWeek from the stored WorkWeekJson (a Sun-Thu week when none is stored).
		public void SetWorkWeek()
		{
			WorkWeek week = null;
			if (!string.IsNullOrEmpty(WorkWeekJson))
			{
				try
				{
					// Unreadable JSON falls back to the default week instead of throwing.
					week = JsonConvert.DeserializeObject<WorkWeek>(WorkWeekJson);
				}
				catch (JsonException)
				{
					week = null;
				}
			}
			// This is also reached when the stored JSON is the literal null.
			if (week == null)
			{
				week = new WorkWeek { WorkDays = "Sun-Thu" };
			}
			// After this call WorkHours is never null, even when the stored week has no hours.
			if (week.WorkHours == null)
			{
				week.WorkHours = new List<WorkHours>();
			}
			// WorkWeek is assigned only once the week is complete.
			WorkWeek = week;
		}
	}
}
