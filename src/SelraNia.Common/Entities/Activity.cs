using System;
using System.Collections;
using System.Globalization;
using System.Security;
using System.Text;
using SelraNia.Common.DataSets;
using SelraNia.Common.Types;

namespace SelraNia.Common.Entities
{
	/// <summary>
	/// An activity (history line) of an item (its ABActivities record). System activities keep their parameters
	/// as XML (CreateParamsXML); the client formats them.
	/// </summary>
	public class Activity : Entity
	{
		public const string DateFormat = "yyyy-MM-dd";
		public const string DateTimeFormat = "yyyy-MM-dd HH:mm";

		public Activity(ActivityDataSet data) : base(data)
		{
		}

		public long DocID { get { return Get("DocID", 0L); } set { Set("DocID", value); } }
		public ActivityTypeEnum ActivityType { get { return Get("ActivityType", default(ActivityTypeEnum)); } set { Set("ActivityType", value); } }
		public long CreatedByDelegate { get { return Get("CreatedByDelegate", 0L); } set { Set("CreatedByDelegate", value); } }
		public string Description { get { return Get("Description", (string)null); } set { Set("Description", value); } }
		public string RichDescription { get { return Get("RichDescription", (string)null); } set { Set("RichDescription", value); } }
		public string SysText { get { return Get("SysText", (string)null); } set { Set("SysText", value); } }
		public string SysUser { get { return Get("SysUser", (string)null); } set { Set("SysUser", value); } }
		public long TransactionID { get { return Get("TransactionID", 0L); } set { Set("TransactionID", value); } }

		/// <summary>The system text of the activity: its parameters XML, else its system text.</summary>
		public string ActivitySysText
		{
			get { return Get("Params", SysText); }
		}

		public bool CanEdit
		{
			get
			{
				CommonSessionInfo session = CommonSessionInfo.GetThreadSession();
				return session != null && ActivityType == ActivityTypeEnum.UserActivity && CreatedBy == session.AccountID;
			}
		}

		public bool CanDelete
		{
			get { return CanEdit; }
		}

		/// <summary>The name of the principal who wrote the activity.</summary>
		public string GetPersonName()
		{
			Principal principal = PrincipalCache.GetPrincipal(CreatedBy);
			return principal == null ? string.Empty : principal.PrincipalName;
		}

		public static string DateToString(DateTime date, bool dateOnly)
		{
			if (IsNullDate(date))
				return string.Empty;
			return date.ToString(dateOnly ? DateFormat : DateTimeFormat, CultureInfo.InvariantCulture);
		}

		public static string CreateFieldCaption(Field field)
		{
			return field == null ? string.Empty : string.Format("{{Field:{0}}}{1}", field.EntityID, field.Name);
		}

		/// <summary>The parameters of a system activity: &lt;Params Type=".." By=".."&gt;&lt;P&gt;value&lt;/P&gt;...&lt;/Params&gt;.</summary>
		public static string CreateParamsXML(long principalID, ActivityTypeEnum type, params object[] values)
		{
			StringBuilder xml = new StringBuilder();
			xml.AppendFormat("<Params Type=\"{0}\" By=\"{1}\">", (int)type, principalID);
			if (values != null)
				foreach (object value in values)
					xml.Append("<P>").Append(SecurityElement.Escape(ToParam(value))).Append("</P>");
			xml.Append("</Params>");
			return xml.ToString();
		}

		/// <summary>Field value changes: one &lt;F&gt; element per field with its caption, old and new value.</summary>
		public static string CreateParamsXMLFromArray(long principalID, ActivityTypeEnum type, ArrayList captions, ArrayList oldValues, ArrayList newValues)
		{
			StringBuilder xml = new StringBuilder();
			xml.AppendFormat("<Params Type=\"{0}\" By=\"{1}\">", (int)type, principalID);
			int count = captions == null ? 0 : captions.Count;
			for (int i = 0; i < count; i++)
			{
				xml.Append("<F>");
				xml.Append("<P>").Append(SecurityElement.Escape(ToParam(captions[i]))).Append("</P>");
				xml.Append("<P>").Append(SecurityElement.Escape(ToParam(oldValues != null && i < oldValues.Count ? oldValues[i] : null))).Append("</P>");
				xml.Append("<P>").Append(SecurityElement.Escape(ToParam(newValues != null && i < newValues.Count ? newValues[i] : null))).Append("</P>");
				xml.Append("</F>");
			}
			xml.Append("</Params>");
			return xml.ToString();
		}

		private static string ToParam(object value)
		{
			if (value == null || value == DBNull.Value)
				return string.Empty;
			if (value is DateTime)
				return DateToString((DateTime)value, false);
			if (value is Enum)
				return Convert.ToInt64(value).ToString(CultureInfo.InvariantCulture);
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}
	}
}
