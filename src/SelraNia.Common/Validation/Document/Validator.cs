using System;
using System.Data;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;

namespace SelraNia.Common.Validation.Document
{
    /// <summary>Checks and conversions the document logic applies to the documents a client sends.</summary>
    public static class Validator
    {
        /// <summary>Flags whose client column has another name than the flag.</summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> s_columnOfFlag =
            new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "GlblAccess", "GlobalAccess" }
            };

        /// <summary>
        /// Whether a start date lies on or before an end date. A date that is not set
        /// (Entity.NULL_DATE, DateTime.MinValue) does not limit the other.
        /// </summary>
        public static bool IsStartDateBeforeEndDate(DateTime startDate, DateTime endDate)
        {
            if (IsUnset(startDate) || IsUnset(endDate))
            {
                return true;
            }

            return startDate <= endDate;
        }

        /// <summary>
        /// The security flags of a document as its client row carries them: one boolean column per flag,
        /// named as the flag (NoEditDue, NoResponse, NoViewDue, NoCViewDue, HideFromAdmins, GlblAccess as GlobalAccess, ...),
        /// and, where the row has it, an integer "Flags" column with the flags the client does not show
        /// (without it, those flags keep the value the stored document has).
        /// </summary>
        public static DocFlags GetDocFlags(CDocDataSet.DocsRow docRow)
        {
            if (docRow == null)
            {
                throw new ArgumentNullException("docRow");
            }

            DataRow row = docRow;
            DataColumnCollection columns = row.Table.Columns;
            long result = 0;

            if (columns.Contains("Flags") && !row.IsNull("Flags"))
            {
                result = Convert.ToInt64(row["Flags"]);
            }
            else if (columns.Contains("DocID") && !row.IsNull("DocID") && Convert.ToInt64(row["DocID"]) > 0)
            {
                // the flags the row has no column for keep the value the document has
                Doc stored = DocCache.GetDoc(Convert.ToInt64(row["DocID"]));
                if (stored != null)
                {
                    result = Convert.ToInt64(stored.Flags);
                }
            }

            foreach (DocFlags flag in Enum.GetValues(typeof(DocFlags)))
            {
                long bits = Convert.ToInt64(flag);
                string name = flag.ToString();
                string column;
                if (s_columnOfFlag.TryGetValue(name, out column))
                {
                    name = column;
                }

                if (bits == 0 || !columns.Contains(name) || row.IsNull(name))
                {
                    continue;
                }

                if (Convert.ToBoolean(row[name]))
                {
                    result |= bits;
                }
                else
                {
                    result &= ~bits;
                }
            }

            return (DocFlags)Enum.ToObject(typeof(DocFlags), result);
        }

        private static bool IsUnset(DateTime date)
        {
            return date == DateTime.MinValue;
        }
    }
}
