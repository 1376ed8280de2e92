/*
 * Loads a saved search's criteria XML into a private CSearchCriteriasDataSet at construction and
 * exposes it through two views that share that one data set. SimpleSearchInformation works with
 * rows tagged by an enum's full type name or a CriteriaTypes name. AdvancedSearchInformation works
 * with rows tagged by a FieldDataTypeEnum name or number. Edits through either view change the
 * shared rows in memory only, and Save writes the whole data set back into the search row. Folder
 * and hierarchy filters come from other tables of the search data set, not from the criteria.
 * Static helpers find, read, replace and add criteria rows for both views.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.Types;

namespace SelraNia.Common.Search
{
    /// <summary>
    /// Reads (and edits) the criteria of a saved search. The search's row holds its criteria as the XML of a
    /// CSearchCriteriasDataSet; each criteria row says in FieldType what it is:
    /// the full name of SimpleSearchFieldsEnum / SearchWhereUserInEnum / SearchDateFieldsEnum / StatusEnum for the
    /// simple search parts, one of the names in <see cref="CriteriaTypes"/> for the other simple parts, and a
    /// FieldDataTypeEnum name for an advanced search criterion.
    /// </summary>
    public class SearchInformation
    {
        /// <summary>The date format of dates written into a search query.</summary>
        public const string DateFormat = "yyyy-MM-dd";

        /// <summary>FieldType of the simple search parts that have no enum of their own.</summary>
        public static class CriteriaTypes
        {
            /// <summary>
            /// Each constant is compared ordinally with a row's FieldType, so stored rows must use
            /// exactly this spelling and case.
            /// </summary>
            public const string Template = "Template";
            public const string CustomField = "CustomField";
            public const string DeletedDocs = "DeletedDocs";
            public const string DocType = "DocType";
            public const string Employees = "Employees";
        }

        /// <summary>
        /// The single criteria data set that both views edit. It is written back only by Save.
        /// </summary>
        private readonly CSearchCriteriasDataSet m_criterias;
        /// <summary>
        /// Not readonly, because VerifySimpleSearchExists can create it.
        /// </summary>
        private SimpleSearchInformation m_simple;
        private readonly AdvancedSearchInformation m_advanced;

        public SearchInformation(CSearchDataSet dataSource)
        {
            if (dataSource == null)
            {
                throw new ArgumentNullException("dataSource");
            }

            DataSource = dataSource;
            m_criterias = new CSearchCriteriasDataSet();

            // An empty data set or a null Criterias value leaves the criteria empty. The result
            // then has neither a simple part nor an advanced part.
            if (dataSource.Search.Count > 0 && !dataSource.Search[0].IsNull("Criterias"))
            {
                string xml = dataSource.Search[0].Criterias;
                // Blank XML is skipped because ReadXml cannot read an empty document.
                if (!string.IsNullOrWhiteSpace(xml))
                {
                    using (var reader = new StringReader(xml))
                    {
                        // IgnoreSchema reads the data into the typed tables, ignores any inline
                        // schema, and discards data that matches no table or column.
                        m_criterias.ReadXml(reader, XmlReadMode.IgnoreSchema);
                    }

                    // Marks the loaded rows as Unchanged. A row deleted later then stays in its
                    // table with RowState Deleted, which is why every reader skips Deleted rows.
                    m_criterias.AcceptChanges();
                }
            }

            m_simple = new SimpleSearchInformation(m_criterias);
            m_advanced = new AdvancedSearchInformation(m_criterias);
        }

        public CSearchDataSet DataSource { get; private set; }

        public long SearchID
        {
            // 0 when the data set has no search row.
            get { return SearchExists ? DataSource.Search[0].SearchID : 0; }
        }

        public CrossDataSearch CrossData
        {
            get { return DataSource.SafeCrossData; }
        }

        /// <summary>Whether the data set holds a search.</summary>
        public bool SearchExists
        {
            get { return DataSource.Search.Count > 0; }
        }

        /// <summary>The document type searched for (DocTypes value); 0 = all.</summary>
        public int DocType
        {
            get
            {
                string value = GetFirstValue(m_criterias, CriteriaTypes.DocType);
                int docType;
                // A missing or non-integer DocType value reads as 0, meaning all types.
                return value != null && int.TryParse(value, out docType) ? docType : 0;
            }
        }

        /// <summary>The folders the search is limited to, separated by commas (empty: no limit).</summary>
        public string FolderFilter
        {
            // Joins the FolderFilter table's FolderID column, or its first column if that one is
            // absent.
            get { return JoinColumn(DataSource, "FolderFilter", "FolderID"); }
        }

        /// <summary>
        /// The employees (principal IDs, separated by commas) whose items a manager searches: the search's
        /// HierarchyFilter rows, or else its Employees criterion.
        /// </summary>
        public string HierarchyFilter
        {
            get
            {
                string principals = JoinColumn(DataSource, "HierarchyFilter", "PrincipalID");
                // The HierarchyFilter table takes precedence. Only when it gives no IDs is the
                // Employees criterion's first value used. Example: rows 4 and 9 give "4,9"
                // whatever that criterion holds.
                return principals.Length > 0 ? principals : GetFirstValue(m_criterias, CriteriaTypes.Employees) ?? string.Empty;
            }
        }

        public bool SimpleSearchExists
        {
            get { return m_simple != null && m_simple.Exists; }
        }

        public bool AdvancedSearchExists
        {
            // Builds the whole criteria list on every call in order to count it.
            get { return m_advanced.CriteriaCollection.Count > 0; }
        }

        public SimpleSearchInformation SimpleSearchInfo
        {
            get { return m_simple; }
        }

        public AdvancedSearchInformation AdvancedSearchInfo
        {
            get { return m_advanced; }
        }

        /// <summary>Makes sure there is a simple search part to add criteria to.</summary>
        public void VerifySimpleSearchExists()
        {
            if (m_simple == null)
            {
                m_simple = new SimpleSearchInformation(m_criterias);
            }
        }

        /// <summary>Writes the (edited) criteria back into the search row.</summary>
        public void Save()
        {
            // AcceptChanges first removes the rows deleted through the views from the tables, so
            // the XML holds only live criteria. Without a search row, the edits stay in memory
            // only.
            m_criterias.AcceptChanges();
            if (SearchExists)
            {
                // GetXml writes the data without a schema, which matches the IgnoreSchema read in
                // the constructor.
                DataSource.Search[0].Criterias = m_criterias.GetXml();
            }
        }

        #region Helpers shared by the criteria classes

        /// <summary>
        /// A lazy iterator that matches FieldType exactly and case-sensitively. It skips Deleted
        /// rows because reading their fields throws. Callers that delete rows copy the results into
        /// a list first.
        /// </summary>
        internal static IEnumerable<CSearchCriteriasDataSet.CriteriasRow> RowsOfType(CSearchCriteriasDataSet criterias, string fieldType)
        {
            foreach (CSearchCriteriasDataSet.CriteriasRow row in criterias.Criterias)
            {
                if (row.RowState != DataRowState.Deleted && !row.IsNull("FieldType")
                    && string.Equals(row.FieldType, fieldType, StringComparison.Ordinal))
                {
                    yield return row;
                }
            }
        }

        /// <summary>
        /// Returns the first non-null value in GetValuesRows order. It returns null when the row
        /// has none, and callers turn that into empty or a default.
        /// </summary>
        internal static string GetFirstValue(CSearchCriteriasDataSet.CriteriasRow row)
        {
            foreach (CSearchCriteriasDataSet.ValuesRow valueRow in row.GetValuesRows())
            {
                if (!valueRow.IsNull("Value"))
                {
                    return valueRow.Value;
                }
            }

            return null;
        }

        internal static string GetFirstValue(CSearchCriteriasDataSet criterias, string fieldType)
        {
            // Only the first matching row is read, and later rows with the same FieldType are
            // ignored.
            foreach (CSearchCriteriasDataSet.CriteriasRow row in RowsOfType(criterias, fieldType))
            {
                return GetFirstValue(row);
            }

            return null;
        }

        /// <summary>Replaces the values of a criteria row by one value.</summary>
        internal static void SetValues(CSearchCriteriasDataSet.CriteriasRow row, string value)
        {
            // The Values table is reached through the row's own data set, so this helper needs no
            // data set argument.
            var dataSet = (CSearchCriteriasDataSet)row.Table.DataSet;
            foreach (CSearchCriteriasDataSet.ValuesRow valueRow in row.GetValuesRows())
            {
                // Every existing value row is deleted first, so each call leaves at most one
                // value.
                valueRow.Delete();
            }

            // A null value clears the criterion's values. An empty string is still stored as one
            // empty value, which GetFirstValue returns as "" and not null; DeletedDocsStateExists
            // counts that as set.
            if (value != null)
            {
                CSearchCriteriasDataSet.ValuesRow newValue = dataSet.Values.NewValuesRow();
                newValue.Value = value;
                // Links the value to its criterion through the data set's relation, which
                // GetValuesRows follows.
                newValue.SetParentRow(row);
                dataSet.Values.AddValuesRow(newValue);
            }
        }

        internal static CSearchCriteriasDataSet.CriteriasRow AddRow(CSearchCriteriasDataSet criterias, string fieldType, string field, string op, string value)
        {
            // Added rows go to the end of the table, so a row added here is found by GetFirstValue
            // only when no earlier row has the same FieldType.
            CSearchCriteriasDataSet.CriteriasRow row = criterias.Criterias.NewCriteriasRow();
            row.FieldType = fieldType;
            row.Field = field ?? string.Empty;
            row.Operator = op ?? string.Empty;
            criterias.Criterias.AddCriteriasRow(row);
            SetValues(row, value);
            return row;
        }

        internal static CSearchCriteriasDataSet.CriteriasRow SetSingleRow(CSearchCriteriasDataSet criterias, string fieldType, string field, string value)
        {
            // Copied into a list first, because the loop below deletes rows while RowsOfType is
            // lazy.
            var existing = new List<CSearchCriteriasDataSet.CriteriasRow>(RowsOfType(criterias, fieldType));
            if (existing.Count == 0)
            {
                // A new row gets an empty Operator.
                return AddRow(criterias, fieldType, field, string.Empty, value);
            }

            // Keeps the first row and deletes the others with their values, so exactly one row of
            // the type remains. Example: with three CustomField rows, the first is updated in
            // place with its Operator kept, and the other two are removed.
            for (int i = 1; i < existing.Count; i++)
            {
                foreach (CSearchCriteriasDataSet.ValuesRow valueRow in existing[i].GetValuesRows())
                {
                    valueRow.Delete();
                }

                existing[i].Delete();
            }

            existing[0].Field = field ?? string.Empty;
            SetValues(existing[0], value);
            return existing[0];
        }

        /// <summary>The field ID of an ABQL custom field ("Doc.F12" gives 12); 0 for other fields.</summary>
        public static long ParseCustomFieldID(string field)
        {
            // The prefix check is ordinal and case-sensitive, so "doc.F12" gives 0.
            if (string.IsNullOrEmpty(field) || !field.StartsWith("Doc.F", StringComparison.Ordinal))
            {
                return 0;
            }

            long id;
            // Whatever follows "Doc.F" must parse as a whole long. "Doc.F12a" and "Doc.F" give 0.
            // "Doc.F-3" gives -3, which IsCustomField treats as not custom.
            return long.TryParse(field.Substring("Doc.F".Length), out id) ? id : 0;
        }

        private static string JoinColumn(DataSet dataSet, string tableName, string columnName)
        {
            // A missing table, or one with no columns, gives an empty string.
            if (!dataSet.Tables.Contains(tableName) || dataSet.Tables[tableName].Columns.Count == 0)
            {
                return string.Empty;
            }

            DataTable table = dataSet.Tables[tableName];
            // Falls back to the first column when the named column is absent.
            DataColumn column = table.Columns.Contains(columnName) ? table.Columns[columnName] : table.Columns[0];
            var values = new List<string>();
            foreach (DataRow row in table.Rows)
            {
                if (row.RowState != DataRowState.Deleted && !row.IsNull(column))
                {
                    // Values are converted with the invariant culture, so IDs appear without group
                    // separators and the commas of the joined string stay unambiguous.
                    values.Add(Convert.ToString(row[column], System.Globalization.CultureInfo.InvariantCulture));
                }
            }

            return string.Join(",", values.ToArray());
        }

        #endregion

        /// <summary>The simple search part: search text, roles of users, statuses, dates, a template, a custom field value.</summary>
        public class SimpleSearchInformation
        {
            /// <summary>Operator words of the search text row.</summary>
            public const string MatchCaseOption = "MatchCase";
            public const string MatchWholeWordOption = "MatchWholeWord";
            public const string StartsWithOption = "StartsWith";

            /// <summary>
            /// These full type names include the namespace and act as FieldType markers. Renaming
            /// or moving one of these enums changes its marker, and stored criteria written with
            /// the old name stop matching.
            /// </summary>
            private static readonly string s_searchInType = typeof(SimpleSearchFieldsEnum).ToString();
            private static readonly string s_whereUserInType = typeof(SearchWhereUserInEnum).ToString();
            private static readonly string s_dateType = typeof(SearchDateFieldsEnum).ToString();
            private static readonly string s_statusType = typeof(StatusEnum).ToString();

            public SimpleSearchInformation(CSearchCriteriasDataSet dataSource)
            {
                DataSource = dataSource;
            }

            public CSearchCriteriasDataSet DataSource { get; private set; }

            internal bool Exists
            {
                get
                {
                    // A date row counts as soon as it exists, whatever its value. The status,
                    // where-I'm-in, template and custom-field parts need a usable value.
                    return SearchInRows.Length > 0 || WhereImInCriteriaExists || WhereUserInCriteriaExists
                        || StatusCriteriaExists || TemplateCriteriaExists || CustomFieldCriteriaExists
                        || new List<CSearchCriteriasDataSet.CriteriasRow>(RowsOfType(DataSource, s_dateType)).Count > 0;
                }
            }

            #region Search text

            /// <summary>The rows that say in which fields (SimpleSearchFieldsEnum values, separated by commas) to look for the text.</summary>
            public CSearchCriteriasDataSet.CriteriasRow[] SearchInRows
            {
                get { return new List<CSearchCriteriasDataSet.CriteriasRow>(RowsOfType(DataSource, s_searchInType)).ToArray(); }
            }

            public string SearchString
            {
                get
                {
                    // Returns the first non-null value among the search-in rows, so an empty
                    // string in an earlier row wins over text in a later row.
                    foreach (CSearchCriteriasDataSet.CriteriasRow row in SearchInRows)
                    {
                        string value = GetFirstValue(row);
                        if (value != null)
                        {
                            return value;
                        }
                    }

                    return string.Empty;
                }
            }

            public bool IsMatchCase
            {
                get { return HasSearchOption(MatchCaseOption); }
            }

            public bool IsMatchWholeWord
            {
                get { return HasSearchOption(MatchWholeWordOption); }
            }

            public bool IsStartsWith
            {
                get { return HasSearchOption(StartsWithOption); }
            }

            private bool HasSearchOption(string option)
            {
                foreach (CSearchCriteriasDataSet.CriteriasRow row in SearchInRows)
                {
                    if (row.IsNull("Operator"))
                    {
                        continue;
                    }

                    // Operator may hold several words separated by commas or spaces, such as
                    // "MatchCase, StartsWith". Words compare case-insensitively, and one search-in
                    // row with the word is enough.
                    foreach (string part in row.Operator.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (string.Equals(part, option, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }

                return false;
            }

            #endregion

            #region Where users are in

            private CSearchCriteriasDataSet.CriteriasRow WhereImInRow
            {
                get
                {
                    foreach (CSearchCriteriasDataSet.CriteriasRow row in RowsOfType(DataSource, s_whereUserInType))
                    {
                        // A row with a null or blank Field names no users and stands for the
                        // searching user. Only the first such row is used.
                        if (row.IsNull("Field") || row.Field.Trim().Length == 0)
                        {
                            return row;
                        }
                    }

                    return null;
                }
            }

            /// <summary>Whether the search asks for items where the searching user has some role (a row without users).</summary>
            public bool WhereImInCriteriaExists
            {
                // Also needs a non-empty value, so a row with an empty roles list does not count.
                get { return WhereImInRow != null && !string.IsNullOrEmpty(GetFirstValue(WhereImInRow)); }
            }

            /// <summary>The SearchWhereUserInEnum values (separated by commas) the searching user must have.</summary>
            public string SelectedWhereImInValues
            {
                get { return WhereImInRow == null ? string.Empty : GetFirstValue(WhereImInRow) ?? string.Empty; }
            }

            /// <summary>The rows naming users (in Field, separated by commas) and the roles they must have (in the value).</summary>
            public CSearchCriteriasDataSet.CriteriasRow[] SearchUserInRows
            {
                get
                {
                    var rows = new List<CSearchCriteriasDataSet.CriteriasRow>();
                    foreach (CSearchCriteriasDataSet.CriteriasRow row in RowsOfType(DataSource, s_whereUserInType))
                    {
                        // The complement of WhereImInRow: only rows whose Field lists users.
                        if (!row.IsNull("Field") && row.Field.Trim().Length > 0)
                        {
                            rows.Add(row);
                        }
                    }

                    return rows.ToArray();
                }
            }

            public bool WhereUserInCriteriaExists
            {
                get { return SearchUserInRows.Length > 0; }
            }

            public string SelectedWhereUsers
            {
                get
                {
                    CSearchCriteriasDataSet.CriteriasRow[] rows = SearchUserInRows;
                    // Only the first user row is read. Further user rows stay in the data set and
                    // are neither read nor changed here.
                    return rows.Length > 0 ? rows[0].Field : string.Empty;
                }
            }

            public string SelectedWhereUserInValues
            {
                get
                {
                    CSearchCriteriasDataSet.CriteriasRow[] rows = SearchUserInRows;
                    return rows.Length > 0 ? GetFirstValue(rows[0]) ?? string.Empty : string.Empty;
                }
            }

            /// <summary>Sets the users (separated by commas) and the roles (SearchWhereUserInEnum values) they must have.</summary>
            public void SetWhereUserInCriteria(string users, string whereUserInValues)
            {
                CSearchCriteriasDataSet.CriteriasRow[] rows = SearchUserInRows;
                if (rows.Length == 0)
                {
                    // A new row takes the users as Field and the roles as its single value. Null
                    // or empty users give an empty Field, so the row then reads as the
                    // where-I'm-in row and not as a user row.
                    AddRow(DataSource, s_whereUserInType, users, string.Empty, whereUserInValues);
                }
                else
                {
                    // The first user row is updated in place, and its Operator is kept.
                    rows[0].Field = users ?? string.Empty;
                    SetValues(rows[0], whereUserInValues);
                }
            }

            #endregion

            #region Status, template, custom field, deleted items

            public bool StatusCriteriaExists
            {
                // True when the first status row has a non-empty value.
                get { return !string.IsNullOrEmpty(SelectedStatusValues); }
            }

            /// <summary>The statuses (numbers, separated by commas) the items must have.</summary>
            public string SelectedStatusValues
            {
                get { return GetFirstValue(DataSource, s_statusType) ?? string.Empty; }
            }

            public bool TemplateCriteriaExists
            {
                get { return TemplateIdValue > 0; }
            }

            public long TemplateIdValue
            {
                get
                {
                    string value = GetFirstValue(DataSource, CriteriaTypes.Template);
                    long id;
                    // A missing or non-numeric template value gives 0, and the template part then
                    // counts as absent.
                    return value != null && long.TryParse(value, out id) ? id : 0;
                }
            }

            public bool CustomFieldCriteriaExists
            {
                // Both are needed: a field ID above 0 and a non-empty value.
                get { return CustomFieldID > 0 && !string.IsNullOrEmpty(CustomFieldValue); }
            }

            public long CustomFieldID
            {
                get
                {
                    foreach (CSearchCriteriasDataSet.CriteriasRow row in RowsOfType(DataSource, CriteriaTypes.CustomField))
                    {
                        long id;
                        // The loop returns on its first pass, so only the first CustomField row is
                        // read. Field holds the ID as plain digits, as SetCustomFieldCriteria
                        // writes it, not as "Doc.F12".
                        return !row.IsNull("Field") && long.TryParse(row.Field, out id) ? id : 0;
                    }

                    return 0;
                }
            }

            public string CustomFieldValue
            {
                get { return GetFirstValue(DataSource, CriteriaTypes.CustomField) ?? string.Empty; }
            }

            /// <summary>Searches the items whose custom field <paramref name="fieldID"/> holds the lookup value <paramref name="lookupID"/>.</summary>
            public void SetCustomFieldCriteria(long lookupID, long fieldID)
            {
                // Replaces any CustomField rows with one row. Example: fieldID 12 and lookupID 5
                // give Field "12" and value "5".
                SetSingleRow(DataSource, CriteriaTypes.CustomField, fieldID.ToString(), lookupID.ToString());
            }

            public bool DeletedDocsStateExists
            {
                // Any stored value, even an empty string, counts. Only a missing row or a row with
                // no value does not.
                get { return GetFirstValue(DataSource, CriteriaTypes.DeletedDocs) != null; }
            }

            /// <summary>Which deleted items to include, as the #IncludeDeletedDocs directive takes it.</summary>
            public string DeletedDocsState
            {
                get { return GetFirstValue(DataSource, CriteriaTypes.DeletedDocs) ?? string.Empty; }
            }

            #endregion
        }

        /// <summary>The advanced search part: criteria on single fields (rows whose FieldType is a FieldDataTypeEnum name).</summary>
        public class AdvancedSearchInformation
        {
            public AdvancedSearchInformation(CSearchCriteriasDataSet dataSource)
            {
                // Shares the criteria data set with the simple part and tells its own rows apart
                // only by FieldType.
                DataSource = dataSource;
            }

            public CSearchCriteriasDataSet DataSource { get; private set; }

            public List<CriteriaInformation.ICriteriaInformation> CriteriaCollection
            {
                get
                {
                    var result = new List<CriteriaInformation.ICriteriaInformation>();
                    // Walks every criteria row, and TryGetDataType leaves out the rows of the
                    // simple part.
                    foreach (CSearchCriteriasDataSet.CriteriasRow row in DataSource.Criterias)
                    {
                        FieldDataTypeEnum dataType;
                        if (row.RowState != DataRowState.Deleted && TryGetDataType(row, out dataType))
                        {
                            result.Add(CriteriaInformation.Create(row, dataType));
                        }
                    }

                    return result;
                }
            }

            /// <summary>A new criterion of the given data type; it joins the search with <see cref="AddCriteria"/>.</summary>
            public CriteriaInformation.ICriteriaInformation NewCriteria(FieldDataTypeEnum dataType)
            {
                CSearchCriteriasDataSet.CriteriasRow row = DataSource.Criterias.NewCriteriasRow();
                // Stores the enum name, which TryGetDataType parses back.
                row.FieldType = dataType.ToString();
                row.Field = string.Empty;
                row.Operator = string.Empty;
                // The row is created but not added to the table, so the criterion stays detached
                // and keeps its value in the wrapper until AddCriteria.
                return CriteriaInformation.Create(row, dataType);
            }

            public void AddCriteria(CriteriaInformation.ICriteriaInformation criteria)
            {
                if (criteria == null)
                {
                    throw new ArgumentNullException("criteria");
                }

                // An already attached criterion is left as it is, so adding it twice does not
                // duplicate the row.
                if (criteria.Row.RowState == DataRowState.Detached)
                {
                    // The value is read before the row is added, because once the row is attached
                    // CriteriaValue reads the still empty Values rows instead of the held value.
                    string value = criteria.CriteriaValue;
                    DataSource.Criterias.AddCriteriasRow(criteria.Row);
                    SetValues(criteria.Row, value);
                }
            }

            /// <summary>The saved searches whose results this search refers to (criteria "is in the results of").</summary>
            public List<long> GetListSubSearches()
            {
                var result = new List<long>();
                foreach (CriteriaInformation.ICriteriaInformation criteria in CriteriaCollection)
                {
                    var searchCriteria = criteria as CriteriaInformation.SearchCriteriaInformation;
                    // IDs of 0 or less and duplicates are left out. The order follows the criteria
                    // rows.
                    if (searchCriteria != null && searchCriteria.SearchID > 0 && !result.Contains(searchCriteria.SearchID))
                    {
                        result.Add(searchCriteria.SearchID);
                    }
                }

                return result;
            }

            private static bool TryGetDataType(CSearchCriteriasDataSet.CriteriasRow row, out FieldDataTypeEnum dataType)
            {
                dataType = default(FieldDataTypeEnum);
                if (row.IsNull("FieldType"))
                {
                    return false;
                }

                string value = row.FieldType.Trim();
                // Names containing a dot are the full type names that mark simple-search rows, so
                // those rows are not advanced criteria. CriteriaTypes names have no dot and are
                // handled only by the enum checks below.
                if (value.Length == 0 || value.IndexOf('.') >= 0)
                {
                    return false;
                }

                int number;
                // A number counts only if it is a defined value. Example: "3" gives Numeric, and
                // an undefined number gives false.
                if (int.TryParse(value, out number))
                {
                    dataType = (FieldDataTypeEnum)number;
                    return Enum.IsDefined(typeof(FieldDataTypeEnum), dataType);
                }

                // The name parse is case-sensitive. IsDefined also rejects combined names such as
                // "Bool, Date" that Enum.TryParse would accept.
                return Enum.TryParse(value, false, out dataType) && Enum.IsDefined(typeof(FieldDataTypeEnum), dataType);
            }
        }
    }
}
