/*
 * Answers per-user default questions for document creation: task option flags, reminder dates,
 * email and name, template lookup, and resolving an email to a login name. Each user-based method
 * fetches the Principal for the given id from the principal cache and reads one field or flag from
 * it.
 */
using System;
using SelraNia.Common.API;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.DataSets;
using SelraNia.Common.Entities;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Logic.PrincipalValidators;
using SelraNia.Server.Data;
using System.Collections.Generic;

namespace
SelraNia.Server.Logic
{
	public class DocFactoryActions : IDocFactoryActions
	{

		#region IManageDocFactoryActions Members

		public bool DefaultTaskDontCopySubjectFromParent(long userID)
		{
			Principal principal = PrincipalCache.GetPrincipal(userID);
			
			OptionsFlags taskOptions = principal.DefaultTaskOptions;
			
			// A set bit means the subject is not copied. Each method below tests a single bit of
			// the same DefaultTaskOptions value.
			return ((taskOptions & OptionsFlags.DefaultTaskSubjectFromParentOff) != 0);
		}

		public bool DefaultTaskOwnerCanClose(long userID)
		{
			Principal principal = PrincipalCache.GetPrincipal(userID);

			OptionsFlags taskOptions = principal.DefaultTaskOptions;
			return ((taskOptions & OptionsFlags.DefaultTaskOwnerCanClose) != 0);
		}

		public bool DefaultTaskOwnerCanEditCC(long userID)
		{
			Principal principal = PrincipalCache.GetPrincipal(userID);

			OptionsFlags taskOptions = principal.DefaultTaskOptions;
			return ((taskOptions & OptionsFlags.DefaultTaskOwnerCanEditCC) != 0);
		}

		public bool DefaultTaskOwnerCanForward(long userID)
		{
			Principal principal = PrincipalCache.GetPrincipal(userID);

			OptionsFlags taskOptions = principal.DefaultTaskOptions;
			return ((taskOptions & OptionsFlags.DefaultTaskOwnerCanForward) != 0);
		}

		public bool DefaultTaskOwnerCanReject(long userID)
		{
			Principal principal = PrincipalCache.GetPrincipal(userID);

			OptionsFlags taskOptions = principal.DefaultTaskOptions;
			return ((taskOptions & OptionsFlags.DefaultTaskOwnerCanReject) != 0);
		}

		public DateTime GetDefaultReminderDate(long userID, DateTime dueDate, DefaultReminderType reminderType)
		{
			Principal principal = PrincipalCache.GetPrincipal(userID);

			// Reminder types not listed leave hours at 0, so no date is produced for them.
			int hours = 0;
			switch (reminderType)
			{
				case DefaultReminderType.PrivateReminderTaskCreatedByMe:
					hours = principal.PrivateReminderTaskCreatedByMe;
					break;
				case DefaultReminderType.PrivateReminderTaskIRecieve:
					hours = principal.PrivateReminderTaskIRecieve;
					break;
				case DefaultReminderType.PublicReminderTaskCreatedByMe:
					hours = principal.PublicReminderTaskCreatedByMe;
					break;
			}

			// When hours is 0, DateTime.MinValue is returned in place of a date.
			if (hours != 0)
			{
				DateTime date = dueDate.Subtract(new TimeSpan(hours, 0, 0));
				// The reminder lands at 08:00 on the day reached by going back the given hours. A
				// due date of the 10th at 17:00 with 24 hours gives the 9th at 17:00, which is
				// returned as the 9th at 08:00.
				return new DateTime(date.Year, date.Month, date.Day, 8, 0, 0, 0);
			}
			else
				return DateTime.MinValue;
		}

		public CTemplateDataset GetTemplate(long userID, long templateID)
		{
			// userID plays no part here. Only the first element of the converted result is
			// returned, and relations is passed by ref and then discarded.
			List<Template> templates = TemplateCache.GetTemplates(new[] { templateID });
			FieldLookupRelation[] relations = null;
			return DataUtil.GetClientTemplateDataSet(templates, ref relations)[0];
		}

		public string GetUserEmail(long userID)
		{
			Principal principal = PrincipalCache.GetPrincipal(userID);
			return principal.EmailPrimary;
		}

		public string GetUserName(long userID)
		{
			Principal principal = PrincipalCache.GetPrincipal(userID);
			return principal.PrincipalName;
		}

		public string ResolveUserSilent(string email)
		{
			//if exists, convert email address to username
			PrincipalAuthenticationDataSet users =
				LoginValidator.Current.PrincipalsByEmail(email);

			// A null result and an empty table both fall back to returning the email unchanged;
			// with several matches, the first user name wins.
			if (users == null || users.ABPrincipalAuthentication.Count == 0)
			{

				return email;

			}
			else
			{
				string username = users.ABPrincipalAuthentication[0].UserName;
				return username;

			}
		}

		public string SelectedSelraNiaFolderFullPath()
		{
			// A constant folder path, the same for every caller.
			return "ActionBox";
		}

		#endregion
	}
}
