/*
 * Models one history line of an item on top of Entity's column-backed Get and Set, and turns a
 * system activity's parameters into display text. Parameters are written as XML by CreateParamsXML
 * or CreateParamsXMLFromArray and read back by ParseParamsXML. A caller first collects the
 * principal and item ids the XML names (GetParamsPrincipalIDs, GetParamsDocIDs), resolves them to
 * names, then calls FillParams, which flattens everything into the pipe-separated Params string.
 * Render reads Params back through GetParamsDictionary to set SysUser and SysText, so FillParams
 * has to run before Render for a system activity's parameters to appear. Comment types skip the
 * parameters and show their own description.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Security;
using System.Text;
using System.Web;
using System.Xml;
using SelraNia.Common.DataSets;
using SelraNia.Common.Types;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;

namespace SelraNia.Common.Entities
{
	/// <summary>
	/// An activity (history line) of an item (its ABActivities record). System activities keep their parameters
	/// as XML (CreateParamsXML); the client formats them.
	/// </summary>
	public class Activity : Entity
	{
		/// <summary>
		/// Both formats are applied with the invariant culture, so dates written into parameters
		/// XML do not depend on the server's culture; the long form stops at minutes.
		/// </summary>
		public const string DateFormat = "yyyy-MM-dd";
		public const string DateTimeFormat = "yyyy-MM-dd HH:mm";

		public Activity(ActivityDataSet data) : base(data)
		{
		}

		/// <summary>An activity read by the grid queries (NPoco): ActivityID, DocID, CreatedOn, UserID, UserName, DelegateName, RichDescription, ActivityType, ParamsXML, CreatedBy.</summary>
		public Activity()
		{
		}

		/// <summary>
		/// Each property reads and writes the named column through Entity's Get and Set, passing
		/// the second argument of Get as its default.
		/// </summary>
		public long DocID { get { return Get("DocID", 0L); } set { Set("DocID", value); } }
		public ActivityTypeEnum ActivityType { get { return Get("ActivityType", default(ActivityTypeEnum)); } set { Set("ActivityType", value); } }
		public long CreatedByDelegate { get { return Get("CreatedByDelegate", 0L); } set { Set("CreatedByDelegate", value); } }
		public string Description { get { return Get("Description", (string)null); } set { Set("Description", value); } }
		public string RichDescription { get { return Get("RichDescription", (string)null); } set { Set("RichDescription", value); } }
		public string SysText { get { return Get("SysText", (string)null); } set { Set("SysText", value); } }
		public string SysUser { get { return Get("SysUser", (string)null); } set { Set("SysUser", value); } }
		public long TransactionID { get { return Get("TransactionID", 0L); } set { Set("TransactionID", value); } }

		/// <summary>
		/// The activity id is the entity key itself, so ActivityID and EntityID are always the same
		/// value.
		/// </summary>
		public long ActivityID { get { return EntityID; } set { EntityID = value; } }
		public long UserID { get { return Get("UserID", 0L); } set { Set("UserID", value); } }
		public string UserName { get { return Get("UserName", (string)null); } set { Set("UserName", value); } }
		public string DelegateName { get { return Get("DelegateName", (string)null); } set { Set("DelegateName", value); } }
		public string ParamsXML { get { return Get("ParamsXML", (string)null); } set { Set("ParamsXML", value); } }

		/// <summary>The parameters of a system activity as "key=value|key=value" (FillParams): by, p0, p1, ... and per changed field fld_fld_{id} (its name), from_fld_{id}, to_fld_{id}.</summary>
		public string Params { get { return Get("ParamsText", (string)null); } set { Set("ParamsText", value); } }

		/// <summary>The system text of the activity: its parameters XML, else its system text.</summary>
		public string ActivitySysText
		{
			// Reads the column named "Params", not "ParamsText" behind the Params property, and
			// passes SysText as the default.
			get { return Get("Params", SysText); }
		}

		/// <summary>
		/// Only the writer of a user-written activity may edit it, and only when the thread has a
		/// session.
		/// </summary>
		public bool CanEdit
		{
			get
			{
				// No session on the thread makes the check false rather than throwing.
				CommonSessionInfo session = CommonSessionInfo.GetThreadSession();
				return session != null && ActivityType == ActivityTypeEnum.UserActivity && CreatedBy == session.AccountID;
			}
		}

		public bool CanDelete
		{
			// Deleting follows exactly the same rule as editing.
			get { return CanEdit; }
		}

		/// <summary>The name of the principal who wrote the activity.</summary>
		public string GetPersonName()
		{
			// An id the cache does not know yields an empty name, never null.
			Principal principal = PrincipalCache.GetPrincipal(CreatedBy);
			return principal == null ? string.Empty : principal.PrincipalName;
		}

		public static string DateToString(DateTime date, bool dateOnly)
		{
			// A null date gives an empty string, so empty parameters stay empty instead of showing
			// a placeholder date.
			if (IsNullDate(date))
				return string.Empty;
			return date.ToString(dateOnly ? DateFormat : DateTimeFormat, CultureInfo.InvariantCulture);
		}

		public static string CreateFieldCaption(Field field)
		{
			// The caption embeds the field id before the name, e.g. "{Field:42}Budget"; FillParams
			// splits it again at the first '}' to get the key 42 and the name Budget.
			return field == null ? string.Empty : string.Format("{{Field:{0}}}{1}", field.EntityID, field.Name);
		}

		/// <summary>The parameters of a system activity: &lt;Params Type=".." By=".."&gt;&lt;P&gt;value&lt;/P&gt;...&lt;/Params&gt;.</summary>
		public static string CreateParamsXML(long principalID, ActivityTypeEnum type, params object[] values)
		{
			StringBuilder xml = new StringBuilder();
			// The type is written as its integer value and By as the principal id; ParseParamsXML
			// later reads By back, and 0 there means no writer.
			xml.AppendFormat("<Params Type=\"{0}\" By=\"{1}\">", (int)type, principalID);
			// With null values the result is just the empty Params element.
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
			// The captions decide how many F elements are written; missing old or new values
			// become empty P elements, e.g. 3 captions and 2 old values give a third F with an
			// empty old value.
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

		// The activity types whose first parameter is the id of another item.
		private static readonly HashSet<ActivityTypeEnum> DocParamTypes = new HashSet<ActivityTypeEnum>
		{
			ActivityTypeEnum.SubItemRemoved, ActivityTypeEnum.ParentItemRemoved,
			ActivityTypeEnum.AddSubEntries, ActivityTypeEnum.RemoveSubEntries, ActivityTypeEnum.AddSubRequest, ActivityTypeEnum.RemoveSubRequest,
			ActivityTypeEnum.AddedPropertySubEntries, ActivityTypeEnum.AddedPropertySubRequest,
			ActivityTypeEnum.RemovedPropertySubEntries, ActivityTypeEnum.RemovedPropertySubRequest,
			ActivityTypeEnum.AddApprovalToTask, ActivityTypeEnum.AddDiscussionToTask, ActivityTypeEnum.AddSurveyReceiptToTask,
			ActivityTypeEnum.RemoveApprovalFromTask, ActivityTypeEnum.RemoveDiscussionFromTask, ActivityTypeEnum.RemoveSurveyReceiptFromTask,
			ActivityTypeEnum.SubTaskAddedToApproval, ActivityTypeEnum.SubTaskAddedToDiscussion, ActivityTypeEnum.SubTaskAddedToSurveyReceipt,
			ActivityTypeEnum.SubTaskRemovedFromApproval, ActivityTypeEnum.SubTaskRemovedFromDiscussion, ActivityTypeEnum.SubTaskRemovedFromSurveyReceipt
		};

		// The activity types the users write themselves: their text is the description.
		private static readonly HashSet<ActivityTypeEnum> UserTextTypes = new HashSet<ActivityTypeEnum>
		{
			ActivityTypeEnum.Comment, ActivityTypeEnum.RichComment, ActivityTypeEnum.PublicComment, ActivityTypeEnum.SetComment,
			ActivityTypeEnum.AttachComment, ActivityTypeEnum.UserActivity
		};

		/// <summary>
		/// The start of a caption made by CreateFieldCaption.
		/// </summary>
		private const string FieldCaptionPrefix = "{Field:";

		// Whether parameter index of the XML (its P elements in order) holds principal ids:
		// TaskChangeCreator ("", "FROM", old creator, new creator), TaskForwarded (recipient, job title, ...).
		private bool IsPrincipalParam(int index)
		{
			// Indices are positions among the top-level P elements: for TaskChangeCreator with
			// four values only indices 2 and 3 hold ids, for TaskForwarded indices 0, 2, 4 and so
			// on.
			switch (ActivityType)
			{
				case ActivityTypeEnum.TaskChangeCreator:
					return index >= 2;
				case ActivityTypeEnum.TaskForwarded:
					return index % 2 == 0;
				default:
					return false;
			}
		}

		private bool IsDocParam(int index)
		{
			// Only the first parameter of the listed types names an item.
			return index == 0 && DocParamTypes.Contains(ActivityType);
		}

		/// <summary>
		/// By comes from the root attribute, Values from the root's P children in order, and Fields
		/// from each F as caption, old value, new value.
		/// </summary>
		private sealed class ParsedParams
		{
			public long By;
			public readonly List<string> Values = new List<string>();
			public readonly List<string[]> Fields = new List<string[]>();
		}

		private ParsedParams ParseParamsXML()
		{
			ParsedParams parsed = new ParsedParams();
			string xml = ParamsXML;
			if (string.IsNullOrEmpty(xml))
			{
				// Without a ParamsXML value the text of ActivitySysText is tried, which is the
				// Params column or else SysText.
				xml = ActivitySysText;
			}
			// Text that does not start with '<' is treated as plain text: no parameters, and no
			// parse attempt.
			if (string.IsNullOrEmpty(xml) || !xml.TrimStart().StartsWith("<", StringComparison.Ordinal))
			{
				return parsed;
			}
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(xml);
				XmlElement root = doc.DocumentElement;
				long by;
				// A missing or non-numeric By attribute leaves By at 0, which the callers skip.
				if (long.TryParse(root.GetAttribute("By"), NumberStyles.Integer, CultureInfo.InvariantCulture, out by))
				{
					parsed.By = by;
				}
				// Only direct children of the root are read; elements other than P and F are
				// ignored.
				foreach (XmlNode node in root.ChildNodes)
				{
					if (node.Name == "P")
					{
						parsed.Values.Add(node.InnerText);
					}
					else if (node.Name == "F")
					{
						// Each field is padded to three strings, so callers can always index 0 to
						// 2 even when an F holds fewer P elements.
						XmlNodeList ps = node.SelectNodes("P");
						string[] field = new string[3];
						for (int i = 0; i < 3; i++)
						{
							field[i] = ps != null && i < ps.Count ? ps[i].InnerText : string.Empty;
						}
						parsed.Fields.Add(field);
					}
				}
			}
			catch (XmlException)
			{
				// not parameters XML: the activity has none
			}
			// On malformed XML whatever was parsed before the exception is returned.
			return parsed;
		}

		/// <summary>
		/// Splits at commas and semicolons, e.g. "12; 15" gives 12 and 15; one non-numeric part
		/// such as "12,abc" makes the whole result empty, so the value is then treated as plain
		/// text.
		/// </summary>
		private static List<long> ParseIDs(string value)
		{
			List<long> ids = new List<long>();
			if (string.IsNullOrEmpty(value))
			{
				return ids;
			}
			foreach (string part in value.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
			{
				long id;
				if (!long.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
				{
					return new List<long>();
				}
				ids.Add(id);
			}
			return ids;
		}

		/// <summary>The principals the parameters name by id (the writer and principal parameters), whose names FillParams needs.</summary>
		public HashSet<long> GetParamsPrincipalIDs()
		{
			// A set, so an id named twice is asked for once.
			HashSet<long> ids = new HashSet<long>();
			ParsedParams parsed = ParseParamsXML();
			// The writer is included whenever By is set, since FillParams resolves it for the by=
			// entry.
			if (parsed.By != 0)
			{
				ids.Add(parsed.By);
			}
			for (int i = 0; i < parsed.Values.Count; i++)
			{
				if (IsPrincipalParam(i))
				{
					ids.UnionWith(ParseIDs(parsed.Values[i]));
				}
			}
			return ids;
		}

		/// <summary>The items the parameters name by id, whose names FillParams needs.</summary>
		public HashSet<long> GetParamsDocIDs()
		{
			HashSet<long> ids = new HashSet<long>();
			ParsedParams parsed = ParseParamsXML();
			for (int i = 0; i < parsed.Values.Count; i++)
			{
				if (IsDocParam(i))
				{
					ids.UnionWith(ParseIDs(parsed.Values[i]));
				}
			}
			return ids;
		}

		/// <summary>
		/// With no ids or no dictionary the value is returned unchanged; unknown ids keep their
		/// number, e.g. "12,15" with only 12 named A gives "A, 15".
		/// </summary>
		private static string NamesOf(string value, Dictionary<long, string> names)
		{
			List<long> ids = ParseIDs(value);
			if (ids.Count == 0 || names == null)
			{
				return value;
			}
			List<string> result = new List<string>();
			foreach (long id in ids)
			{
				string name;
				result.Add(names.TryGetValue(id, out name) && !string.IsNullOrEmpty(name) ? name : id.ToString(CultureInfo.InvariantCulture));
			}
			return string.Join(", ", result);
		}

		private static string ParamValue(string value)
		{
			// The pipe and line breaks are replaced because Params uses '|' as its separator and
			// GetParamsDictionary splits on it; '=' can stay since only the first '=' splits a
			// pair.
			return (value ?? string.Empty).Replace("|", " ").Replace("\r", " ").Replace("\n", " ");
		}

		/// <summary>
		/// Sets Params from the activity's parameters XML, with the names of the principals and items it refers to
		/// (principals and docs: id to name, as GetParamsPrincipalIDs and GetParamsDocIDs ask for them).
		/// </summary>
		public void FillParams(Dictionary<long, string> principals, Dictionary<long, string> docs)
		{
			// Each call parses the XML again, so Params always reflects the current ParamsXML or
			// system text.
			ParsedParams parsed = ParseParamsXML();
			List<string> pairs = new List<string>();
			if (parsed.By != 0)
			{
				pairs.Add("by=" + ParamValue(NamesOf(parsed.By.ToString(CultureInfo.InvariantCulture), principals)));
			}
			for (int i = 0; i < parsed.Values.Count; i++)
			{
				string value = parsed.Values[i];
				if (IsPrincipalParam(i))
				{
					value = NamesOf(value, principals);
				}
				else if (IsDocParam(i))
				{
					value = NamesOf(value, docs);
				}
				// Keys p0, p1, ... follow the order of the P elements, which Render relies on when
				// it lists the values.
				pairs.Add("p" + i.ToString(CultureInfo.InvariantCulture) + "=" + ParamValue(value));
			}
			for (int i = 0; i < parsed.Fields.Count; i++)
			{
				string caption = parsed.Fields[i][0];
				// A caption without the field prefix gets the positional key n0, n1, ... and its
				// whole text as the name.
				string key = "n" + i.ToString(CultureInfo.InvariantCulture);
				string name = caption;
				if (caption.StartsWith(FieldCaptionPrefix, StringComparison.Ordinal))
				{
					// For "{Field:42}Budget" the '}' is at 9, so the key is the 2 characters after
					// the 7-character prefix, "42", and the name is "Budget"; an empty id between
					// the braces keeps the positional key.
					int end = caption.IndexOf('}');
					if (end > FieldCaptionPrefix.Length)
					{
						key = caption.Substring(FieldCaptionPrefix.Length, end - FieldCaptionPrefix.Length);
						name = caption.Substring(end + 1);
					}
				}
				pairs.Add("fld_fld_" + key + "=" + ParamValue(name));
				pairs.Add("from_fld_" + key + "=" + ParamValue(parsed.Fields[i][1]));
				pairs.Add("to_fld_" + key + "=" + ParamValue(parsed.Fields[i][2]));
			}
			// Replaces any earlier Params value as a whole.
			Params = string.Join("|", pairs.ToArray());
		}

		/// <summary>Params as a dictionary, in their order.</summary>
		public Dictionary<string, string> GetParamsDictionary()
		{
			// An empty or null Params gives an empty dictionary, not null.
			Dictionary<string, string> result = new Dictionary<string, string>();
			if (string.IsNullOrEmpty(Params))
			{
				return result;
			}
			foreach (string pair in Params.Split('|'))
			{
				int eq = pair.IndexOf('=');
				// Pairs without '=' or with an empty key are skipped; a repeated key keeps its
				// last value.
				if (eq > 0)
				{
					result[pair.Substring(0, eq)] = pair.Substring(eq + 1);
				}
			}
			return result;
		}

		/// <summary>
		/// Sets SysUser (who wrote it, and the delegate who wrote it for them) and SysText (the text the grid shows):
		/// the user's own text for comments, else the activity's kind with its parameters, the changed fields as
		/// "field: old -> new" (names from templatesFields; the values of private fields only for the item's process
		/// managers). plainText: lines joined by new lines instead of HTML-encoded and joined by line breaks.
		/// </summary>
		public void Render(TemplatesFields templatesFields, ItemBase item, PrincipalItem principalItem, bool plainText, Dictionary<long, HashSet<long>> processManagers)
		{
			// The name from the grid query wins; the principal cache is only asked when it is
			// empty.
			string user = string.IsNullOrEmpty(UserName) ? GetPersonName() : UserName;
			// The delegate is added only when it differs from the writer, giving "writer
			// (delegate)".
			if (!string.IsNullOrEmpty(DelegateName) && !string.Equals(DelegateName, user, StringComparison.Ordinal))
			{
				user = string.Format("{0} ({1})", user, DelegateName);
			}
			SysUser = user;

			if (UserTextTypes.Contains(ActivityType))
			{
				// A rich description is used as it is in both modes; the plain description is
				// HTML-encoded unless plain text is asked for.
				SysText = RichDescription ?? (plainText ? Description : HttpUtility.HtmlEncode(Description)) ?? string.Empty;
				return;
			}

			Dictionary<string, string> parameters = GetParamsDictionary();
			bool isProcessManager = false;
			HashSet<long> managers;
			// Process managers are looked up by the item's DocID and matched against the principal
			// of principalItem; any missing argument leaves the viewer a non-manager.
			if (item != null && principalItem != null && processManagers != null && processManagers.TryGetValue(item.DocID, out managers))
			{
				isProcessManager = managers.Contains(principalItem.PrincipalID);
			}

			List<string> lines = new List<string>();
			List<string> values = new List<string>();
			foreach (KeyValuePair<string, string> pair in parameters)
			{
				// Takes p0, p1, ... in dictionary order and drops empty values; the by entry is
				// excluded since it does not start with "p".
				if (pair.Key.StartsWith("p", StringComparison.Ordinal) && !string.IsNullOrEmpty(pair.Value))
				{
					values.Add(pair.Value);
				}
			}
			// The headline is the activity type's name split into words, followed by the values,
			// e.g. "Task forwarded: A, B".
			lines.Add(values.Count > 0 ? SplitWords(ActivityType.ToString()) + ": " + string.Join(", ", values) : SplitWords(ActivityType.ToString()));

			foreach (KeyValuePair<string, string> pair in parameters)
			{
				if (!pair.Key.StartsWith("fld_fld_", StringComparison.Ordinal))
				{
					continue;
				}
				// The key is a field id or a positional n0, n1, ...; a non-numeric key keeps the
				// name from Params and is never hidden.
				string key = pair.Key.Substring("fld_fld_".Length);
				string name = pair.Value;
				bool hidden = false;
				long fieldID;
				SelraNia.Shared.Web.Common.Entities.Templates.Field field;
				if (long.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out fieldID) && templatesFields != null
					&& templatesFields.FieldsDic != null && templatesFields.FieldsDic.TryGetValue(fieldID, out field) && field != null)
				{
					name = string.IsNullOrEmpty(field.Name) ? name : field.Name;
					// A private field hides its old and new values from anyone who is not a
					// process manager of the item; only its name is shown.
					hidden = field.IsPrivate && !isProcessManager;
				}
				string from, to;
				parameters.TryGetValue("from_fld_" + key, out from);
				parameters.TryGetValue("to_fld_" + key, out to);
				lines.Add(hidden ? name : string.Format("{0}: {1} -> {2}", name, from ?? string.Empty, to ?? string.Empty));
			}

			// The rich description goes last, after the headline and field changes.
			if (!string.IsNullOrEmpty(RichDescription))
			{
				lines.Add(RichDescription);
			}

			if (plainText)
			{
				SysText = string.Join(Environment.NewLine, lines);
			}
			else
			{
				List<string> encoded = new List<string>();
				foreach (string line in lines)
				{
					// The rich description is kept as HTML while the other lines are encoded; the
					// test compares text, so any line equal to it also stays unencoded.
					encoded.Add(line == RichDescription ? line : HttpUtility.HtmlEncode(line));
				}
				SysText = string.Join("<br/>", encoded);
			}
		}

		// "TaskForwarded" -> "Task forwarded"
		private static string SplitWords(string name)
		{
			// A capital is split off only after a non-capital, so runs of capitals stay joined.
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < name.Length; i++)
			{
				char c = name[i];
				if (i > 0 && char.IsUpper(c) && !char.IsUpper(name[i - 1]))
				{
					sb.Append(' ').Append(char.ToLowerInvariant(c));
				}
				else
				{
					sb.Append(c);
				}
			}
			return sb.ToString();
		}

		private static string ToParam(object value)
		{
			// Null and DBNull become empty, dates use the minute format, enums their integer
			// value, and anything else its invariant-culture text.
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
