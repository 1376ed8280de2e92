/*
 * Wraps each advanced-search criteria row in a typed object chosen by the field's data type.
 * Create maps the data type to a category with GetCategory and builds the matching subclass. Every
 * subclass reads and writes the same row through CriteriaInformationBase, which joins the row's
 * Values rows into a comma-separated CriteriaValue and builds a new OperatorInformation from the
 * Operator column on each read. A row not yet added to its table keeps its value in a private
 * field until AdvancedSearchInformation.AddCriteria attaches it, so CriteriaValue must be set
 * before that call to be carried over. Typed getters such as DateValue, NumericValue, ListValues
 * and SearchID parse the first value or every value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.Types;

namespace SelraNia.Common.Search
{
    /// <summary>
    /// The criteria of an advanced search. Each criterion is one row of the search's criteria data set:
    /// Field holds the ABQL field ("Doc.Subject", "Doc.F12", ...), FieldType the field's data type
    /// (a FieldDataTypeEnum name), Operator the operator, and the criterion's Values rows its value(s).
    /// </summary>
    public static class CriteriaInformation
    {
        /// <summary>
        /// CriteriaValue joins the Values rows with this character and SplitValues splits on it
        /// again, so a single stored value that itself contains a comma reads back as several
        /// values.
        /// </summary>
        private const char ValueSeparator = ',';

        public interface ICriteriaInformation
        {
            /// <summary>
            /// The type passed to Create, kept as given rather than reduced to its category.
            /// </summary>
            FieldDataTypeEnum FieldDataType { get; }

            /// <summary>
            /// The ABQL field name, such as "Doc.Subject" or "Doc.F12"; IsCustomField parses it.
            /// </summary>
            string CriteriaField { get; set; }

            /// <summary>The criterion's values, separated by commas.</summary>
            string CriteriaValue { get; set; }

            /// <summary>
            /// A new operator object parsed from the Operator column on each read.
            /// </summary>
            OperatorInformation OperatorInformation { get; }

            /// <summary>Whether the criterion is on a custom field (Doc.F{fieldID}).</summary>
            bool IsCustomField { get; }

            /// <summary>
            /// AddCriteria checks this row's RowState to decide whether the criterion still has to
            /// be added to the data set.
            /// </summary>
            CSearchCriteriasDataSet.CriteriasRow Row { get; }
        }

        /// <summary>The criterion class that reads a row of the given data type.</summary>
        public static ICriteriaInformation Create(CSearchCriteriasDataSet.CriteriasRow row, FieldDataTypeEnum dataType)
        {
            // Switches on the category rather than the raw type, so aliases such as Bool,
            // Principal or Integer reach the right class. FixedListType and EditableListType share
            // ListCriteriaInformation, and StringType and every unmapped type end in the default
            // branch. Example: Decimal gives NumericType, which gives NumericCriteriaInformation.
            switch (GetCategory(dataType))
            {
                case FieldDataTypeEnum.BooleanType:
                    return new BooleanCriteriaInformation(row, dataType);
                case FieldDataTypeEnum.DateType:
                    return new DateCriteriaInformation(row, dataType);
                case FieldDataTypeEnum.NumericType:
                    return new NumericCriteriaInformation(row, dataType);
                case FieldDataTypeEnum.FixedListType:
                case FieldDataTypeEnum.EditableListType:
                    return new ListCriteriaInformation(row, dataType);
                case FieldDataTypeEnum.UserType:
                    return new UserCriteriaInformation(row, dataType);
                case FieldDataTypeEnum.SearchType:
                    return new SearchCriteriaInformation(row, dataType);
                default:
                    return new StringCriteriaInformation(row, dataType);
            }
        }

        /// <summary>The kind of criterion (BooleanType, DateType, NumericType, StringType, FixedListType, EditableListType, UserType, SearchType) a data type searches as.</summary>
        public static FieldDataTypeEnum GetCategory(FieldDataTypeEnum dataType)
        {
            // FieldDataTypeEnum holds the database codes, so several names share one value: Bool stands for
            // BOOL, BOOLEAN, Boolean and Int (code 1), Date for DATE, DateTime and Datetime (2), Numeric for Number, FLOAT and Float (3).
            switch (dataType)
            {
                // The category names map to themselves, so calling GetCategory on its own result
                // returns the same category.
                case FieldDataTypeEnum.BooleanType:
                case FieldDataTypeEnum.Bool:
                    return FieldDataTypeEnum.BooleanType;
                case FieldDataTypeEnum.DateType:
                case FieldDataTypeEnum.Date:
                    return FieldDataTypeEnum.DateType;
                case FieldDataTypeEnum.NumericType:
                case FieldDataTypeEnum.Numeric:
                // Integer and Decimal search as numbers, the same as Numeric.
                case FieldDataTypeEnum.Integer:
                case FieldDataTypeEnum.Decimal:
                    return FieldDataTypeEnum.NumericType;
                case FieldDataTypeEnum.FixedListType:
                case FieldDataTypeEnum.List:
                    return FieldDataTypeEnum.FixedListType;
                case FieldDataTypeEnum.EditableListType:
                case FieldDataTypeEnum.MultiList:
                    return FieldDataTypeEnum.EditableListType;
                case FieldDataTypeEnum.UserType:
                case FieldDataTypeEnum.Principal:
                    return FieldDataTypeEnum.UserType;
                case FieldDataTypeEnum.SearchType:
                    return FieldDataTypeEnum.SearchType;
                // Any other type, including values that no case names, searches as text.
                default:
                    return FieldDataTypeEnum.StringType;
            }
        }

        /// <summary>
        /// Holds everything the subclasses share. A subclass adds only its operator type and its
        /// parsing of the values.
        /// </summary>
        public abstract class CriteriaInformationBase : ICriteriaInformation
        {
            /// <summary>
            /// Kept as given (for example Bool, not BooleanType), so FieldDataType can differ from
            /// the category that chose the class.
            /// </summary>
            private readonly FieldDataTypeEnum m_dataType;
            /// <summary>
            /// Holds CriteriaValue while Row is detached. Once the row is attached, both the getter
            /// and the setter use the Values rows, and this field is no longer read.
            /// </summary>
            private string m_detachedValue;

            protected CriteriaInformationBase(CSearchCriteriasDataSet.CriteriasRow row, FieldDataTypeEnum dataType)
            {
                // A null row is refused here, so every member can use Row without checking it.
                if (row == null)
                {
                    throw new ArgumentNullException("row");
                }

                Row = row;
                m_dataType = dataType;
            }

            public CSearchCriteriasDataSet.CriteriasRow Row { get; private set; }

            public FieldDataTypeEnum FieldDataType
            {
                get { return m_dataType; }
            }

            public string CriteriaField
            {
                // A DBNull Field reads as empty, and a null assignment is stored as empty, so this
                // getter never returns null.
                get { return Row.IsNull("Field") ? string.Empty : Row.Field; }
                set { Row.Field = value ?? string.Empty; }
            }

            public string CriteriaValue
            {
                get
                {
                    // A detached row returns the held value, or empty if none was set.
                    if (Row.RowState == System.Data.DataRowState.Detached)
                    {
                        return m_detachedValue ?? string.Empty;
                    }

                    // Collects every non-null Value child row in the order GetValuesRows returns
                    // them. Example: rows "3" and "7" give "3,7", and no rows give an empty
                    // string.
                    var values = new List<string>();
                    foreach (CSearchCriteriasDataSet.ValuesRow valueRow in Row.GetValuesRows())
                    {
                        if (!valueRow.IsNull("Value"))
                        {
                            values.Add(valueRow.Value);
                        }
                    }

                    return string.Join(ValueSeparator.ToString(), values.ToArray());
                }
                set
                {
                    if (Row.RowState == System.Data.DataRowState.Detached)
                    {
                        // the criterion joins its data set later (AdvancedSearchInformation.AddCriteria)
                        m_detachedValue = value;
                    }
                    else
                    {
                        // SetValues deletes the existing value rows and adds one row holding the
                        // whole string, so "3,7" is stored as one value and read back unchanged. A
                        // null value leaves no value rows.
                        SearchInformation.SetValues(Row, value);
                    }
                }
            }

            protected string OperatorValue
            {
                // A DBNull Operator reads as empty, and each operator class then falls back to its
                // default operator.
                get { return Row.IsNull("Operator") ? string.Empty : Row.Operator; }
            }

            /// <summary>
            /// Each subclass returns the operator class that fits its field kind.
            /// </summary>
            public abstract OperatorInformation OperatorInformation { get; }

            public bool IsCustomField
            {
                // "Doc.F12" gives 12 and counts as a custom field. "Doc.Subject", "Doc.F0" and
                // "Doc.F-3" give 0 or less and do not.
                get { return SearchInformation.ParseCustomFieldID(CriteriaField) > 0; }
            }

            protected string[] SplitValues()
            {
                // Empty entries are dropped, so "3,,7" gives two values and an empty CriteriaValue
                // gives none. Entries are not trimmed here.
                return CriteriaValue.Split(new[] { ValueSeparator }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        public class BooleanCriteriaInformation : CriteriaInformationBase
        {
            public BooleanCriteriaInformation(CSearchCriteriasDataSet.CriteriasRow row, FieldDataTypeEnum dataType)
                : base(row, dataType)
            {
            }

            public override OperatorInformation OperatorInformation
            {
                // Boolean criteria only test for equality, so the stored operator is kept as raw
                // text and not parsed.
                get { return new OperatorInformation.EqualsOperatorInformation(OperatorValue); }
            }
        }

        public class StringCriteriaInformation : CriteriaInformationBase
        {
            public StringCriteriaInformation(CSearchCriteriasDataSet.CriteriasRow row, FieldDataTypeEnum dataType)
                : base(row, dataType)
            {
            }

            public OperatorInformation.StringOperatorInformation StringOperator
            {
                // Built fresh on each read, so setting CurrentOperatorValue on the returned object
                // does not change the row.
                get { return new OperatorInformation.StringOperatorInformation(OperatorValue); }
            }

            public override OperatorInformation OperatorInformation
            {
                get { return StringOperator; }
            }
        }

        public class DateCriteriaInformation : CriteriaInformationBase
        {
            public DateCriteriaInformation(CSearchCriteriasDataSet.CriteriasRow row, FieldDataTypeEnum dataType)
                : base(row, dataType)
            {
            }

            public OperatorInformation.DateOperatorInformation DateOperator
            {
                get { return new OperatorInformation.DateOperatorInformation(OperatorValue); }
            }

            public override OperatorInformation OperatorInformation
            {
                get { return DateOperator; }
            }

            /// <summary>The criterion's date (its first value, invariant culture); DateTime.MinValue when it has none.</summary>
            public DateTime DateValue
            {
                get
                {
                    string[] values = SplitValues();
                    DateTime date;
                    // Only the first value is parsed. A value that does not parse also gives
                    // DateTime.MinValue, so callers cannot tell it from an empty criterion.
                    if (values.Length > 0 && DateTime.TryParse(values[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                    {
                        return date;
                    }

                    return DateTime.MinValue;
                }
            }
        }

        public class NumericCriteriaInformation : CriteriaInformationBase
        {
            public NumericCriteriaInformation(CSearchCriteriasDataSet.CriteriasRow row, FieldDataTypeEnum dataType)
                : base(row, dataType)
            {
            }

            public OperatorInformation.NumericOperatorInformation NumericOperator
            {
                get { return new OperatorInformation.NumericOperatorInformation(OperatorValue); }
            }

            public override OperatorInformation OperatorInformation
            {
                get { return NumericOperator; }
            }

            /// <summary>The criterion's number; a value that is not a number is refused.</summary>
            public decimal NumericValue
            {
                get
                {
                    string[] values = SplitValues();
                    decimal number;
                    // Unlike DateValue, an empty or unparsable value throws. The invariant culture
                    // expects a dot as the decimal point. "1,5" has already been split at the
                    // comma by SplitValues, so only "1" is read and the result is 1.
                    if (values.Length == 0 || !decimal.TryParse(values[0], NumberStyles.Number, CultureInfo.InvariantCulture, out number))
                    {
                        throw new FormatException(string.Format("Criterion '{0}' has no numeric value ('{1}').", CriteriaField, CriteriaValue));
                    }

                    return number;
                }
            }
        }

        public class ListCriteriaInformation : CriteriaInformationBase
        {
            public ListCriteriaInformation(CSearchCriteriasDataSet.CriteriasRow row, FieldDataTypeEnum dataType)
                : base(row, dataType)
            {
            }

            public override OperatorInformation OperatorInformation
            {
                // List criteria test membership, so the operator is kept as raw text, the same as
                // for Boolean criteria.
                get { return new OperatorInformation.EqualsOperatorInformation(OperatorValue); }
            }

            /// <summary>The IDs of the chosen list values.</summary>
            public List<long> ListValues
            {
                get
                {
                    var result = new List<long>();
                    // Each value is trimmed and parsed, and entries that are not numbers are
                    // skipped. Example: "3, x ,7" gives [3, 7].
                    foreach (string value in SplitValues())
                    {
                        long id;
                        if (long.TryParse(value.Trim(), out id))
                        {
                            result.Add(id);
                        }
                    }

                    return result;
                }
            }
        }

        public class UserCriteriaInformation : CriteriaInformationBase
        {
            public UserCriteriaInformation(CSearchCriteriasDataSet.CriteriasRow row, FieldDataTypeEnum dataType)
                : base(row, dataType)
            {
            }

            public OperatorInformation.UserOperatorInformation UserOperator
            {
                // InputUsers is the default operator. Any other operator makes IsValueConstant
                // true, and the typed users are then not needed.
                get { return new OperatorInformation.UserOperatorInformation(OperatorValue); }
            }

            public override OperatorInformation OperatorInformation
            {
                get { return UserOperator; }
            }
        }

        public class SearchCriteriaInformation : CriteriaInformationBase
        {
            public SearchCriteriaInformation(CSearchCriteriasDataSet.CriteriasRow row, FieldDataTypeEnum dataType)
                : base(row, dataType)
            {
            }

            public OperatorInformation.SearchOperatorInformation SearchOperator
            {
                get { return new OperatorInformation.SearchOperatorInformation(OperatorValue); }
            }

            public override OperatorInformation OperatorInformation
            {
                get { return SearchOperator; }
            }

            /// <summary>The saved search whose results the criterion refers to.</summary>
            public long SearchID
            {
                get
                {
                    string[] values = SplitValues();
                    long id;
                    // Takes the first value, trimmed. A missing or non-numeric value gives 0,
                    // which GetListSubSearches skips.
                    return values.Length > 0 && long.TryParse(values[0].Trim(), out id) ? id : 0;
                }
            }
        }
    }
}
