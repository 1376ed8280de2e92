/*
 * Turns search definitions, either sent by the client or stored, into ABQL query text, runs them
 * through the data layer, and turns the hits into client document datasets; it also creates,
 * updates, deletes and lists saved searches. Each PerformSearch path first rewrites email
 * addresses in the search dataset to principal IDs, then wraps the dataset in SearchInformation
 * and has the nested ABQLFormatter build the main query. Referenced sub-searches are then expanded
 * recursively into their own ABQL, hierarchy rights are checked and feature usage is logged before
 * execution. The thick and heavy variants then load documents from DocCache and convert them, some
 * capped by configured limits and some merged with archive hits. The write methods run exit-point
 * modules before persisting and then reread the search from SearchCache to return it.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Text.RegularExpressions;

using SelraNia.Common.API;
using SelraNia.Common.Config;
using SelraNia.Common.Entities;
using SelraNia.Common.Logging;

using SelraNia.Server.Data;
using SelraNia.Common.Types;
using SelraNia.Common;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.DataSets;
using SelraNia.Common.ABQL;
using SelraNia.Common.Search;
using SelraNia.Common.AccessControl;
using SelraNia.Common.Validation;
using SelraNia.Common.ExitPoints;
using SelraNia.Common.ReportService;
using DocTypes = SelraNia.Shared.Web.Common.Entities.Enums.DocTypes;

namespace SelraNia.Server.Logic
{
	/// <summary>
	/// Handles all the logic required for dealing with Search information.
	/// </summary>
	public class SearchLogic : StandAloneLogic, ISearchLogic
	{
		#region Fields

		/// <summary>
		/// Element text built from the cross-data column name and lowercase "true".
		/// SearchResultsToArray matches it as a plain substring of a report's Criterias text to
		/// decide whether that report runs in cross-data mode.
		/// </summary>
		static readonly string crossDataString = string.Format(
			"<{0}>{1}</{0}",
			new CSearchDataSet().Search.CrossDataColumn.ColumnName,
			bool.TrueString.ToLower());

		/// <summary>
		/// Read once, when the type is initialised, from the "SelraNia.Search" server settings,
		/// with a default of 50. Because the field is static readonly, later changes to the setting
		/// are not seen until the process restarts. It caps how many result IDs are loaded and
		/// converted by the PerformSearch overloads that return a CDocDataSet.
		/// </summary>
		static readonly long maxThickConvertions = GlobalSettings.ServerSettings["SelraNia.Search"]
			.AsInt("MaxThickConvertions", 50);

		/// <summary>
		/// Same mechanism as the thick limit, with a default of 10. It caps the per-document
		/// conversions done by the two PerformSearchHeavyFast overloads.
		/// </summary>
		static readonly long maxHeavyConvertions = GlobalSettings.ServerSettings["SelraNia.Search"]
			.AsInt("MaxHeavyConvertions", 10);

		#endregion

		#region Inner Classes

		/// <summary>
		/// Creates abql string from a SearchInformation entity.
		/// </summary>
		class ABQLFormatter
		{
			#region Consts

			/// <summary>
			/// The recipient indexes fill the {0} slot of the Doc.Recipient{0} templates, so that
			/// each user group in one query refers to its own recipient alias. Where-I'm-in uses 1
			/// and where-user-in uses 2. Advanced user criteria start at 3 and count upward.
			/// </summary>
			private const long SearchWhereImInRecipientIndex = 1;
			private const long SearchWhereUserInRecipientIndex = 2;
			private const long AdvancedSearchWhereUserInRecipientIndex = 3;

			/// <summary>
			/// Used with Regex.IsMatch, which is not anchored, so any value that contains an
			/// email-shaped substring counts as an email and is sent to the principal lookup by
			/// email instead of being parsed as an ID.
			/// </summary>
			public const string EmailRegexPattern = @"\w+([-+.']\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*";

			#endregion

			#region Members

			private long m_CurrentAccountID;

			#endregion

			#region Properties

			/// <summary>
			/// Gets or sets the value of CurrentAccountID.
			/// </summary>
			public long CurrentAccountID
			{
				get { return m_CurrentAccountID; }
				set { m_CurrentAccountID = value; }
			}
			/// <summary>
			/// Per-instance counter that GetUserFieldCriteria post-increments for each advanced
			/// where-user-in criterion. Two such criteria in one search therefore use Recipient3
			/// and Recipient4. Every caller builds a new formatter per query, so the numbering
			/// restarts at 3 for each query.
			/// </summary>
			private long m_CurrentRecipientIndex = AdvancedSearchWhereUserInRecipientIndex;

			#endregion

			#region Constructors

			/// <summary>
			/// Initializes a new instance of the <see cref="SearchLogic.ABQLFormatter"/> class.
			/// </summary>
			/// <param name="currentAccountID">The current account ID.</param>
			public ABQLFormatter(long currentAccountID)
			{
				CurrentAccountID = currentAccountID;
			}

			#endregion
			#region Methods

			/// <summary>
			/// Converts to ABQL.
			/// </summary>
			/// <returns></returns>
			public string ToABQL(SearchInformation searchInfo, bool filterByUser)
			{
				// The result is the user directives, one per line, followed by the document type,
				// simple and advanced criteria joined with And. Any part that comes out empty is
				// dropped by ConcatenateCriterias, so a search with no simple or advanced part
				// yields only directives and perhaps the type filter.
				if (searchInfo == null) throw new ArgumentNullException("searchInfo");

				string usersCriteria = string.Empty;
				string docTypeCriteria = string.Empty;
				string simpleCriteria = string.Empty;
				string advancedCriteria = string.Empty;

				// Directives scope the query to the account. They are added only when filterByUser
				// is set, and the one-argument ToABQL overload always passes true.
				if (filterByUser)
				{
					List<string> directives = new List<string>();
					directives.Add(string.Format(USER_ID_FILTER, CurrentAccountID));

					if (!string.IsNullOrEmpty(searchInfo.FolderFilter))
					{
						directives.Add(string.Format(FOLDER_FILTER, searchInfo.FolderFilter));
					}

					if (searchInfo.SimpleSearchInfo != null && searchInfo.SimpleSearchInfo.DeletedDocsStateExists)
					{
						// The deleted-documents directive takes the account ID and the requested
						// state as one comma-separated argument. For example, account 42 with
						// state "1" gives #IncludeDeletedDocs(42,1), using the directive enum
						// member's name.
						directives.Add(string.Format(DELETED_DOCS_FILTER, CurrentAccountID + "," + searchInfo.SimpleSearchInfo.DeletedDocsState));
					}

					if (!string.IsNullOrEmpty(searchInfo.HierarchyFilter))
					{
						directives.Add(string.Format(HIERARCHY_FILTER, searchInfo.HierarchyFilter));
					}

					usersCriteria = string.Join(Environment.NewLine, directives.ToArray());
				}

				// A type filter is added only for an actual search, and not when the requested
				// type is DocTypes.All, because filtering on All would exclude nothing.
				if (searchInfo.SearchExists && //this is a search
					searchInfo.DocType != (int)DocTypes.All) //if all docs there's no need to filter by for doc type
				{
					docTypeCriteria = string.Format(DOC_TYPE_FILTER, searchInfo.DocType);
				}

				if (searchInfo.SimpleSearchExists)
				{
					simpleCriteria = GetSimpleSearchCriterias(searchInfo);
				}

				if (searchInfo.AdvancedSearchExists)
				{
					advancedCriteria = GetAdvancedSearchCriterias(searchInfo);
				}

				return usersCriteria + ConcatenateCriterias(docTypeCriteria, simpleCriteria, advancedCriteria);
			}

            /// <summary>
            /// Converts to ABQL.
            /// </summary>
            /// <returns></returns>
            public string ToABQL(SearchInformation searchInfo)
            {
                return ToABQL(searchInfo, true);
            }

			/// <summary>
			/// Gets the string for the simple search criterias.
			/// </summary>
			/// <param name="searchInfo">The search info.</param>
			/// <returns></returns>
			private string GetSimpleSearchCriterias(SearchInformation searchInfo)
			{
				// Each helper returns an empty string when its part of the simple search is not
				// set. The fixed order below is search-in, status, where-I'm-in, where-user-in,
				// date, custom field and template, all joined with And.
				if (!searchInfo.SimpleSearchExists) return string.Empty;

				string searchInCriteria = GetSearchInCriteria(searchInfo.SimpleSearchInfo);
				string whereImInCriteria = GetWhereImInCriteria(searchInfo.SimpleSearchInfo);
				string whereUserInCriteria = GetWhereUserInCriteria(searchInfo.SimpleSearchInfo);
				string statusCriteria = GetStatusCriteria(searchInfo.SimpleSearchInfo, searchInfo.CrossData);
				string dateCriteria = GetDateCriteria(searchInfo.SimpleSearchInfo);
				string customFieldCriteria = GetCustomFieldCriteria(searchInfo.SimpleSearchInfo);
				string templateCriteria = GetTemplateCriteria(searchInfo.SimpleSearchInfo);

				return ConcatenateCriterias(
					searchInCriteria,
					statusCriteria,
					whereImInCriteria,
					whereUserInCriteria,
					dateCriteria,
					customFieldCriteria,
					templateCriteria);
			}

			/// <summary>
			/// Gets the string for the search in criteria.
			/// </summary>
			/// <param name="searchInfo">The search in info.</param>
			/// <returns></returns>
			private string GetSearchInCriteria(SearchInformation.SimpleSearchInformation searchInfo)
			{
				string returnString = string.Empty;
				CSearchCriteriasDataSet.CriteriasRow[] searchInFieldsRows = searchInfo.SearchInRows;

				if (searchInFieldsRows.Length > 0)
				{
					// Single quotes are doubled so the text stays inside the SQL literal, and % is
					// marked as \%. Each output format later decides what the marker becomes: %
					// for ABLIKE, [%] for the MinutedBy LIKE, and \% as is for starts-with, match
					// case and whole word.
					string searchString = searchInfo.SearchString.Replace("'", "''").Replace("%", @"\%");

					// The escaped text is checked, not the raw text, so an empty search string
					// adds no criterion at all even when search-in fields are selected.
					if (String.IsNullOrEmpty(searchString)) return returnString;

					foreach (CSearchCriteriasDataSet.CriteriasRow criteria in searchInFieldsRows)
					{
						string fieldsConcat = string.Empty;
						// Each criteria row's Field holds comma-separated SimpleSearchFieldsEnum
						// numbers, and entries that do not parse are dropped. The fields of one
						// row are combined with Or, and the rows are combined with And.
						List<long> searchIn = ConvertToLongArray(criteria.Field.Split(new char[] { ',' }));

						foreach (long singleValue in searchIn)
						{
							// A value outside the cases below leaves fieldString empty, but it
							// still flows into the format calls, so the field expression slot of
							// the criterion is blank.
							SimpleSearchFieldsEnum field = (SimpleSearchFieldsEnum)singleValue;

							bool isID = false;
							string fieldString = string.Empty;
							string singleCriteria = string.Empty;
							switch (field)
							{
								case SimpleSearchFieldsEnum.Subject:
								case SimpleSearchFieldsEnum.R0_Subject:
								case SimpleSearchFieldsEnum.R1_Subject:
									fieldString = DOC_SUBJECT_FILTER;
									break;

								case SimpleSearchFieldsEnum.ID:
								case SimpleSearchFieldsEnum.R0_ID:
								case SimpleSearchFieldsEnum.R1_ID:
									isID = true;
									fieldString = DOC_ENTITY_ID_FILTER;
									break;

								case SimpleSearchFieldsEnum.ActivityDescription:
								case SimpleSearchFieldsEnum.R0_ActivityDescription:
								case SimpleSearchFieldsEnum.r1_ActivityDescription:
                                    if (searchInfo.IsMatchCase || searchInfo.IsMatchWholeWord)
                                        fieldString = DOC_ACTIVITY_DESC_FILTER;
                                    else
									    fieldString = DOC_ACTIVITY_DESC_FILTER;
									break;

								case SimpleSearchFieldsEnum.Description:
								case SimpleSearchFieldsEnum.r0_Description:
								case SimpleSearchFieldsEnum.R1_Description:
									fieldString = DOC_DESC_FILTER;
									break;

								case SimpleSearchFieldsEnum.Minuter:
									fieldString = DOC_MINUTED_BY_FILTER;
									break;

								case SimpleSearchFieldsEnum.Decider:
									fieldString = DOC_DECIDED_BY_FILTER;
									break;
							}

							string whereWholeWord = string.Empty;
							// Whole-word and match-case each build their own criterion. When
							// either is set, it replaces the plain contains or starts-with form
							// further down.
							if (searchInfo.IsMatchWholeWord)
							{
								whereWholeWord = string.Format(MATCH_WHOLE_WORDS_FORMAT, fieldString, searchString);
							}

							string whereMatchCase = string.Empty;
							if (searchInfo.IsMatchCase)
							{
								whereMatchCase = string.Format(MATCH_CASE_SQL_FORMAT, fieldString, searchString);
							}

							// For an ID field only the digits of the search text are kept. For
							// example, "DOC-0123" becomes "0123", then 123, then Doc.DocID = 123.
							// Text with no digits, or more digits than a long can hold, fails
							// TryParse. In that case the row compares against -1 when ID is its
							// only field; otherwise the ID field is simply left out of the row.
							if (isID)
							{
								long filteredID = -1;
								string filteredIDString = FilterIDString(searchString);

								if (long.TryParse(filteredIDString, out filteredID))
								{
									long serverID = ConvertToServerID(filteredID);
									singleCriteria = string.Format(DOC_ENTITY_ID_FILTER, serverID);
								}
								else if (searchIn.Count == 1)
								{
									singleCriteria = string.Format(DOC_ENTITY_ID_FILTER, -1);
								}
							}
							else if ((whereMatchCase.Equals(string.Empty) && whereWholeWord.Equals(string.Empty))) //option either match case or match whole word
							{
								// Starts-with takes precedence. MinutedBy fields use a plain LIKE
								// with a literal [%]. Every other field goes through dbo.ABLIKE,
								// compared with > 0, using an N-prefixed literal.
								if (searchInfo.IsStartsWith)
								{
									singleCriteria = string.Format(STARTS_WITH_FORMAT, fieldString, searchString);
								}
								else if (fieldString.Contains(".MinutedBy"))
								{
									singleCriteria = string.Format(SIMPLE_SEARCH_FORMAT_OLD, fieldString, searchString.Replace(@"\%", "[%]"));
								}
								else
								{
									singleCriteria = string.Format(SIMPLE_SEARCH_FORMAT, fieldString, searchString.Replace(@"\%", "%"));
								}
							}
							else
							{
								// With both options set, the result is "likematchcase And
								// containswholeword" wrapped in parentheses, so that it stays one
								// operand of the Or that follows.
								singleCriteria = ConcatenateCriterias(whereMatchCase, whereWholeWord);
								if (!whereMatchCase.Equals(string.Empty) && !whereWholeWord.Equals(string.Empty)) //Both seleccted
								{
									singleCriteria = "(" + singleCriteria + ")";
								}
							}

							fieldsConcat = ConcatenateCriterias(ConcatenationStringsEnum.Or, fieldsConcat, singleCriteria);
						}

						if (fieldsConcat != string.Empty)
						{
							returnString = ConcatenateCriterias(ConcatenationStringsEnum.And, returnString, "(" + fieldsConcat + ")");
						}
					}

					if (returnString != string.Empty)
					{
						returnString = "(" + returnString + ")";
					}
				}

				return returnString;
			}

			/// <summary>
			/// Get the custom field criteri for simple search
			/// </summary>
			/// <param name="searchInfo"></param>
			/// <returns></returns>
			private string GetCustomFieldCriteria(SearchInformation.SimpleSearchInformation searchInfo)
			{
				// Produces Doc.F{id} = {value}. The value is inserted exactly as stored, with no
				// quoting or escaping applied here.
				string returnString = string.Empty;

				if (searchInfo.CustomFieldCriteriaExists)
				{
					returnString = string.Format(DOC_CUSTOMFIELD_FILTER, searchInfo.CustomFieldID, searchInfo.CustomFieldValue);
				}

				return returnString;
			}

			/// <summary>
			/// Filters non numbers character from string.
			/// </summary>
			/// <param name="searchString"></param>
			/// <returns></returns>
			private string FilterIDString(string searchString)
			{
				// Keeps only the ASCII digits 0 to 9, in order. An input with no digits returns an
				// empty string, which the caller's TryParse then rejects.
				string returnValue = string.Empty;

				for (int i = 0; i < searchString.Length; i++)
				{
					if (searchString[i] >= '0' && searchString[i] <= '9')
					{
						returnValue += searchString[i].ToString();
					}
				}

				return returnValue;
			}

			/// <summary>
			/// Converts the client side ID to the server side ID. Currently we have no client server ID conversion
			/// support.
			/// </summary>
			/// <param name="clientSideID"></param>
			/// <returns></returns>
			private long ConvertToServerID(long clientSideID)
			{
				// Identity mapping: the parsed ID is used unchanged in the DocID filter.
				return clientSideID;
			}

			/// <summary>
			/// Gets the string for the where im in criteria.
			/// </summary>
			/// <param name="searchInfo">The search info.</param>
			/// <returns></returns>
			private string GetWhereImInCriteria(SearchInformation.SimpleSearchInformation searchInfo)
			{
				string returnString = string.Empty;

				if (searchInfo.WhereImInCriteriaExists)
				{
					// Uses the current account as the single user with recipient index 1. The
					// selected values are comma-separated SearchWhereUserInEnum numbers, and empty
					// entries are removed before conversion.
					string[] selectedValues = searchInfo.SelectedWhereImInValues.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
					List<SearchWhereUserInEnum> whereImInFields = ConvertToWhereUserInList(selectedValues);

					returnString = FormatWhereUserInCriteria(CurrentAccountID.ToString(), whereImInFields.ToArray(), SearchWhereImInRecipientIndex);
				}

				return returnString;
			}

			/// <summary>
			/// Gets the string for the where user in criteria.
			/// </summary>
			/// <param name="searchInfo">The search info.</param>
			/// <returns></returns>
			private string GetWhereUserInCriteria(SearchInformation.SimpleSearchInformation searchInfo)
			{
				// Each row pairs a list of users (IDs or emails) with the rights selected for
				// them. The formatted output of every row is taken apart again so that conditions
				// on the same left side can be merged across rows. For example, rows for users 5
				// and 9 who are both knowers become (Doc.Recipient2.AccessRight in (K,K)) And
				// (Doc.Recipient2.ID in (5,9)), where K is the number of RightLevel.Know.
				string returnString = string.Empty;
				// Each User may have a custom field.
				Dictionary<string, List<string>> customFields = new Dictionary<string, List<string>>();
				// Each User must have the followig roles
				List<string> whereConditions = new List<string>();

				foreach (CSearchCriteriasDataSet.CriteriasRow searchWhereUserInFieldRow in searchInfo.SearchUserInRows)
				{
					string singleUserString = "";
					string[] users = searchWhereUserInFieldRow.Field.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
					List<long> usersIDs = ConvertToPrincipalIDs(users);
					System.Text.StringBuilder userBuilder = new System.Text.StringBuilder();
					foreach (long userID in usersIDs)
						userBuilder.Append(userID.ToString() + ",");
					// Drops the trailing comma. The row must resolve to at least one principal ID,
					// because on an empty builder setting Length to -1 throws
					// ArgumentOutOfRangeException.
					userBuilder.Length = userBuilder.Length - 1;

					// Only the first values row of each criteria row is read for the selected
					// where-user-in options.
					string[] selectedValues = searchWhereUserInFieldRow.GetValuesRows()[0].Value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
					List<SearchWhereUserInEnum> whereUserInFields = ConvertToWhereUserInList(selectedValues);

					singleUserString = FormatWhereUserInCriteria(userBuilder.ToString(), whereUserInFields.ToArray(), SearchWhereUserInRecipientIndex);

					// The split on "And" matches the separator that ConcatenateCriterias writes.
					// The " or " that FormatWhereUserInCriteria uses inside its parentheses is
					// lowercase and so stays within one piece.
					string[] listConditions = singleUserString.Split(new string[] { ConcatenationStringsEnum.And.ToString() }, StringSplitOptions.RemoveEmptyEntries);
					foreach (string condition in listConditions)
					{
						string[] fieldValue = condition.Split(new string[] { "in" }, StringSplitOptions.RemoveEmptyEntries);
						string field = fieldValue[0].Trim(new char[] { ' ', '(', ')' });
						// A piece without "in" cannot be merged by field. It is kept whole and is
						// appended later as its own And term.
						if (fieldValue.Length == 1)
						{
							whereConditions.Add(field);
							continue;
						}

						if (!customFields.ContainsKey(field))
						{
							customFields.Add(field, new List<string>());
						}
						// The trim of spaces and parentheses removes the wrapping added by the
						// formatter. For example, " (5,7)" becomes "5,7", so that the values of
						// several rows can be joined into one list.
						customFields[field].Add(fieldValue[1].Trim(new char[] { ' ', '(', ')' }));
					}
				}

				foreach (KeyValuePair<string, List<string>> kvp in customFields)
				{
					string values = "";

					foreach (string val in kvp.Value)
					{
						if (values == "")
						{
							values = val;
							continue;
						}

						values = values + "," + val;
					}

					string custumFieldCriteria = "(" + kvp.Key + " in (" + values + "))";
					returnString = ConcatenateCriterias(ConcatenationStringsEnum.And, returnString, custumFieldCriteria);

					// The collected whole conditions are appended inside the per-field loop, so
					// they follow each merged group in the order the dictionary yields its keys.
					foreach (string whereCond in whereConditions)
					{
						returnString = ConcatenateCriterias(ConcatenationStringsEnum.And, returnString, String.Format("({0})", whereCond));
					}
				}

				return returnString;
			}

			/// <summary>
			/// Formats the where user in criteria.
			/// </summary>
			/// <param name="users">The users.</param>
			/// <param name="accessRights">The access rights.</param>
			/// <returns></returns>
			private string FormatWhereUserInCriteria(string users, SearchWhereUserInEnum[] accessRights, long recipientIndex)
			{
				// Groups the selected rights into three kinds: any-user rights match on the
				// sender, knower, doer and looker rights collect access-right numbers, and actor
				// rights match on creation by a delegate. For example, knower plus doer for user
				// "5" at index 1 gives (Doc.Recipient1.AccessRight in (K,D)) And Doc.Recipient1.ID
				// in (5). When no rights are selected, the result is only the recipient ID test.
				string returnString = string.Empty;

				bool containsFromUser = false;
				bool containsCreatedByDelegateConditionaly = false;
				bool containsRecipientAccesRights = false;
				StringBuilder rightsList = new StringBuilder();

				foreach (SearchWhereUserInEnum accessRight in accessRights)
				{
					switch (accessRight)
					{
						case SearchWhereUserInEnum.AnyUserWithAnyRight:
						case SearchWhereUserInEnum.AnyUserWithOthersRight:
						case SearchWhereUserInEnum.AnyUserWithPrimaryRight:
							containsFromUser = true;
							break;

						case SearchWhereUserInEnum.KnowerWithAnyRight:
						case SearchWhereUserInEnum.KnowerWithOthersRight:
						case SearchWhereUserInEnum.KnowerWithPrimaryRight:
							// Duplicate selections of the same level, such as KnowerWithAnyRight
							// and KnowerWithPrimaryRight, append the same number twice. IN
							// tolerates the repeat.
							rightsList.Append(((long)RightLevel.Know).ToString() + ",");
							containsRecipientAccesRights = true;
							break;

						case SearchWhereUserInEnum.DoerWithAnyRight:
						case SearchWhereUserInEnum.DoerWithOthersRight:
						case SearchWhereUserInEnum.DoerWithPrimaryRight:
							rightsList.Append(((long)RightLevel.Do).ToString() + ",");
							containsRecipientAccesRights = true;
							break;

						case SearchWhereUserInEnum.ActorWithAnyRight:
						case SearchWhereUserInEnum.ActorWithOthersRight:
						case SearchWhereUserInEnum.ActorWithPrimaryRight:
							containsCreatedByDelegateConditionaly = true;
							break;
						case SearchWhereUserInEnum.LookerWithAnyRight:
							rightsList.Append(((long)RightLevel.Look).ToString() + ",");
							containsRecipientAccesRights = true;
							break;
					}
				}

				List<string> subCriterias = new List<string>();

				if (containsFromUser)
				{
					subCriterias.Add(string.Format(DOC_FROM_FILTER, users));
				}

				if (containsRecipientAccesRights)
				{
					// The flag ensures at least one entry was appended, so removing the trailing
					// comma cannot shorten an empty builder.
					rightsList.Length--;
					subCriterias.Add(string.Format(DOC_RECIPIENT_ACCESS_RIGHT_FILTER, recipientIndex, rightsList));
				}

				if (containsCreatedByDelegateConditionaly)
				{
					subCriterias.Add(string.Format(DOC_CREATED_BY_DELEGATE_FILTER, users));
				}

				if (subCriterias.Count > 0)
				{
					// The sub-criteria are joined with a lowercase " or " inside parentheses. For
					// example, any-user plus knower gives (Doc.FromUser in (5) or
					// Doc.Recipient1.AccessRight in (K)).
					returnString = string.Format("({0})", string.Join(" or ", subCriterias.ToArray()));
				}
				// When an actor right is selected, the recipient ID restriction is left out.
				// Documents then qualify through creation by the delegate without the users having
				// to be recipients.
				if (!containsCreatedByDelegateConditionaly)
				{
					returnString = ConcatenateCriterias(returnString, string.Format(DOC_RECIPIENT_ID_FILTER, recipientIndex, users));
				}

				return returnString;
			}

			/// <summary>
			/// Gets the string for the status criteria.
			/// </summary>
			/// <param name="searchInfo">The search info.</param>
			/// <param name="crossData">The cross data.</param>
			/// <returns></returns>
			private string GetStatusCriteria(SearchInformation.SimpleSearchInformation searchInfo, CrossDataSearch crossData)
			{
				string returnString = string.Empty;
				if (searchInfo.StatusCriteriaExists)
				{
					// Frontier cross-data searches test the document's own Doc.Status, while every
					// other mode tests Doc.UserStatus. The selected values are inserted as given,
					// for example Doc.UserStatus in (1,2).
					returnString = string.Format(
						BASIC_IN_FILTER,
						crossData == CrossDataSearch.Frontier ? DOC_STATUS_FILTER : DOC_USER_STATUS_FILTER,
						searchInfo.SelectedStatusValues);
				}

				return returnString;
			}

			/// <summary>
			/// Gets the ABQL string for selected templates.
			/// </summary>
			/// <param name="searchInfo"></param>
			/// <returns></returns>
			private string GetTemplateCriteria(SearchInformation.SimpleSearchInformation searchInfo)
			{
				string returnValue = string.Empty;

				if (searchInfo.TemplateCriteriaExists)
				{
					// Produces Doc.Template.ID = {id}, with the template ID taken unquoted from
					// the simple-search data.
					returnValue = string.Format(BASIC_FILTER, DOC_TEMPLATE_FILTER, searchInfo.TemplateIdValue);
				}

				return returnValue;
			}

			/// <summary>
			/// Gets the string for the date criteria.
			/// </summary>
			/// <param name="searchInfo">The search info.</param>
			/// <returns></returns>
			private string GetDateCriteria(SearchInformation.SimpleSearchInformation searchInfo)
			{
				string returnString = string.Empty;

				// Criteria rows are picked by their FieldType column, which must equal the
				// namespace-qualified name of SearchDateFieldsEnum returned by Type.ToString().
				// Rows of other types are ignored here.
				string filter = searchInfo.DataSource.Criterias.FieldTypeColumn.ColumnName + " = '" + typeof(SearchDateFieldsEnum).ToString() + "'";
				CSearchCriteriasDataSet.CriteriasRow[] dateCriterias = (CSearchCriteriasDataSet.CriteriasRow[])searchInfo.DataSource.Criterias.Select(filter);

				foreach (CSearchCriteriasDataSet.CriteriasRow dateCriteria in dateCriterias)
				{
					string singleCriteria = string.Empty;

					// Field and Operator hold enum numbers as text. int.Parse throws
					// FormatException on anything non-numeric, which aborts the whole query build.
					SearchDateFieldsEnum field = (SearchDateFieldsEnum)int.Parse(dateCriteria.Field);
					switch (field)
					{
						case SearchDateFieldsEnum.CreatedOnDate:
						case SearchDateFieldsEnum.R0_CreatedOnDate:
						case SearchDateFieldsEnum.R1_CreatedOnDate:
							singleCriteria = DOC_CREATED_ON_FILTER;
							break;

						case SearchDateFieldsEnum.DecidedOnDate:
							singleCriteria = DOC_DECIDED_ON_FILTER;
							break;

						case SearchDateFieldsEnum.ReleaseOnDate:
						case SearchDateFieldsEnum.R0_ReleaseOnDate:
						case SearchDateFieldsEnum.R1_ReleaseOnDate:
							singleCriteria = DOC_PUBLISH_DATE_FILTER;
							break;

						case SearchDateFieldsEnum.StartDate:
						case SearchDateFieldsEnum.R0_StartDate:
						case SearchDateFieldsEnum.R1_StartDate:
							singleCriteria = DOC_START_DATE_FILTER;
							break;

						case SearchDateFieldsEnum.EndDate:
							singleCriteria = DOC_END_DATE_FILTER;
							break;

						case SearchDateFieldsEnum.CloseOnDate:
							// Close date is expressed as a closed user status together with the
							// status date. The operator appended below therefore applies to
							// Doc.StatusDate, which comes last.
							singleCriteria = ConcatenateCriterias(
								DOC_USER_STATUS_FILTER + " = " + ((long)UserStatus.Closed).ToString(),
								DOC_STATUS_DATE_FILTER);
							break;

						case SearchDateFieldsEnum.DueDate:
							singleCriteria = DOC_DUE_DATE_FILTER;
							break;

						case SearchDateFieldsEnum.OriginalDueDate:
							singleCriteria = DOC_ORIGINAL_DUE_DATE_FILTER;
							break;

						case SearchDateFieldsEnum.StatusDate:
							singleCriteria = DOC_STATUS_DATE_FILTER;
							break;

						case SearchDateFieldsEnum.Modified:
						case SearchDateFieldsEnum.R0_Modified:
						case SearchDateFieldsEnum.R1_Modified:
							singleCriteria = DOC_MODIFIED_ON;
							break;

						case SearchDateFieldsEnum.NotificationDate:
							singleCriteria = DOC_SCHEDULED_TO;
							break;
					}

					SearchDateOperatorsEnum op = (SearchDateOperatorsEnum)int.Parse(dateCriteria.Operator);
					// When no values row is present, both bounds default to the current time.
					// Interval operators read an integer count, and all other operators read dates
					// in the invariant culture.
					DateTime start = DateTime.Now;
					DateTime end = DateTime.Now;
					int interval = 0;

					CSearchCriteriasDataSet.ValuesRow[] values = dateCriteria.GetValuesRows();
					if (values.Length > 0)
					{
						if (op == SearchDateOperatorsEnum.IntervalNegative || op == SearchDateOperatorsEnum.IntervalPositive)
						{
							interval = int.Parse(values[0].Value);
						}
						else
						{
							start = DateTime.Parse(values[0].Value, System.Globalization.CultureInfo.InvariantCulture);
							if (values.Length > 1)
							{
								end = DateTime.Parse(values[1].Value, System.Globalization.CultureInfo.InvariantCulture);
							}
						}
					}

					switch (op)
					{
						case SearchDateOperatorsEnum.Equals:
							// Equals covers the whole day, from 00:00 to 23:59. Less compares
							// against the start of the day and More against its end, so the given
							// day itself is excluded from both.
							singleCriteria += " Between " + FormatDate(start, false) + " And " + FormatDate(start, true);
							break;

						case SearchDateOperatorsEnum.Less:
							singleCriteria += " < " + FormatDate(start, false);
							break;

						case SearchDateOperatorsEnum.More:
							singleCriteria += " > " + FormatDate(start, true);
							break;

						case SearchDateOperatorsEnum.NotBeyond:
							// NotBeyond and NotBefore compare against the bare word Today, written
							// from the enum member's name, and not against a formatted date.
							singleCriteria += " < " + SearchDateOperatorsEnum.Today.ToString();
							break;

						case SearchDateOperatorsEnum.NotBefore:
							singleCriteria += " > " + SearchDateOperatorsEnum.Today.ToString();
							break;

						case SearchDateOperatorsEnum.Between:
							singleCriteria += " Between " + FormatDate(start, false) + " And " + FormatDate(end, true);
							break;

						case SearchDateOperatorsEnum.IntervalNegative:
						case SearchDateOperatorsEnum.IntervalPositive:
							// Interval operators write the operator name and the count. For
							// example, due date with a positive interval of 7 gives Doc.DueDate =
							// IntervalPositive 7.
							singleCriteria += string.Format(DATE_INTERVAL_FILTER, op, interval);
							break;

						default:
							// Any other operator is written as "= <operator name>", so the result
							// rests on how the query parser reads that name.
							singleCriteria += " = " + op.ToString();
							break;
					}

					returnString = ConcatenateCriterias(ConcatenationStringsEnum.And, returnString, singleCriteria);
				}

				return returnString;
			}

			/// <summary>
			/// Gets the string for the simple search criterias.
			/// </summary>
			/// <returns></returns>
			private string GetAdvancedSearchCriterias(SearchInformation searchInfo)
			{
				// Each criterion fills exactly one of the typed strings according to its
				// FieldDataType, and all of them are reset at the start of every pass. A data type
				// with no case adds nothing. Results are joined with And in collection order.
				if (!searchInfo.AdvancedSearchExists) return string.Empty;

				string booleanCriterias, dateCriterias, listCriterias, userCriterias, numericCriterias, stringCriterias, searchCriterias;
				booleanCriterias = dateCriterias = listCriterias = userCriterias = numericCriterias = stringCriterias = searchCriterias = string.Empty;
				string finalString = string.Empty;

				foreach (CriteriaInformation.ICriteriaInformation criteria in searchInfo.AdvancedSearchInfo.CriteriaCollection)
				{
					booleanCriterias = dateCriterias = listCriterias = userCriterias = numericCriterias = stringCriterias = searchCriterias = string.Empty;

					switch (criteria.FieldDataType)
					{
						case FieldDataTypeEnum.BooleanType:
							booleanCriterias = GetBooleanFieldCriteria(criteria as CriteriaInformation.BooleanCriteriaInformation);
							break;
						case FieldDataTypeEnum.DateType:
							dateCriterias = GetDateFieldCriteria(criteria as CriteriaInformation.DateCriteriaInformation);
							break;
						case FieldDataTypeEnum.NumericType:
							numericCriterias = GetNumericFieldCriteria(criteria as CriteriaInformation.NumericCriteriaInformation);
							break;
						case FieldDataTypeEnum.StringType:
							stringCriterias = GetStringFieldCriteria(criteria as CriteriaInformation.StringCriteriaInformation);
							break;
						case FieldDataTypeEnum.FixedListType:
						case FieldDataTypeEnum.EditableListType:
							listCriterias = GetListFieldCriteria(criteria as CriteriaInformation.ListCriteriaInformation);
							break;
						case FieldDataTypeEnum.UserType:
							userCriterias = GetUserFieldCriteria(criteria as CriteriaInformation.UserCriteriaInformation);
							break;
						case FieldDataTypeEnum.SearchType:
							searchCriterias = GetSearchFieldCriteria(criteria as CriteriaInformation.SearchCriteriaInformation);
							break;
					}

					finalString = ConcatenateCriterias(finalString, booleanCriterias, dateCriterias, listCriterias, userCriterias, numericCriterias, stringCriterias, searchCriterias);
				}

				return finalString;
			}

			/// <summary>
			/// Gets the string for the string field criteria.
			/// </summary>
			/// <param name="criInfo">The cri info.</param>
			/// <returns></returns>
			private string GetStringFieldCriteria(CriteriaInformation.StringCriteriaInformation criInfo)
			{
				// Escaping matches the simple search. Contains turns the \% marker back into % for
				// ABLIKE, while whole-word and starts-with keep \%. An operator without a case
				// returns an empty string, which the caller drops.
				string value = criInfo.CriteriaValue.Replace("'", "''").Replace("%", @"\%");

				string returnString = string.Empty;

				switch (criInfo.StringOperator.CurrentOperatorValue)
				{
					case OperatorInformation.StringOperatorInformation.StringOperatorTypesEnum.Contains:
						returnString = string.Format(SIMPLE_SEARCH_FORMAT, criInfo.CriteriaField, value.Replace(@"\%", "%"));
						break;
					case OperatorInformation.StringOperatorInformation.StringOperatorTypesEnum.ContainWholeWord:
						returnString = string.Format(MATCH_WHOLE_WORDS_FORMAT, criInfo.CriteriaField, value);
						break;
					case OperatorInformation.StringOperatorInformation.StringOperatorTypesEnum.StartsWith:
						returnString = string.Format(STARTS_WITH_FORMAT, criInfo.CriteriaField, value);
						break;
				}

				return returnString;
			}

			/// <summary>
			/// Gets the string for the boolean field criteria.
			/// </summary>
			/// <param name="criInfo">The cri info.</param>
			/// <returns></returns>
			private string GetBooleanFieldCriteria(CriteriaInformation.BooleanCriteriaInformation criInfo)
			{
				// Produces "field = value", with both taken verbatim from the criterion.
				return string.Format(
					BASIC_FILTER,
					criInfo.CriteriaField,
					criInfo.CriteriaValue);
			}

			/// <summary>
			/// Gets the string for the date field criteria.
			/// </summary>
			/// <param name="criInfo">The cri info.</param>
			/// <returns></returns>
			private string GetDateFieldCriteria(CriteriaInformation.DateCriteriaInformation criInfo)
			{
				string field = criInfo.CriteriaField;
				string conditionString = string.Empty;
				// A field that already contains "=" is a predicate, not a column. Adding And
				// Doc.StatusDate makes the date condition below apply to the status date.
				if (field.Contains("="))
				{
					field = ConcatenateCriterias(field, DOC_STATUS_DATE_FILTER);
				}

				SearchDateOperatorsEnum op = criInfo.DateOperator.CurrentOperatorValue;
				switch (op)
				{
					case SearchDateOperatorsEnum.Equals:
						// Unlike Less and More on the next lines, Equals spans the whole day. Less
						// and More compare with the date in SearchInformation.DateFormat without
						// adding a start or end hour. Between and the interval operators have no
						// case here and fall to the default.
						conditionString = " Between " + FormatDate(criInfo.DateValue, false) + " And " + FormatDate(criInfo.DateValue, true);
						break;

					case SearchDateOperatorsEnum.Less:
						conditionString = " < '" + criInfo.DateValue.ToString(SearchInformation.DateFormat) + "'";
						break;
					case SearchDateOperatorsEnum.More:
						conditionString = " > '" + criInfo.DateValue.ToString(SearchInformation.DateFormat) + "'";
						break;
					case SearchDateOperatorsEnum.NotBeyond:
						conditionString = " < " + SearchDateOperatorsEnum.Today.ToString();
						break;

					case SearchDateOperatorsEnum.NotBefore:
						conditionString = " > " + SearchDateOperatorsEnum.Today.ToString();
						break;

					default:
						conditionString = " = " + op.ToString();
						break;
				}

				return field + conditionString;
			}

			/// <summary>
			/// Gets the string for the numeric field criteria.
			/// </summary>
			/// <param name="criInfo">The cri info.</param>
			/// <returns></returns>
			private string GetNumericFieldCriteria(CriteriaInformation.NumericCriteriaInformation criInfo)
			{
				string returnString = string.Empty;

				// Each of the six operators maps to its SQL comparison on the raw numeric value.
				// An unmatched operator yields an empty string, which drops the criterion.
				switch (criInfo.NumericOperator.CurrentOperatorValue)
				{
					case OperatorInformation.NumericOperatorInformation.NumericOperatorTypesEnum.EqualsTo:
						returnString = criInfo.CriteriaField + " = " + criInfo.NumericValue.ToString();
						break;
					case OperatorInformation.NumericOperatorInformation.NumericOperatorTypesEnum.GreaterThan:
						returnString = criInfo.CriteriaField + " > " + criInfo.NumericValue.ToString();
						break;
					case OperatorInformation.NumericOperatorInformation.NumericOperatorTypesEnum.LowerThan:
						returnString = criInfo.CriteriaField + " < " + criInfo.NumericValue.ToString();
						break;
					case OperatorInformation.NumericOperatorInformation.NumericOperatorTypesEnum.GreaterThanOrEqualsTo:
						returnString = criInfo.CriteriaField + " >= " + criInfo.NumericValue.ToString();
						break;
					case OperatorInformation.NumericOperatorInformation.NumericOperatorTypesEnum.LowerThanOrEqualsTo:
						returnString = criInfo.CriteriaField + " <= " + criInfo.NumericValue.ToString();
						break;
					case OperatorInformation.NumericOperatorInformation.NumericOperatorTypesEnum.Different:
						returnString = criInfo.CriteriaField + " <> " + criInfo.NumericValue.ToString();
						break;
				}

				return returnString;
			}

			/// <summary>
			/// Gets the string for the list field criteria.
			/// </summary>
			/// <param name="criInfo">The cri info.</param>
			/// <returns></returns>
			private string GetListFieldCriteria(CriteriaInformation.ListCriteriaInformation criInfo)
			{
				string returnString = string.Empty;

				// For a fixed list, the IN list comes from CriteriaValue, and ListValues only has
				// to be non-empty. A fixed list with no values produces no criterion.
				if (criInfo.FieldDataType == FieldDataTypeEnum.FixedListType && criInfo.ListValues != null && criInfo.ListValues.Count > 0)
				{
					returnString = string.Format(
						BASIC_IN_FILTER,
						criInfo.CriteriaField,
						criInfo.CriteriaValue);
				}
				else if (criInfo.FieldDataType == FieldDataTypeEnum.EditableListType)
				{
					foreach (long listValue in criInfo.ListValues)
					{
						returnString = ConcatenateCriterias(
							ConcatenationStringsEnum.Or,
							returnString,
							string.Format(MATCH_WHOLE_WORDS_FORMAT, criInfo.CriteriaField, listValue.ToString())
						);

						// When there is more than one value, the string is wrapped again on every
						// pass, so the nesting grows. For example, values 4 and 9 give ((W4) Or
						// W9), where W is the containswholeword test.
						if (criInfo.ListValues.Count > 1)
						{
							returnString = "(" + returnString + ")";
						}
					}
				}

				return returnString;
			}

			/// <summary>
			/// Gets the string for the user field criteria.
			/// </summary>
			/// <param name="criInfo">The cri info.</param>
			/// <returns></returns>
			private string GetUserFieldCriteria(CriteriaInformation.UserCriteriaInformation criInfo)
			{
				string returnString = string.Empty;

				string[] users = null;
				string usersString = string.Empty;

				// With typed-in users, the comma list has its email entries swapped for principal
				// IDs. For any other operator, the criterion applies to the current account alone.
				if (criInfo.UserOperator.CurrentOperatorValue == OperatorInformation.UserOperatorInformation.UserOperatorTypesEnum.InputUsers)
				{
					users = criInfo.CriteriaValue.Split(',');

					users = SearchLogic.convertEmailsToIDs(users);

					usersString = string.Join(",", users); ;
				}
				else
				{
					usersString = CurrentAccountID.ToString();
					users = new string[] { usersString };
				}

				// Enum.IsDefined with a string argument checks member names, so CriteriaField must
				// name a SearchWhereUserInEnum member to take this path. Each match uses the next
				// recipient index, starting at 3.
				if (Enum.IsDefined(typeof(SearchWhereUserInEnum), criInfo.CriteriaField))
				{
					SearchWhereUserInEnum field = (SearchWhereUserInEnum)Enum.Parse(typeof(SearchWhereUserInEnum), criInfo.CriteriaField);
					returnString = FormatWhereUserInCriteria(usersString, new SearchWhereUserInEnum[] { field }, m_CurrentRecipientIndex++);
				}
				else if (criInfo.IsCustomField)
				{
					// Custom user fields are matched as whole words on each user, combined with Or
					// and wrapped in the same growing parentheses as editable lists.
					foreach (string user in users)
					{
						returnString = ConcatenateCriterias(
							ConcatenationStringsEnum.Or,
							returnString,
							string.Format(MATCH_WHOLE_WORDS_FORMAT, criInfo.CriteriaField, user)
						);

						if (users.Length > 1)
						{
							returnString = "(" + returnString + ")";
						}
					}
				}
				else
				{
					throw new InvalidCastException("Value is not a valid SearchWhereUserInEnum value and not a custom field");
				}

				return returnString;
			}

			/// <summary>
			/// Gets the string for the Search field criteria.
			/// </summary>
			/// <param name="criInfo">The cri info.</param>
			/// <returns></returns>
			private string GetSearchFieldCriteria(CriteriaInformation.SearchCriteriaInformation criInfo)
			{
				string returnString = string.Empty;

				OperatorInformation.SearchOperatorInformation.SearchOperatorTypesEnum currentOp = criInfo.SearchOperator.CurrentOperatorValue;
				if (currentOp == OperatorInformation.SearchOperatorInformation.SearchOperatorTypesEnum.IsInSearchResults)
				{
					// For example, field "Doc.Match" with SearchID 12 becomes Doc.ID IN
					// (SEARCHID12). The numeric part is the sub-search ID that CreateSubAbqlList
					// pairs with that search's ABQL. Any other operator throws
					// NotSupportedException.
					returnString = criInfo.CriteriaField.Replace(".Match", ".ID IN ") +
						string.Format("({0}{1})", "SEARCHID", criInfo.SearchID);
				}
				else
				{
					throw new NotSupportedException(criInfo.SearchOperator.CurrentOperatorValue.ToString());
				}

				return returnString;
			}

			#endregion

			#region StaticMethods

			/// <summary>
			/// Concatenates the criterias.
			/// </summary>
			/// <param name="criterias">The criterias.</param>
			/// <returns></returns>
			private static string ConcatenateCriterias(params string[] criterias)
			{
				return ConcatenateCriterias(ConcatenationStringsEnum.And, criterias);
			}

			/// <summary>
			/// Concatenates the criterias.
			/// </summary>
			/// <param name="concatString">The concat string.</param>
			/// <param name="criterias">The criterias.</param>
			/// <returns></returns>
			private static string ConcatenateCriterias(ConcatenationStringsEnum concatString, params string[] criterias)
			{
				// Empty entries are skipped, and the rest are joined with the enum member name
				// surrounded by spaces. For example, ("", "A", "", "B") with And gives "A And B",
				// and no non-empty entries give an empty string.
				string returnString = string.Empty;
				foreach (string criteria in criterias)
				{
					if (!criteria.Equals(string.Empty))
					{
						if (returnString.Equals(string.Empty))
						{
							returnString = criteria;
						}
						else
						{
							returnString = returnString + " " + concatString.ToString() + " " + criteria;
						}
					}
				}

				return returnString;
			}

			/// <summary>
			/// Converts an array of string values, to an array of long values.
			/// invalid int values in the convertion are ignored.
			/// </summary>
			/// <param name="stringValues"></param>
			/// <returns></returns>
			private static List<long> ConvertToLongArray(string[] stringValues)
			{
				// Entries that are not valid longs are dropped silently, so "3,x,5" yields [3, 5].
				List<long> longList = new List<long>();

				for (int i = 0; i < stringValues.Length; i++)
				{
					long currentValue = 0;
					bool result = long.TryParse(stringValues[i], out currentValue);
					if (result)
					{
						longList.Add(currentValue);
					}
				}

				return longList;
			}

			/// <summary>
			/// Converts an array of string values, to an array of principalID values.
			/// invalid int values in the convertion are ignored.
			/// </summary>
			/// <param name="stringValues"></param>
			/// <returns></returns>
			private static List<long> ConvertToPrincipalIDs(string[] stringValues)
			{
				// Numeric entries are kept as they are. Entries that look like emails are resolved
				// through PrincipalLogic.PrincipalByEmail. Anything else is dropped.
				List<long> longList = new List<long>();

				for (int i = 0; i < stringValues.Length; i++)
				{
					long currentValue = 0;
					bool result = long.TryParse(stringValues[i], out currentValue);
					if (result)
					{
						longList.Add(currentValue);
					}
					else if (Regex.IsMatch(stringValues[i], EmailRegexPattern))
					{
						Principal p = GlobalSettings.Logic.PrincipalLogic.PrincipalByEmail(stringValues[i], false);
						longList.Add(p.EntityID);
					}
				}

				return longList;
			}


			/// <summary>
			/// Converts an array of string values, to an array of WhereUserInEnum values.
			/// invalid values in the convertion are ignored.
			/// </summary>
			/// <param name="stringValues"></param>
			/// <returns></returns>
			private static List<SearchWhereUserInEnum> ConvertToWhereUserInList(string[] stringValues)
			{
				// The numbers are cast without a range check. A value that is not a member still
				// reaches the rights switch but matches no case there.
				List<long> longValues = ConvertToLongArray(stringValues);
				List<SearchWhereUserInEnum> whereUserInList = new List<SearchWhereUserInEnum>();

				foreach (long longValue in longValues)
				{
					whereUserInList.Add((SearchWhereUserInEnum)longValue);
				}

				return whereUserInList;
			}

			#endregion

			#region Format Methods

			/// <summary>
			/// Formats the date.
			/// </summary>
			/// <param name="date">The date.</param>
			/// <param name="dayEnd">if set to <c>true</c> [day end].</param>
			/// <returns></returns>
			private static string FormatDate(DateTime date, bool dayEnd)
			{
				// Wraps the date in quotes together with 00:00 or 23:59, for example '<date>
				// 23:59' when dayEnd is true.
				return string.Format(FULL_DATE_FORMAT, date.ToString(SearchInformation.DateFormat), dayEnd ? DAY_END_HOUR : DAY_START_HOUR);
			}

			#endregion

			#region Enums

			/// <summary>
			/// The member names are written literally into the query text as the joining keywords.
			/// </summary>
			private enum ConcatenationStringsEnum
			{
				And,
				Or
			}

			#endregion

			#region Const Strings

			private static readonly string FULL_DATE_FORMAT = "'{0} {1}'";
			private static readonly string DAY_START_HOUR = "00:00";
			private static readonly string DAY_END_HOUR = "23:59";

			private static readonly string DOC_TYPE_FILTER = "Doc.DocType = {0}";
			/// <summary>
			/// Each directive is "#" plus the ReservedWords.Directives member name with the
			/// argument in parentheses, for example #UserID(42).
			/// </summary>
			private static readonly string FOLDER_FILTER = "#" + ReservedWords.Directives.Folders.ToString() + "({0})";
			private static readonly string USER_ID_FILTER = "#" + ReservedWords.Directives.UserID.ToString() + "({0})";
			private static readonly string DELETED_DOCS_FILTER = "#" + ReservedWords.Directives.IncludeDeletedDocs.ToString() + "({0})";
			private static readonly string HIERARCHY_FILTER = "#" + ReservedWords.Directives.Employees.ToString() + "({0})";

			private static readonly string SIMPLE_SEARCH_FORMAT = @"dbo.ABLIKE({0}, N'{1}') > 0";
            private static readonly string SIMPLE_SEARCH_FORMAT_OLD = @"{0} like '%{1}%'";
			private static readonly string STARTS_WITH_FORMAT = "{0} like '{1}%'";
			private static readonly string MATCH_CASE_SQL_FORMAT = "dbo.likematchcase({0},'{1}') = 1";
			private static readonly string MATCH_WHOLE_WORDS_FORMAT = "dbo.containswholeword({0},'{1}') = 1";
			private static readonly string DOC_SUBJECT_FILTER = "Doc.Subject";
			private static readonly string DOC_ENTITY_ID_FILTER = "Doc.DocID = {0}";
			private static readonly string DOC_ACTIVITY_DESC_FILTER = "Doc.Activity.Description";
			private static readonly string DOC_ACTIVITY1_DESC_FILTER = "Doc.Activity.DescriptionSpecialHandling";
			private static readonly string DOC_DESC_FILTER = "Doc.DescriptionText";
			private static readonly string DOC_MINUTED_BY_FILTER = "Doc.MinutedBy";
			private static readonly string DOC_DECIDED_BY_FILTER = "Doc.DecidedBy";

			private static readonly string DOC_FROM_FILTER = "Doc.FromUser in ({0})";
			private static readonly string DOC_RECIPIENT_ACCESS_RIGHT_FILTER = "Doc.Recipient{0}.AccessRight in ({1})";
			private static readonly string DOC_RECIPIENT_ID_FILTER = "Doc.Recipient{0}.ID in ({1})";
			/// <summary>
			/// The doubled braces survive this first Format as {0}, which is later filled with the
			/// user list. The result is (Doc.CreatedByDelegate in (...) And Doc.CreatedBy &lt;&gt;
			/// Doc.CreatedByDelegate).
			/// </summary>
			private static readonly string DOC_CREATED_BY_DELEGATE_FILTER = string.Format("(Doc.CreatedByDelegate in ({{0}}) {0} Doc.CreatedBy <> Doc.CreatedByDelegate)", ConcatenationStringsEnum.And);



			private static readonly string DOC_STATUS_DATE_FILTER = "Doc.StatusDate";
			private static readonly string DOC_CREATED_ON_FILTER = "Doc.CreatedOn";
			private static readonly string DOC_PUBLISH_DATE_FILTER = "Doc.PublishedDate";
			private static readonly string DOC_START_DATE_FILTER = "Doc.StartDate";
            private static readonly string DOC_DECIDED_ON_FILTER = "Doc.DecidedOn";
			private static readonly string DOC_END_DATE_FILTER = "Doc.EndDate";
			private static readonly string DOC_STATUS_FILTER = "Doc.Status";
			private static readonly string DOC_USER_STATUS_FILTER = "Doc.UserStatus";
			private static readonly string DOC_DUE_DATE_FILTER = "Doc.DueDate";
			private static readonly string DOC_ORIGINAL_DUE_DATE_FILTER = "Doc.OriginalDueDate";
			private static readonly string DOC_MODIFIED_ON = "Doc.ModifiedOn";
			private static readonly string DOC_SCHEDULED_TO = "Doc.ScheduledTo";

			/// <summary>
			/// Starts with " = ", so it is appended directly after the date column by
			/// GetDateCriteria.
			/// </summary>
			private static readonly string DATE_INTERVAL_FILTER = " = {0} {1}";

			private static readonly string DOC_CUSTOMFIELD_FILTER = "Doc.F{0} = {1}";
			private static readonly string DOC_TEMPLATE_FILTER = "Doc.Template.ID";

			private static readonly string BASIC_FILTER = "{0} = {1}";
			private static readonly string BASIC_IN_FILTER = "{0} in ({1})";

			#endregion
		}

		#endregion

		#region Public Methods

		#region Search Execute

		/// <summary>
		/// Search search.
		/// </summary>
		/// <param name="accountID">The account ID.</param>
		/// <param name="searchCDS">The search CDS.</param>
		/// <param name="filterByUser"></param>
		/// <returns></returns>
		public EntityIDDataSet PerformSearch(long accountID, CSearchDataSet searchCDS, bool filterByUser, out string sql)
		{
			// Emails must become IDs before the formatter reads the dataset. ValidateHierarchy can
			// throw before anything is logged or run. The usage log records the stored Criterias
			// XML when a search row exists and falls back to the generated ABQL otherwise.
			ConvertEmailsToIDs(searchCDS);

			ABQLFormatter formatter = new ABQLFormatter(accountID);
			SearchInformation info = new SearchInformation(searchCDS);
			string query = formatter.ToABQL(info, filterByUser);

			List<KeyValuePair<long, string>> subAbqlList = CreateSubAbqlList(info);
			ValidateHierarchy(info);

			string criteria = (info != null && info.DataSource != null && info.DataSource.Search != null && info.DataSource.Search.Count > 0) ?
								info.DataSource.Search[0].Criterias : query;

			// An explicit feature code from the client is logged as given. Otherwise a search with
			// sub-searches logs SearchWithSubSearch, and any other search logs the code mapped
			// from its cross-data mode.
			if (searchCDS.FeatureCode == FeatureCode.Unknown)
			{
				if (subAbqlList.Count > 0)
				{
					FeatureLogic.Instance.LogFeatureUsage(FeatureCode.SearchWithSubSearch, info.SearchID, criteria);
				}
				else
				{
					FeatureLogic.Instance.LogFeatureUsage(GetFeatureCode(info.CrossData), info.SearchID, criteria);
				}
			}
			else
			{
				FeatureLogic.Instance.LogFeatureUsage(searchCDS.FeatureCode, searchCDS.FeatureDetails, criteria);
			}

			return PerformSearchAndCacheResults(accountID, searchCDS.Search[0].SearchID, query, info.CrossData, subAbqlList, out sql);
		}

		/// <summary>
		/// Search search.
		/// </summary>
		/// <param name="accountID">The account ID.</param>
		/// <param name="searchCDS">The search CDS.</param>
        /// <returns></returns>
		public EntityIDDataSet PerformSearch(long accountID, CSearchDataSet searchCDS)
        {
            string sql = "";
            // Delegates to the out-sql overload and discards the generated SQL.
            return PerformSearch(accountID, searchCDS, out sql);
        }

        /// <summary>
        /// Search search.
        /// </summary>
        /// <param name="accountID">The account ID.</param>
        /// <param name="searchCDS">The search CDS.</param>
        /// <returns></returns>
        public EntityIDDataSet PerformSearch(long accountID, CSearchDataSet searchCDS, out string sql)
		{
			ConvertEmailsToIDs(searchCDS);

			ABQLFormatter formatter = new ABQLFormatter(accountID);
			SearchInformation info = new SearchInformation(searchCDS);
			// Same sequence as the filterByUser overload, except that the one-argument ToABQL
			// always adds the user directives.
			string query = formatter.ToABQL(info);

			List<KeyValuePair<long, string>> subAbqlList = CreateSubAbqlList(info);
			ValidateHierarchy(info);

			string criteria = (info != null && info.DataSource != null && info.DataSource.Search != null && info.DataSource.Search.Count > 0) ?
								info.DataSource.Search[0].Criterias : query;

			if (searchCDS.FeatureCode == FeatureCode.Unknown)
			{
				if (subAbqlList.Count > 0)
				{
					FeatureLogic.Instance.LogFeatureUsage(FeatureCode.SearchWithSubSearch, info.SearchID, criteria);
				}
				else
				{
					FeatureLogic.Instance.LogFeatureUsage(GetFeatureCode(info.CrossData), info.SearchID, criteria);
				}
			}
			else
			{
				FeatureLogic.Instance.LogFeatureUsage(searchCDS.FeatureCode, searchCDS.FeatureDetails, criteria);
			}

			return PerformSearchAndCacheResults(accountID, searchCDS.Search[0].SearchID, query, info.CrossData, subAbqlList, out sql);
		}

		/// <summary>
		/// Search search.
		/// </summary>
		/// <param name="accountID">The account ID.</param>
		/// <param name="searchID">The search ID.</param>
		/// <param name="callback">The callback.</param>
		public void PerformSearch(long accountID, long searchID, ShowSearchResultsCallback callback)
		{
			PerformSearch(accountID, searchID);
		}

		/// <summary>
		/// Search search.
		/// </summary>
		/// <param name="accountID">The account ID.</param>
		/// <param name="searchID">The search ID.</param>
		/// <returns></returns>
		public EntityIDDataSet PerformSearch(long accountID, long searchID)
		{
			string sql = "";
			CSearchDataSet searchCDS = null;

			return PerformSearch(accountID, searchID, out searchCDS, out sql);
		}

		/// <summary>
		/// Performs the search.
		/// </summary>
		/// <param name="accountID">The account ID.</param>
		/// <param name="searchID">The search ID.</param>
		/// <param name="searchCDS">The search CDS.</param>
		/// <param name="sql">The SQL.</param>
		/// <returns></returns>
		public EntityIDDataSet PerformSearch(long accountID, long searchID, out CSearchDataSet searchCDS, out string sql)
		{
			// Throws LogicException with SearchNotFound when the search is missing. Lacking CanRun
			// also throws, before any query is built, and the search is then reloaded as a client
			// dataset. Usage is logged under the given searchID.
			Search search = GetValidSearch(searchID);

			if (!search.CanRun)
			{
				throw new LogicException(string.Format("Account {0} has no right on search {1} ({2})", accountID, search.EntityID, search.SearchName), ServerErrorCodes.NoRightOnObject);
			}

			searchCDS = DataUtil.GetClientSearchDataSet(Entity.CreateList<Search>(search))[0];
			ConvertEmailsToIDs(searchCDS);

			ABQLFormatter formatter = new ABQLFormatter(accountID);
			SearchInformation info = new SearchInformation(searchCDS);
			string query = formatter.ToABQL(info);

			List<KeyValuePair<long, string>> subAbqlList = CreateSubAbqlList(info);
			ValidateHierarchy(info);

			string criteria = (info != null && info.DataSource != null && info.DataSource.Search != null && info.DataSource.Search.Count > 0) ?
								info.DataSource.Search[0].Criterias : query;

			if (searchCDS.FeatureCode == FeatureCode.Unknown)
			{
				if (subAbqlList.Count > 0)
				{
					FeatureLogic.Instance.LogFeatureUsage(FeatureCode.SearchWithSubSearch, searchID, criteria);
				}
				else
				{
					FeatureLogic.Instance.LogFeatureUsage(GetFeatureCode(info.CrossData), searchID, criteria);
				}
			}
			else
			{
				FeatureLogic.Instance.LogFeatureUsage(searchCDS.FeatureCode, searchCDS.FeatureDetails, criteria);
			}

			return PerformSearchAndCacheResults(accountID, searchID, query, info.CrossData, subAbqlList, out sql);
		}

		/// <summary>
		/// Searches the thick.
		/// </summary>
		/// <param name="accountID">The account ID.</param>
		/// <param name="searchCDS">The search CDS.</param>
		/// <param name="filterByUser"></param>
		/// <returns></returns>
		public CDocDataSet PerformSearchThick(long accountID, CSearchDataSet searchCDS, bool filterByUser)
		{
			string sql = "";
			// Thick conversion here has no cap (-1), and the caller decides whether
			// hidden-from-delegate rules apply.
			EntityIDDataSet results = PerformSearch(accountID, searchCDS, filterByUser, out sql);

			return aggregateSearchResults(results, -1, filterByUser);
		}

		/// <summary>
		/// Searches the thick.
		/// </summary>
		/// <param name="accountID">The account ID.</param>
		/// <param name="searchCDS">The search CDS.</param>
		/// <returns></returns>
		public CDocDataSet PerformSearchThick(long accountID, CSearchDataSet searchCDS)
		{
            string sql = "";
            EntityIDDataSet results = PerformSearch(accountID, searchCDS, out sql);
			// Uncapped and with permissions applied, the same as AggregateSearchResults.
			return AggregateSearchResults(results);
		}

		/// <summary>
		/// Searches the thick.
		/// </summary>
		/// <param name="accountID">The account ID.</param>
		/// <param name="searchID">The search ID.</param>
		/// <returns></returns>
		public CDocDataSet PerformSearchThick(long accountID, long searchID)
		{
			EntityIDDataSet results = PerformSearch(accountID, searchID);
			return AggregateSearchResults(results);
		}

		/// <summary>
		/// Perform thick search, search with results result.
		/// </summary>
		/// <param name="accountID">The account ID.</param>
		/// <param name="cSearchDS">The C search DS.</param>
		/// <returns></returns>
		public CDocDataSet[] PerformSearchHeavy(long accountID, CSearchDataSet cSearchDS)
		{
			string sql = "";
			EntityIDDataSet results = PerformSearch(accountID, cSearchDS,out sql);
			// Every hit is converted to its own CDocDataSet, with no conversion cap.
			return SearchResultsToArray(accountID, cSearchDS.Search[0].SearchID, results);
		}

		/// <summary>
		/// Perform thick search, search with results result.
		/// </summary>
		/// <param name="accountID">The account ID.</param>
		/// <param name="searchID">The search ID.</param>
		/// <returns></returns>
		public CDocDataSet[] PerformSearchHeavy(long accountID, long searchID)
		{
			EntityIDDataSet results = PerformSearch(accountID, searchID);
			return SearchResultsToArray(accountID, searchID, results);
		}

		/// <summary>
		/// Aggregates the search results.
		/// </summary>
		/// <param name="results">The results.</param>
		/// <returns></returns>
		public CDocDataSet AggregateSearchResults(EntityIDDataSet results)
		{
			return aggregateSearchResults(results, -1, true);
		}

		private CDocDataSet aggregateSearchResults(EntityIDDataSet results, long maxConvertions, bool applyPermissions)
		{
			// With -1, every result document is loaded. Otherwise only the first maxConvertions
			// IDs are loaded, and rows past them find no document and add nothing. Rows are
			// visited in result order, and the method returns null when results is null.
			CDocDataSet cDocDS = null;
			Doc doc = null;
			long count = 0;

			if (results != null)
			{
				List<Doc> docs;
				if (maxConvertions == -1)
				{
					docs = DocCache.GetDocs(results);
				}
				else
				{
					List<long> docIDs = new List<long>();
					for (int i = 0; i < results.IDS.Rows.Count && i < maxConvertions; i++)
					{
						docIDs.Add((long)results.IDS.Rows[i][results.IDS.EntityIDColumn]);
					}
					docs = DocCache.GetDocs(docIDs.ToArray());
				}

				cDocDS = new CDocDataSet();
				// The extra column is added before any rows, so that each document row can store
				// whether the document is a quick doc.
				cDocDS.Docs.Columns.Add("IsQuickDoc", typeof(bool));

				foreach (EntityIDDataSet.IDSRow resultID in results.IDS)
				{
					doc = docs.Find(delegate(Doc x) { return x.EntityID == resultID.EntityID; });
					count++;

					if (doc != null)
					{
						// When permissions apply, documents hidden from the current delegate or
						// from the current recipient delegate are skipped. Frontier callers pass
						// false so these documents stay visible.
						if (!applyPermissions || (!doc.HideFromCurrentDelegate && !doc.HideFromCurrentRecipientDelegate))
						{
							// count increases for every result row, including skipped ones, so the
							// cap is measured in result positions and not in added documents.
							if (maxConvertions != -1 && count > maxConvertions) { break; }
							
							DataUtil.AddDocDetails(doc, cDocDS, false , false);
							cDocDS.Docs[cDocDS.Docs.Count - 1]["IsQuickDoc"] = doc.IsQuickDoc();
							DataUtil.PopulateUsers(cDocDS.Users);
						}
					}
				}
			}

			return cDocDS;
		}

		/// <summary>
		/// Searches the results to array.
		/// </summary>
		/// <param name="results">The results.</param>
		/// <returns></returns>
		public CDocDataSet[] SearchResultsToArray(long accountID, long searchID, EntityIDDataSet results)
		{
			return SearchResultsToArray(accountID, searchID, results, -1);
		}

		private CDocDataSet[] SearchResultsToArray(long accountID, long searchID, EntityIDDataSet results, long maxConvertions)
		{
			// A positive ID names a search, and a negative ID names a report whose ID is the
			// negation, so -15 loads report 15. Zero loads neither, and cross-data then stays
			// false.
			Search search = searchID > 0 ? SearchCache.GetSearch(searchID) : null;
			Report report = searchID < 0 ? ReportCache.GetReport(-searchID) : null;
			CDocDataSet[] returnValue = null;
			CDocDataSet tmpCDocDS;
			List<Doc> docs;
			Doc doc;
			int resultIndex = 0;

			if (results != null)
			{
				if (maxConvertions == -1)
				{
					docs = DocCache.GetDocs(results);
				}
				else
				{
					List<long> docIDs = new List<long>();
					for (int i = 0; i < results.IDS.Rows.Count && i < maxConvertions; i++)
					{
						docIDs.Add((long)results.IDS.Rows[i][results.IDS.EntityIDColumn]);
					}
					docs = DocCache.GetDocs(docIDs.ToArray());
				}

				// The array is sized for every hit and is trimmed at the end to the number
				// actually converted.
				returnValue = new CDocDataSet[results.IDS.Rows.Count];
                bool isActivitiesLocaleApply = false, isActivitiesLocaleGrouped = false;
                // The activity count and the two locale flags are worked out only for reports. For
                // searches the count is -1.
                int activitiesCount = report == null ? -1 : GetActivitiesCount(report, out isActivitiesLocaleApply, out isActivitiesLocaleGrouped);

				foreach (EntityIDDataSet.IDSRow idRow in results.IDS)
				{
					doc = docs.Find(delegate(Doc x) { return x.EntityID == idRow.EntityID; });

					if (doc != null)
					{
						bool crossData = false;

						if (search != null)
						{
							// Cross-data mode also requires the run right. Without it, the
							// conversion filters user activities.
							crossData = search.CanRun && search.CrossData == CrossDataSearch.Frontier;
						}
						else if (report != null)
						{
							crossData = report.CanRun && report.Criterias.Contains(crossDataString);
						}

						ClientDataSetOptions options = crossData ? ClientDataSetOptions.Default : ClientDataSetOptions.FilterUserActivities;

						// The report setting is read again for every document, and only when it is
						// false are user activities formatted.
						bool IgnoreUserOnUserActivities = GlobalSettings.ServerSettings["SelraNia.Report"]
						.AsBool("IgnoreUserOnUserActivities", false);
						if (!IgnoreUserOnUserActivities)
						{
							options |= ClientDataSetOptions.FormatUserActivities;
						}

						if (isActivitiesLocaleApply)
						{
							options |= ClientDataSetOptions.UserActivitiesOnly;
						}

						if (isActivitiesLocaleGrouped)
						{
							options |= ClientDataSetOptions.EnsureUserActivities;
						}

						tmpCDocDS = DataUtil.ConvertToClientDocDataSet(doc, options, -1, activitiesCount);

						if (tmpCDocDS == null)
						{
							// A failed conversion is logged with the document and account IDs and
							// then skipped, which leaves no gap in the array.
							Log.GetLog().Warn("DataUtil.ConvertToClientDocDataSet returned null (" +
								"document #" + idRow.EntityID + ", " +
								"account #" + accountID + ").");
							continue;
						}
						returnValue[resultIndex++] = tmpCDocDS;

						if (maxConvertions != -1 && resultIndex > maxConvertions) { break; }
					}
				}

				if (resultIndex < returnValue.Length) Array.Resize(ref returnValue, resultIndex);
			}

			return returnValue;
		}
		#endregion

		#region Archive Methods

		public EntityIDDataSet PerformSearchArchive(CSearchDataSet searchCDS, string sql)
		{
			EntityIDDataSet ArchiveResults = new EntityIDDataSet();

			// Archive results are looked up only when the ArchiveEnabled server setting is true
			// and the search's folder filter contains folder ID 101. In that case the already
			// generated SQL is rewritten to archive tables and run. Otherwise an empty dataset is
			// returned.
			bool ArchiveEnabled = Data.Dashboard.SettingsModal.Modal.GetServerSettings("ArchiveEnabled", false);
			if(ArchiveEnabled && searchCDS.FolderFilter.FindByFolderID(101) != null)
			{
				string archiveSql = SelraNia.Server.Archive.ArchiveLogic.Modal.ReplaceTablesInSQLToArchive(sql);

				ArchiveResults = Data.SearchCommands.PerformSearch(archiveSql);
			}

			return ArchiveResults;
		}
		#endregion

		#region cDocDS return methods

		/// <summary>
		/// Search search and convert up to 50 results to cDocDS.
		/// </summary>
		/// <param name="accountID">The account ID.</param>
		/// <param name="searchCDS">The search CDS.</param>
		/// <param name="docCDS">The c doc DS.</param>
		/// <returns></returns>
		public EntityIDDataSet PerformSearch(long accountID, CSearchDataSet searchCDS, out CDocDataSet docCDS)
		{
			string sql = "";
			EntityIDDataSet results = PerformSearch(accountID, searchCDS, out sql);

			// Frontier cross-data searches skip the delegate-hiding rules during aggregation, and
			// all other modes apply them.
			bool applyPermissions = !(searchCDS.SafeCrossData == CrossDataSearch.Frontier);
			
			EntityIDDataSet archiveResults = PerformSearchArchive(searchCDS, sql);
			// The archive hits are merged into the main results before conversion, so they count
			// toward the thick cap and appear in the returned IDs.
			results.Merge(archiveResults);
			
			docCDS = aggregateSearchResults(results, maxThickConvertions, applyPermissions);

			return results;
		}

		/// <summary>
		/// Search search and convert up to 50 results to cDocDS.
		/// </summary>
		/// <param name="accountID">The account ID.</param>
		/// <param name="searchID">The search ID.</param>
		/// <param name="docCDS">The c doc DS.</param>
		/// <returns></returns>
		public EntityIDDataSet PerformSearch(long accountID, long searchID, out CDocDataSet docCDS)
		{
			string sql = "";
			CSearchDataSet searchCDS = null;
			
			EntityIDDataSet results = PerformSearch(accountID, searchID, out searchCDS, out sql);
			// The cross-data mode comes from SearchCache for the stored search, not from the
			// dataset loaded by the call above.
			bool applyPermissions = !(SearchCache.GetSearch(searchID).CrossData == CrossDataSearch.Frontier);

			EntityIDDataSet archiveResults = PerformSearchArchive(searchCDS, sql);
			results.Merge(archiveResults);
			docCDS = aggregateSearchResults(results, maxThickConvertions, applyPermissions);
			return results;
		}

		/// <summary>
		/// Search search and convert up to 10 results to cDocDSArr.
		/// </summary>
		/// <param name="accountID">The account ID.</param>
		/// <param name="cSearchDS">The C search DS.</param>
		/// <param name="cDocDS">The c doc DS.</param>
		/// <returns></returns>
		public EntityIDDataSet PerformSearchHeavyFast(long accountID, CSearchDataSet cSearchDS, out CDocDataSet[] cDocDS)
		{
			string sql = "";
			EntityIDDataSet results = PerformSearch(accountID, cSearchDS, out sql);

			EntityIDDataSet archiveResults = PerformSearchArchive(cSearchDS, sql);
			results.Merge(archiveResults);
			// The merged results are converted per document, up to the heavy limit.
			cDocDS = SearchResultsToArray(accountID, cSearchDS.Search[0].SearchID, results, maxHeavyConvertions);
			return results;
		}

		/// <summary>
		/// Search search and convert up to 10 results to cDocDSArr.
		/// </summary>
		/// <param name="accountID">The account ID.</param>
		/// <param name="searchID">The search ID.</param>
		/// <param name="cDocDS">The c doc DS.</param>
		/// <returns></returns>
		public EntityIDDataSet PerformSearchHeavyFast(long accountID, long searchID, out CDocDataSet[] cDocDS)
		{
			EntityIDDataSet results = PerformSearch(accountID, searchID);
			// This overload converts only the main search hits and performs no archive lookup.
			cDocDS = SearchResultsToArray(accountID, searchID, results, maxHeavyConvertions);
			return results;
		}

		#endregion

		#region Folders Methods

		/// <summary>
		/// Creates a new search from the given dataset.
		/// </summary>
		/// <param name="accountID">The account ID.</param>
		/// <param name="searchCDS">The search CDS.</param>
		/// <param name="addToFavorites">if set to <c>true</c> [add to favorites].</param>
		/// <returns></returns>
		public CSearchDataSet CreateSearch(long accountID, CSearchDataSet searchCDS, bool addToFavorites)
		{
			// Admin access is checked first. The exit-point modules then run in load order and may
			// replace searchCDS by reference. A module that throws is reported and skipped, so the
			// remaining modules still run. The total time of all modules is traced afterwards.
			CheckAccess(accountID, OperationCode.Admin);

			Stopwatch sw = new Stopwatch();
			IList<IExitPointModule<IEntityEvents>> exitPoints = ExitPointsManager.Instance.LoadModules<IEntityEvents>();
			ExitPointContext exitPointContext = CreateExitPointContext();

			sw.Start();

			foreach (IExitPointModule<IEntityEvents> module in exitPoints)
			{
				IExitPointResult<DataSet> result;

				try
				{
					result = module.Instance.BeforeSearchEvent(exitPointContext, EntityEvent.Create, ref searchCDS);
				}
				catch (Exception ex)
				{
					HadleExitPointError<IEntityEvents>(module, ex);
					continue;
				}

				HandleExitPointResult<IEntityEvents>(module, EntityEvent.Create, result);
			}

			sw.Stop();

			TraceExitPointTiming<IEntityEvents>(exitPoints, EntityEvent.Create, sw.ElapsedMilliseconds);

			// Resolve users so we actually return the user ID and not the email,
			// otherwise we return back to the client a non valid row in the users
			// table.
			DataUtil.ResolveUsers(searchCDS, searchCDS.Principals, searchCDS.Principals.PrincipalIDColumn, searchCDS.Principals.EmailColumn, searchCDS.Principals.PrincipalNameColumn);
			// Principals are resolved and emails converted before the rights split and the
			// Criterias read, so the stored search holds IDs.
			ConvertEmailsToIDs(searchCDS);
			
			List<long> adminUserList, regularUserList;
			getUsersFromRightsTable(searchCDS, out adminUserList, out regularUserList);

			CreateSearchStruct search = new CreateSearchStruct();
			search.AddToFavorites = addToFavorites;
			search.AdminUsers = adminUserList.ToArray();
			search.Criteria = searchCDS.Search[0].Criterias;
			search.Name = searchCDS.Search[0].Name;
			search.OwnerID = searchCDS.Search[0].OwnerID;
			search.CrossData = searchCDS.SafeCrossData;
			search.RegularUsers = regularUserList.ToArray();
			search.SearchType = (SearchType)searchCDS.Search[0].SearchType;
			search.UserDirectives =
				GetFoldersDirective(searchCDS) +
				GetEmployeesDirective(searchCDS);

			// GetFoldersDirective returns null when there are no folders, and concatenating null
			// with a string yields an empty string. A search with neither folders nor employees
			// therefore gets the default #Folders=100 directive.
			search.UserDirectives += string.IsNullOrEmpty(search.UserDirectives) ? "#Folders=100" : string.Empty;

			long searchID = 0;
			try
			{
				searchID = Data.SearchCommands.CreateSearch(search);
			}
			catch (SqlException ex)
			{
				if (ex.Number == 50001)
				{
					// Duplicate entry
					throw new LogicException(string.Format(SelraNia.Shared.Resources.Messages.Errors.ErrorSearchDuplicateName, search.Name), ServerErrorCodes.EntityWithIdenticalNameexists);
				}
				// A bare throw rethrows every other SQL error with its original stack trace.
				throw;
			}

			// Sub-search links need the new search ID, so they are stored only after creation. A
			// circular reference raises a LogicException from SetSubSearches.
			bool containsSubSearch = SetSubSearches(searchID, searchCDS);

			if (containsSubSearch)
			{
				FeatureLogic.Instance.LogFeatureUsage(FeatureCode.CreateSeachWithSubSearch, searchID, search.Criteria);
			}
			else
			{
				FeatureLogic.Instance.LogFeatureUsage(FeatureCode.CreateSeachWithoutSubSearch, searchID, search.Criteria);
			}
			return DataUtil.GetClientSearchDataSet(SearchCache.GetSearches(new long[] { searchID }, true))[0];
		}

		/// <summary>
		/// Updates the searches.
		/// </summary>
		/// <param name="accountID">The account ID.</param>
		/// <param name="searchDataSets">The search data sets.</param>
		/// <returns></returns>
		public CSearchDataSet[] UpdateSearches(long accountID, CSearchDataSet[] searchDataSets)
		{
			// All exit points run for every dataset before any dataset is saved. Each dataset is
			// then handled according to the RowState of its first Search row: added, deleted, or
			// treated as an update.
			CheckAccess(accountID, OperationCode.Admin);

			List<CSearchDataSet> modifiedCDS = new List<CSearchDataSet>();

			Stopwatch sw = new Stopwatch();
			IList<IExitPointModule<IEntityEvents>> exitPoints = ExitPointsManager.Instance.LoadModules<IEntityEvents>();
			ExitPointContext exitPointContext = CreateExitPointContext();

			sw.Start();

			for (int i = 0; i < searchDataSets.Length; i++)
			{
				foreach (IExitPointModule<IEntityEvents> module in exitPoints)
				{
					IExitPointResult<DataSet> result;

					try
					{
						result = module.Instance.BeforeSearchEvent(exitPointContext, EntityEvent.Update, ref searchDataSets[i]);
					}
					catch (Exception ex)
					{
						HadleExitPointError<IEntityEvents>(module, ex);
						continue;
					}

					HandleExitPointResult<IEntityEvents>(module, EntityEvent.Update, result);
				}
			}

			sw.Stop();

			TraceExitPointTiming<IEntityEvents>(exitPoints, EntityEvent.Update, sw.ElapsedMilliseconds);

			foreach (CSearchDataSet searchCDS in searchDataSets)
			{
			
				if (searchCDS.Search[0].RowState == DataRowState.Added)
				{
					// New rows go through CreateSearch, which checks access and runs the Create
					// exit points again and always adds the search to favorites.
					modifiedCDS.Add(CreateSearch(accountID, searchCDS, true));
				}
				else if (searchCDS.Search[0].RowState == DataRowState.Deleted)
				{
					// A deleted row's current values cannot be read, so the ID is taken from the
					// Original version.
					DeleteSearches(accountID, new long[] { (long)searchCDS.Search[0][searchCDS.Search.SearchIDColumn, DataRowVersion.Original] });
				}
				else
				{
					Search search = SearchCache.GetSearch(searchCDS.Search[0].SearchID);
					// The timestamp check runs before details, users and directives are written in
					// that order, and a stale timestamp stops the update of this search.
					ValidateTimestampForUpdate(search, searchCDS.Search[0].TStamp);
					updateSearchDetails(accountID, searchCDS);
					updateSearchUsers(accountID, searchCDS);
					updateDirectives(accountID, searchCDS);

					modifiedCDS.Add(DataUtil.GetClientSearchDataSet(SearchCache.GetSearches(new long[] { searchCDS.Search[0].SearchID }, true))[0]);
				}
			}

			return modifiedCDS.ToArray();
		}

		/// <summary>
		/// Sets the search details.
		/// </summary>
		/// <param name="accountID">The account ID.</param>
		/// <param name="search">The search.</param>
		/// <returns></returns>
		public CSearchDataSet SetSearchDetails(long accountID, SearchDetailsStruct search)
		{
			// Writes the details and then rereads the search from the cache so that the returned
			// dataset reflects the stored state.
			Data.SearchCommands.SetSearchDetails(search);
			return DataUtil.GetClientSearchDataSet(SearchCache.GetSearches(new long[] { search.SearchID }, true))[0];
		}

		/// <summary>
		/// Sets the search rights.
		/// </summary>
		/// <param name="accountID">The account ID.</param>
		/// <param name="searchID">The search ID.</param>
		/// <param name="regularUsers">The regular users.</param>
		/// <param name="adminUsers">The admin users.</param>
		/// <returns></returns>
		public CSearchDataSet SetSearchRights(long accountID, long searchID, long[] regularUsers, long[] adminUsers)
		{
			Data.SearchCommands.SetSearchRights(searchID, regularUsers, adminUsers);
			return DataUtil.GetClientSearchDataSet(SearchCache.GetSearches(new long[] { searchID }, true))[0];
		}

		/// <summary>
		/// Sets the user directives.
		/// </summary>
		/// <param name="accountID">The account ID.</param>
		/// <param name="searchID">The search ID.</param>
		/// <param name="userDirectives">The user directives.</param>
		/// <returns></returns>
		public CSearchDataSet SetUserDirectives(long accountID, long searchID, string userDirectives)
		{
			Data.SearchCommands.SetUserDirectives(searchID, accountID, userDirectives);
			return DataUtil.GetClientSearchDataSet(SearchCache.GetSearches(new long[] { searchID }, true))[0];
		}

		/// <summary>
		/// Deletes the searches.
		/// </summary>
		/// <param name="accountID">The account ID.</param>
		/// <param name="searchIDs">The search I ds.</param>
		public void DeleteSearches(long accountID, long[] searchIDs)
		{
			// Every ID is checked for edit rights before anything is deleted. One search without
			// the right throws and leaves all of them in place. Sub-search links are then cleared
			// before the searches are removed.
			foreach (long searchID in searchIDs)
			{
				Search search = SearchCache.GetSearch(searchID);
				if (!search.CanEdit)
				{
					throw new Exception("User has insufficient rights to delete search with ID " + searchID);
				}
			}

			Array.ForEach(searchIDs, delegate(long x) { RemoveSubSearches(x); });
			Data.SearchCommands.DeleteSearches(searchIDs);
		}

		/// <summary>
		/// Adds to favorites.
		/// </summary>
		/// <param name="accountID">The account ID.</param>
		/// <param name="searchIDs">The search I ds.</param>
		public void AddToFavorites(long accountID, long[] searchIDs)
		{
			Data.SearchCommands.AddToFavorites(accountID, searchIDs);
		}

		/// <summary>
		/// Removes from favorites.
		/// </summary>
		/// <param name="accountID">The account ID.</param>
		/// <param name="searchIDs">The search I ds.</param>
		public void RemoveFromFavorites(long accountID, long[] searchIDs)
		{
			Data.SearchCommands.RemoveFromFavorites(accountID, searchIDs);
		}

		/// <summary>
		/// Gets the available searches.
		/// </summary>
		/// <param name="accountID">The account ID.</param>
		/// <param name="accessRights">The access rights.</param>
		/// <returns></returns>
		public EntityIDDataSet GetAvailableSearches(long accountID, SearchAccessRight[] accessRights)
		{
			if (accessRights == null)
			{
				// A null rights filter means searches where the account has admin or edit rights.
				accessRights = new SearchAccessRight[] { SearchAccessRight.AdminRight, SearchAccessRight.EditRight };
			}

			Principal account = PrincipalCache.GetPrincipal(accountID);
			// Groups containing the account are passed along, so rights granted through group
			// membership also count.
			long[] containingGroups = account.GetContainingGroups(true, false);

			return Data.SearchCommands.GetAvailableSearches(accountID, containingGroups, accessRights);
		}

		/// <summary>
		/// Gets all available searches.
		/// </summary>
		/// <param name="accountID">The account ID.</param>
		/// <returns></returns>
		public CEntityList GetAllAvailableSearches(long accountID)
		{
			List<Search> searches = SearchCache.GetSearches(GetAvailableSearches(accountID, null));

			EntityNameDataSet favorites = GetFavoriteSearches(accountID);

			// Create list of owner IDs so we do only 1 call
			ArrayList idList = new ArrayList();
			foreach (Search search in searches)
			{
				if (!idList.Contains(search.OwnerID))
				{
					idList.Add(search.OwnerID);
				}
			}
			long[] ownerIDs = new long[idList.Count];
			idList.CopyTo(ownerIDs);

			List<Principal> owners = PrincipalCache.GetPrincipals(ownerIDs);

			CEntityList returnValue = new CEntityList();
			Principal owner;
			SearchAccessRight accessRight;

			foreach (Search search in searches)
			{
				owner = owners.Find(delegate(Principal x) { return x.EntityID == search.OwnerID; });
				// The flag columns are derived from the nested right. Three of them require admin,
				// and one accepts admin or edit. The right's numeric value is also stored.
				accessRight = search.NestedRight(accountID, true);

				returnValue.List.AddListRow(
					search.EntityID,
					search.Timestamp,
					search.SearchName,
					owner.PrincipalName,
					owner.PrincipalType == PrincipalTypeEnum.Group,
					favorites.List.FindByEntityID(search.EntityID) != null,
					accessRight == SearchAccessRight.AdminRight,
					accessRight == SearchAccessRight.AdminRight,
					accessRight == SearchAccessRight.AdminRight ||
					accessRight == SearchAccessRight.EditRight,
					accessRight == SearchAccessRight.AdminRight,
					(int)accessRight,
					0,
					true);
			}

			return returnValue;
		}

		/// <summary>
		/// Gets the favorite searches.
		/// </summary>
		/// <param name="accountID">The account ID.</param>
		/// <returns></returns>
		public EntityNameDataSet GetFavoriteSearches(long accountID)
		{
			return Data.SearchCommands.GetFavoriteSearches(accountID);
		}

		/// <summary>
		/// Gets the searches.
		/// </summary>
		/// <param name="accountID">The account ID.</param>
		/// <param name="ids">The ids.</param>
		/// <returns></returns>
		public CSearchDataSet[] GetSearchesByDataSet(long accountID, EntityIDDataSet ids)
		{
			// Searches the account has no nested right on are filtered out, and only the remaining
			// ones are converted.
			List<Search> searches = SearchCache.GetSearches(ids);
			List<long> validSearches = new List<long>(searches.Count);

			foreach (Search search in searches)
			{
				if (search.NestedRight(accountID, true) != SearchAccessRight.NoRight)
				{
					validSearches.Add(search.EntityID);
				}
			}

			return DataUtil.GetClientSearchDataSet(SearchCache.GetSearches(validSearches.ToArray()));
		}

		/// <summary>
		/// Gets the name of the account according to the accountID and returns a searches dataset
		/// </summary>
		/// <param name="accountID">The account ID.</param>
		/// <returns>a dataset with the searches of the user</returns>
		public CSearchDataSet[] GetSearchesByIDs(long accountID, long[] searchIDs)
		{
			// Same rights filter as GetSearchesByDataSet, applied to an ID array.
			List<Search> searches = SearchCache.GetSearches(searchIDs);
			List<long> validSearches = new List<long>(searches.Count);

			foreach (Search search in searches)
			{
				if (search.NestedRight(accountID, true) != SearchAccessRight.NoRight)
				{
					validSearches.Add(search.EntityID);
				}
			}

			return DataUtil.GetClientSearchDataSet(SearchCache.GetSearches(validSearches.ToArray()));
		}
		
		public bool IsCrossDataSearchResult(long accountID, long docID)
		{
			List<long> ignoreList;
			// Cached Frontier results are checked first. The out list names searches already
			// checked, which the fallback then skips while it runs the rest one by one.
			return CrossDataSearchResult.Instance.ContainsItem(accountID, docID, out ignoreList) ||
					/*this is for optimization purposes. I know that the doc IS present in crossdata, but it will never find it because*/
					/*the result is not cached, thus, we verify if the doc is in each CrossData search, ignoring the ones we already know are not valid*/
					IsSearchResult(accountID, docID, CrossDataSearch.Frontier, ignoreList);
		}
		#endregion

		#endregion

		#region Private methods
		private AccessRightsDataSet getStrongRights(long[] searchIDs)
		{
			return Data.SearchCommands.GetStrongRights(searchIDs);
		}
		
		private void updateDirectives(long accountID, CSearchDataSet ds)
		{
			// Directives are rewritten only when the folder or hierarchy table has pending
			// changes. An empty result falls back to #Folders=100.
			string defaultFolders = "#Folders=100";
			if (ds.FolderFilter.GetChanges() != null || ds.HierarchyFilter.GetChanges() != null)
			{
				string directives = GetFoldersDirective(ds) + GetEmployeesDirective(ds);
				SetUserDirectives(accountID, ds.Search[0].SearchID, String.IsNullOrEmpty(directives) ? defaultFolders : directives);
			}
		}

		private void updateSearchUsers(long accountID, CSearchDataSet ds)
		{
			// Resolve users so we actually return the user ID and not the email,
			// otherwise we return back to the client a non valid row in the users
			// table.
			DataUtil.ResolveUsers(ds, ds.Principals, ds.Principals.PrincipalIDColumn, ds.Principals.EmailColumn, ds.Principals.PrincipalNameColumn);

			List<long> adminUserList, regularUserList;
			getUsersFromRightsTable(ds, out adminUserList, out regularUserList);
			SetSearchRights(accountID, ds.Search[0].SearchID, regularUserList.ToArray(), adminUserList.ToArray());
		}

		private void updateSearchDetails(long accountID, CSearchDataSet ds)
		{
			// Details are written only when the Search row itself was modified. When SafeCrossData
			// cannot be read, the mode falls back to None. Sub-search links are rewritten from the
			// criteria each time.
			if (ds.Search[0].RowState == DataRowState.Modified)
			{
				ConvertEmailsToIDs(ds);
				SearchDetailsStruct searchDetails = new SearchDetailsStruct();
				searchDetails.Criteria = ds.Search[0].Criterias;
				searchDetails.Name = ds.Search[0].Name;
				searchDetails.OwnerID = ds.Search[0].OwnerID;

				try
				{
					searchDetails.CrossData = ds.SafeCrossData;
				}
				catch
				{
					searchDetails.CrossData = CrossDataSearch.None;
				}

				searchDetails.SearchID = ds.Search[0].SearchID;
				searchDetails.SearchType = (SearchType)ds.Search[0].SearchType;
				SetSearchDetails(accountID, searchDetails);

				SetSubSearches(searchDetails.SearchID, ds);
			}
		}

		private string GetFoldersDirective(CSearchDataSet ds)
		{
			// A CurrentRows view leaves out deleted rows. For example, folders 3 and 8 give
			// #Folders=3,8, and having none returns null.
			DataView resultNotDeletedFolders = new DataView(ds.FolderFilter, string.Empty, string.Empty, DataViewRowState.CurrentRows);

			if (resultNotDeletedFolders.Count == 0)
			{
				return null;
			}

			StringBuilder sb = new StringBuilder("#Folders=");
			sb.Append(((CSearchDataSet.FolderFilterRow)resultNotDeletedFolders[0].Row).FolderID.ToString());

			for (int i = 1; i < resultNotDeletedFolders.Count; i++)
			{
				sb.Append(",").Append(((CSearchDataSet.FolderFilterRow)resultNotDeletedFolders[i].Row).FolderID.ToString());
			}

			return sb.ToString();
		}

		private string GetEmployeesDirective(CSearchDataSet ds)
		{
			// Deleted rows are skipped. For example, principals 11 and 12 give #Employees=11,12
			// using the directive name, and an empty table gives an empty string.
			StringBuilder sb = new StringBuilder();
			if (ds.HierarchyFilter != null)
			{
				foreach (CSearchDataSet.HierarchyFilterRow row in ds.HierarchyFilter)
				{
					if (row.RowState != DataRowState.Deleted)
					{
						sb.Append(row.PrincipalID).Append(",");
					}
				}

				if (sb.Length > 0)
				{
					sb.Insert(0, string.Format("#{0}=", ReservedWords.Directives.Employees));
					sb.Length -= 1; // ","
				}
			}

			return sb.ToString();
		}

		/// <summary>
		/// Splits user dataset into regular and admin users.
		/// </summary>
		/// <param name="searchCDS">The search CDS.</param>
		/// <param name="adminUserList">The admin user list.</param>
		/// <param name="regularUserList">The regular user list.</param>
		private void getUsersFromRightsTable(CSearchDataSet searchCDS, out List<long> adminUserList, out List<long> regularUserList)
		{
			adminUserList = new List<long>();
			regularUserList = new List<long>();

			// Admin rows go to the admin list and basic rows to the regular list. Rows with any
			// other right are dropped.
			foreach (CSearchDataSet.RightsRow row in searchCDS.Rights.Rows)
			{
				if (row.Right == (int)FolderRight.Admin)
				{
					adminUserList.Add(row.PrincipalID);
				}
				else if (row.Right == (int)FolderRight.Basic)
				{
					regularUserList.Add(row.PrincipalID);
				}
			}
		}

		#endregion

		#region Helper Methods

		/// <summary>
		/// Gets a valid Search 
		/// Throws a LogicException otherwise
		/// </summary>
		/// <param name="searchID">The search ID.</param>
		/// <returns></returns>
		internal protected static Search GetValidSearch(long searchID)
		{
			// The true argument to SearchCache.GetSearch is passed through here. A null result
			// becomes a LogicException with SearchNotFound.
			Search search = SearchCache.GetSearch(searchID, true);
			if (search == null)
			{
				throw new LogicException("Search " + searchID + " doesn't exist", ServerErrorCodes.SearchNotFound);
			}
			return search;
		}

		/// <summary>
		/// Changes EmailAddresses for ID
		/// </summary>
		/// <param name="searchCDS">The search CDS.</param>
		public static void ConvertEmailsToIDs(CSearchDataSet searchCDS)
		{
			SearchInformation info = new SearchInformation(searchCDS);

			// Simple where-user-in users are trimmed and converted, and the selected rights are
			// rewritten unchanged.
			if (info.SimpleSearchExists && info.SimpleSearchInfo.WhereUserInCriteriaExists)
			{
				string users = info.SimpleSearchInfo.SelectedWhereUsers;
				string[] usersArray = users.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

				for (int i = 0; i < usersArray.Length; i++)
				{
					usersArray[i] = usersArray[i].Trim();
				}

				usersArray = convertEmailsToIDs(usersArray);

				info.SimpleSearchInfo.SetWhereUserInCriteria(string.Join(",", usersArray), info.SimpleSearchInfo.SelectedWhereUserInValues);
			}

			if (info.AdvancedSearchExists)
			{
				foreach (CriteriaInformation.ICriteriaInformation criteria in info.AdvancedSearchInfo.CriteriaCollection)
				{
					// Only advanced user criteria whose operator value is not constant carry user
					// lists to convert.
					if (criteria.FieldDataType == FieldDataTypeEnum.UserType && !criteria.OperatorInformation.IsValueConstant)
					{
						string[] valuesArray = criteria.CriteriaValue.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
						for (int i = 0; i < valuesArray.Length; i++)
						{
							valuesArray[i] = valuesArray[i].Trim();
						}

						valuesArray = convertEmailsToIDs(valuesArray);

						criteria.CriteriaValue = string.Join(",", valuesArray);
					}
				}
			}

			// Accepts the edits on the advanced criteria dataset so that they become current
			// values before it is serialized below.
			info.AdvancedSearchInfo.DataSource.AcceptChanges();

			if (searchCDS.HierarchyFilter != null && searchCDS.HierarchyFilter.Count > 0)
			{
				// Hierarchy rows with a negative principal ID are matched to their Principals row
				// by email. An invalid email throws. A lookup that returns 0 leaves both IDs as
				// they are.
				DataRow[] rows = searchCDS.HierarchyFilter.Select(searchCDS.HierarchyFilter.PrincipalIDColumn.ColumnName + " < 0");
				if (rows.Length != 0)
				{
					// Constraints are relaxed while the key is changed on both the hierarchy row
					// and the principal row, and are restored afterwards.
					searchCDS.EnforceConstraints = false;
					foreach (CSearchDataSet.HierarchyFilterRow row in rows)
					{
						CSearchDataSet.PrincipalsRow pRow = searchCDS.Principals.FindByPrincipalID(row.PrincipalID);
						if (!SelraNia.Common.Validation.EmailValidator.IsEmailValid(pRow.Email))
						{
							throw new LogicException(string.Format(SelraNia.Shared.Resources.Messages.Validations.ErrorPrincipalNotValidEmailAddress, pRow.Email), ServerErrorCodes.EmailIncorrectFormat);
						}
						long id = Data.UserCommands.UserByEmail(pRow.Email);
						if (id != 0)
						{
							row.PrincipalID = id;
							pRow.PrincipalID = id;
						}
					}
					searchCDS.EnforceConstraints = true;
				}
			}

			// The rewritten advanced criteria are serialized back into the Search row's Criterias
			// text, which callers later log or store.
			info.DataSource.Search[0].Criterias = info.AdvancedSearchInfo.DataSource.GetXml();
		}

		private static string[] convertEmailsToIDs(string[] users)
		{
			// The array is modified in place and also returned. Entries that do not look like
			// emails are kept unchanged.
			for (int i = 0; i < users.Length; i++)
			{
				if (Regex.IsMatch(users[i], SearchLogic.ABQLFormatter.EmailRegexPattern))
				{
					Principal p = GlobalSettings.Logic.PrincipalLogic.PrincipalByEmail(users[i], false);
					users[i] = p.EntityID.ToString();
				}
			}
			return users;
		}

		/// <summary>
		/// Performs the search and cache results.
		/// </summary>
		/// <param name="accountID">The account ID.</param>
		/// <param name="searchID">The search ID.</param>
		/// <param name="query">The query.</param>
		/// <param name="crossData">The cross data.</param>
		/// <param name="subAbqlList">The sub abql list.</param>
		/// <param name="sql">The SQL.</param>
		/// <returns></returns>
		private EntityIDDataSet PerformSearchAndCacheResults(
			long accountID,
			long searchID,
			string query,
			CrossDataSearch crossData,
			List<KeyValuePair<long, string>> subAbqlList,
			out string sql)
		{
			// Parser options carry delegate identity from the thread session. For Frontier
			// searches, the hit IDs are recorded per account and search, for later use by
			// IsCrossDataSearchResult.
			QueryParserOptions options = CreateQueryParserOptions();
			EntityIDDataSet searchResults = Data.SearchCommands.PerformSearch(query, crossData, subAbqlList, options, out sql);

			if (crossData == CrossDataSearch.Frontier)
			{
				List<long> ignoreList = new List<long>();
				foreach (EntityIDDataSet.IDSRow idRow in searchResults.IDS)
				{
					ignoreList.Add(idRow.EntityID);
				}

				CrossDataSearchResult.Instance.AddSearchResult(accountID, searchID, ignoreList);
			}

			return searchResults;
		}

		/// <summary>
		/// Determines whether [is search result] [the specified account ID].
		/// </summary>
		/// <param name="accountID">The account ID.</param>
		/// <param name="docID">The doc ID.</param>
		/// <param name="crossData">The cross data.</param>
		/// <param name="ignoreList">The ignore list.</param>
		/// <returns>
		/// 	<c>true</c> if [is search result] [the specified account ID]; otherwise, <c>false</c>.
		/// </returns>
		public static bool IsSearchResult(long accountID, long docID, CrossDataSearch crossData, List<long> ignoreList)
		{
			// Runs every available search of the given mode that is not in ignoreList, each with
			// the document ID added as And Doc.DocID = docID and without sub-searches, and stops
			// at the first hit. Any exception ends the whole scan, logs the last search ID and
			// returns the result found so far.
			bool inSearch = false;
			CEntityList results = GlobalSettings.Logic.SearchLogic.GetAllAvailableSearches(accountID);
			long lastID = 0;
			try
			{
				foreach (CEntityList.ListRow availableSearch in results.List)
				{
					if (!ignoreList.Contains(availableSearch.EntityID))
					{
						Search s = SearchCache.GetSearch(availableSearch.EntityID);
						lastID = s.EntityID;
						if (s.CrossData == crossData)
						{
							ABQLFormatter formatter = new ABQLFormatter(accountID);
							CSearchDataSet searchCDS = DataUtil.GetClientSearchDataSet(new List<Search>(new Search[] { s }))[0];

							string abqlQuery = formatter.ToABQL(new SearchInformation(searchCDS)) + " And Doc.DocID = " + docID;

							QueryParserOptions options = CreateQueryParserOptions();
							EntityIDDataSet result = Data.SearchCommands.PerformSearch(abqlQuery, s.CrossData, new List<KeyValuePair<long,string>>(), options);
							if (inSearch = (result.IDS.Count > 0))
							{
								break;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.GetLog().Warn(string.Format("A corrupted search was found. It will be ignored. (last search is: {0})", lastID), ex);
			}

			return inSearch;
		}

        /// <summary>
        /// Gets the #activities
        /// </summary>
        /// <param name="report"></param>
        /// <returns></returns>
        private int GetActivitiesCount(Report report, out bool responseOnly, out bool ensureResponse)
        {
            // Report fields are filtered to the activity field IDs. The method returns the largest
            // Count among them, so counts 3 and 5 give 5, or -1 when there are none or the maximum
            // is 0. Field 101 sets responseOnly when it is the only activity field and
            // ensureResponse when others are present too.
            List<string> activityFieldIDs = ReportHelper.ActivityFieldIDs.ConvertAll<string>(delegate(long x) { return x.ToString(); });
            string filter = "FieldID in (" + String.Join(", ", activityFieldIDs.ToArray()) + ")";
            SelraNia.Common.ClientDataSets.ReportDataSet.ReportFieldsRow[] activityFields = (SelraNia.Common.ClientDataSets.ReportDataSet.ReportFieldsRow[])report.FieldsData.ReportFields.Select(filter);
            int returnValue = -1;
            for (int i = 0; i < activityFields.Length; i++)
            {
                if (activityFields[i].Count > returnValue)
                {
                    returnValue = activityFields[i].Count;
                }
            }

            bool containsResponse = Array.Exists(activityFields, delegate(SelraNia.Common.ClientDataSets.ReportDataSet.ReportFieldsRow x) { return x.FieldID == 101; });
            if (containsResponse)
            {
                responseOnly = activityFields.Length == 1;
                ensureResponse = activityFields.Length > 1;
            }
            else
            {
                ensureResponse = false;
                responseOnly = false;
            }

            if (returnValue != 0)
            {
                return returnValue;
            }

            return -1;
        }

		/// <summary>
		/// Gets the ABQL query for each sub-search
		/// </summary>
		/// <param name="searchInfo"></param>
		/// <returns></returns>
		private static List<KeyValuePair<long, string>> CreateSubAbqlList(SearchInformation searchInfo)
		{
			// Builds the list depth-first, adding each sub-search before its own sub-searches.
			// When A references B and B references C, the list is [(B, ABQL of B), (C, ABQL of
			// C)]. Missing searches are skipped, and the formatter uses the thread session's
			// account.
			List<KeyValuePair<long, string>> returnList = new List<KeyValuePair<long, string>>();
			CommonSessionInfo session = CommonSessionInfo.GetThreadSession();

			// Each sub-search
			foreach (long searchID in searchInfo.AdvancedSearchInfo.GetListSubSearches())
			{
				// Get the search
				Search innerSearch = SearchCache.GetSearch(searchID);
				if (innerSearch != null)
				{
					// Convert into ABQL
					ABQLFormatter formatter = new ABQLFormatter(session.AccountID);

					CSearchDataSet searchCDS = DataUtil.GetClientSearchDataSet(Entity.CreateList<Search>(innerSearch), false)[0];
					// A sub-search stored with no cross-data mode is formatted as Frontier. Its
					// own mode is kept in every other case.
					searchCDS.Search[0].CrossData = innerSearch.CrossData == CrossDataSearch.None ? ((int)CrossDataSearch.Frontier) : ((int)innerSearch.CrossData);

					SearchInformation innerInfo = new SearchInformation(searchCDS);

					string innerQuery = formatter.ToABQL(innerInfo);

					// Queue the ABQL in the list and continue.
					returnList.Add(new KeyValuePair<long, string>(searchID, innerQuery));

					// Add inner sub-versions
					returnList.AddRange(CreateSubAbqlList(innerInfo));
				}
			}

			return returnList;
		}

		/// <summary>
		/// Sets the sub searches.
		/// </summary>
		/// <param name="searchID">The search ID.</param>
		/// <param name="ds">The ds.</param>
		/// <returns></returns>
		private bool SetSubSearches(long searchID, CSearchDataSet ds)
		{
			// Replaces the stored links with the sub-searches found in the advanced criteria and
			// reports whether there were any. SQL error 50002 becomes the circular-reference
			// LogicException, and other errors are rethrown.
			SearchInformation info = new SearchInformation(ds);

			List<long> subSearches = info.AdvancedSearchInfo.GetListSubSearches();
			try
			{
				Data.SearchCommands.SetSubSearches(searchID, subSearches);
			}
			catch (SqlException ex)
			{
				if (ex.Number == 50002)
				{
					throw new LogicException(SelraNia.Shared.Resources.Messages.Errors.CircularSearchReference, ServerErrorCodes.CircularReferenceFound);
				}
				throw;
			}
			return subSearches.Count > 0;
		}

		/// <summary>
		/// Removes the sub searches.
		/// </summary>
		/// <param name="searchID">The search ID.</param>
		private void RemoveSubSearches(long searchID)
		{
			// Stores an empty list, which clears every sub-search link of the search.
			Data.SearchCommands.SetSubSearches(searchID, new List<long>());
		}

		/// <summary>
		/// Gets the feature code.
		/// </summary>
		/// <param name="crossData">The cross data.</param>
		/// <returns></returns>
		private FeatureCode GetFeatureCode(CrossDataSearch crossData)
		{
			// Personal and PersonalCrossData both log as MostFrequentSearches. A value with no
			// case throws NotImplementedException, which would abort the search before it runs.
			switch (crossData)
			{
				case CrossDataSearch.None:
					return FeatureCode.MySearches;

				case CrossDataSearch.Personal:
					return FeatureCode.MostFrequentSearches;

                case CrossDataSearch.PersonalCrossData:
					return FeatureCode.MostFrequentSearches;

				case CrossDataSearch.Frontier:
					return FeatureCode.CrossDataQuery;

				default:
					throw new NotImplementedException("'" + crossData + "' isn't implemented.");
			}
		}

		/// <summary>
		/// Validates the hierarchy.
		/// </summary>
		/// <param name="info">The info.</param>
		private void ValidateHierarchy(SearchInformation info)
		{
			// Applies only to PersonalCrossData with an employee filter. Every listed ID must
			// parse as a long, or long.Parse throws. When IsManagerOf fails, the names of the
			// unmatched principals are listed, up to 10, so 12 names show 10 followed by "...".
			if (info.CrossData != CrossDataSearch.PersonalCrossData || string.IsNullOrEmpty(info.HierarchyFilter)) return;

			CommonSessionInfo session = CommonSessionInfo.GetThreadSession();
			long[] employees = Array.ConvertAll<string, long>(
				info.HierarchyFilter.Split(new char[] { ',' }),
				delegate(string x) { return long.Parse(x.Trim()); });
			EntityIDDataSet matchs;

			if (!Data.PrincipalCommands.IsManagerOf(session.AccountID, employees, out matchs))
			{
				List<Principal> nonManager = PrincipalCache.GetPrincipals(matchs);

				StringBuilder strBuilder = new StringBuilder();
				for (int i = 0; i < Math.Min(10, nonManager.Count); i++)
				{
					strBuilder.Append(nonManager[i].PrincipalName).Append(", ");
				}

				if (strBuilder.Length > 0)
				{
					strBuilder.Length -= ", ".Length;
					if (nonManager.Count > 10)
					{
						strBuilder.Append("...");
					}
				}

				throw new LogicException(string.Format(SelraNia.Shared.Resources.Messages.Errors.ErrorNotDefinedAsManager, strBuilder), ServerErrorCodes.NoRightOnObject);
			}
		}

		/// <summary>
		/// Creates the query parser options.
		/// </summary>
		/// <returns></returns>
		public static QueryParserOptions CreateQueryParserOptions()
		{
			return CreateQueryParserOptions(CommonSessionInfo.GetThreadSession());
		}

		/// <summary>
		/// Creates the query parser options.
		/// </summary>
		/// <param name="session">The session.</param>
		/// <returns></returns>
		public static QueryParserOptions CreateQueryParserOptions(CommonSessionInfo session)
		{
			// A delegate session marks the options as a delegate search and passes its UserID as
			// the delegate ID. A null session throws ArgumentNullException.
			if (session == null)
			{
				throw new ArgumentNullException("session");
			}

			QueryParserOptions options = new QueryParserOptions();
			if (session.IsDelegate)
			{
				options.IsDelegate = true;
				options.DelegateId = session.UserID;
			}

			return options;
		}

		/// <summary>
		/// Creates the abql.
		/// </summary>
		/// <param name="accountID">The account ID.</param>
		/// <param name="searchData">The search data.</param>
		/// <param name="subAbqlList">The sub abql list.</param>
		/// <returns></returns>
		public static string CreateAbql(long accountID, CSearchDataSet searchData, out List<KeyValuePair<long, string>> subAbqlList)
		{
			// Runs the same preparation as PerformSearch, namely email conversion, main ABQL and
			// the sub-search list, without the hierarchy check, usage logging or execution.
			ConvertEmailsToIDs(searchData);

			ABQLFormatter formatter = new ABQLFormatter(accountID);
			SearchInformation info = new SearchInformation(searchData);
			
			string query = formatter.ToABQL(info);
			subAbqlList = CreateSubAbqlList(info);

			return query;
		}

		#endregion
	}
}
