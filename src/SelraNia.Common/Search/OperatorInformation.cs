using System;

namespace SelraNia.Common.Search
{
    /// <summary>
    /// The operator of an advanced search criterion. Each kind of field has its own operators; the operator is
    /// kept in the criterion's Operator column as the operator's name (or its number).
    /// </summary>
    public abstract class OperatorInformation
    {
        protected OperatorInformation(string value)
        {
            RawValue = value ?? string.Empty;
        }

        /// <summary>The operator as the criterion stores it.</summary>
        public string RawValue { get; protected set; }

        /// <summary>
        /// Whether the criterion's value is fixed by the operator (e.g. "the current user")
        /// rather than typed in by the user.
        /// </summary>
        public virtual bool IsValueConstant
        {
            get { return false; }
        }

        protected static T ParseEnum<T>(string value, T defaultValue) where T : struct
        {
            T result;
            if (!string.IsNullOrEmpty(value) && Enum.TryParse(value.Trim(), true, out result) && Enum.IsDefined(typeof(T), result))
            {
                return result;
            }

            return defaultValue;
        }

        public override string ToString()
        {
            return RawValue;
        }

        public class StringOperatorInformation : OperatorInformation
        {
            public enum StringOperatorTypesEnum
            {
                Contains,
                ContainWholeWord,
                StartsWith
            }

            public StringOperatorInformation(string value)
                : base(value)
            {
                CurrentOperatorValue = ParseEnum(value, StringOperatorTypesEnum.Contains);
            }

            public StringOperatorTypesEnum CurrentOperatorValue { get; set; }
        }

        public class NumericOperatorInformation : OperatorInformation
        {
            public enum NumericOperatorTypesEnum
            {
                EqualsTo,
                GreaterThan,
                LowerThan,
                GreaterThanOrEqualsTo,
                LowerThanOrEqualsTo,
                Different
            }

            public NumericOperatorInformation(string value)
                : base(value)
            {
                CurrentOperatorValue = ParseEnum(value, NumericOperatorTypesEnum.EqualsTo);
            }

            public NumericOperatorTypesEnum CurrentOperatorValue { get; set; }
        }

        public class DateOperatorInformation : OperatorInformation
        {
            public DateOperatorInformation(string value)
                : base(value)
            {
                CurrentOperatorValue = ParseEnum(value, SearchDateOperatorsEnum.Equals);
            }

            public SearchDateOperatorsEnum CurrentOperatorValue { get; set; }

            /// <summary>Today, "not beyond today", "not before today" need no value.</summary>
            public override bool IsValueConstant
            {
                get
                {
                    return CurrentOperatorValue == SearchDateOperatorsEnum.Today
                        || CurrentOperatorValue == SearchDateOperatorsEnum.NotBeyond
                        || CurrentOperatorValue == SearchDateOperatorsEnum.NotBefore;
                }
            }
        }

        public class UserOperatorInformation : OperatorInformation
        {
            public enum UserOperatorTypesEnum
            {
                /// <summary>The users typed into the criterion.</summary>
                InputUsers,
                /// <summary>The user who runs the search.</summary>
                CurrentUser
            }

            public UserOperatorInformation(string value)
                : base(value)
            {
                CurrentOperatorValue = ParseEnum(value, UserOperatorTypesEnum.InputUsers);
            }

            public UserOperatorTypesEnum CurrentOperatorValue { get; set; }

            public override bool IsValueConstant
            {
                get { return CurrentOperatorValue != UserOperatorTypesEnum.InputUsers; }
            }
        }

        public class SearchOperatorInformation : OperatorInformation
        {
            public enum SearchOperatorTypesEnum
            {
                IsInSearchResults,
                IsNotInSearchResults
            }

            public SearchOperatorInformation(string value)
                : base(value)
            {
                CurrentOperatorValue = ParseEnum(value, SearchOperatorTypesEnum.IsInSearchResults);
            }

            public SearchOperatorTypesEnum CurrentOperatorValue { get; set; }
        }

        /// <summary>Boolean and list criteria compare for equality (lists: membership).</summary>
        public class EqualsOperatorInformation : OperatorInformation
        {
            public EqualsOperatorInformation(string value)
                : base(value)
            {
            }
        }
    }
}
