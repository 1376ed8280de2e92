/*
 * Collects a SQL text and named values and renders them as one batch, with each value as a typed
 * DECLARE statement ahead of the text, so the text can refer to the values as @names. AddPara
 * records the values in call order. ToString writes them out, and the type that SqlType picks for
 * each value decides how Literal writes it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SelraNia.Server.Logic
{
    /// <summary>
    /// A SQL text with the parameters it uses; ToString gives the batch with the parameters declared in front,
    /// so that it can be handed to a Fetch that takes plain SQL.
    /// </summary>
    public class SqlWhere
    {
        private readonly string sql;
        /// <summary>
        /// Kept as a list in call order, so adding the same name twice gives two DECLARE
        /// statements.
        /// </summary>
        private readonly List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();

        public SqlWhere(string sql)
        {
            this.sql = sql ?? "";
        }

        public void AddPara(string name, object value)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("A parameter needs a name.", nameof(name));
            }
            // A leading @ is added when missing, so "id" and "@id" are both stored as "@id".
            parameters.Add(new KeyValuePair<string, object>(name.StartsWith("@") ? name : "@" + name, value));
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            foreach (var p in parameters)
            {
                // For example, AddPara("id", 5) gives "DECLARE @id BIGINT = 5;" on its own line. A
                // null value gives "DECLARE @id NVARCHAR(MAX) = NULL;".
                sb.Append("DECLARE ").Append(p.Key).Append(' ').Append(SqlType(p.Value)).Append(" = ").Append(Literal(p.Value)).AppendLine(";");
            }
            sb.Append(sql);
            return sb.ToString();
        }

        private static string SqlType(object value)
        {
            // All integer types share BIGINT, and decimal, double and float all become FLOAT, so
            // the declared type only separates the kinds of value.
            if (value is long || value is int || value is short || value is byte) return "BIGINT";
            if (value is bool) return "BIT";
            if (value is decimal || value is double || value is float) return "FLOAT";
            if (value is DateTime) return "DATETIME";
            return "NVARCHAR(MAX)";
        }

        private static string Literal(object value)
        {
            if (value == null || value is DBNull) return "NULL";
            if (value is bool) return (bool)value ? "1" : "0";
            // The ISO-like format is written with the invariant culture, so the literal does not
            // depend on the server's regional settings.
            if (value is DateTime) return "'" + ((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";
            // Numbers are written with the invariant culture, so 1.5 stays "1.5" and never becomes
            // "1,5".
            if (value is IFormattable && SqlType(value) != "NVARCHAR(MAX)") return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            // Every other value becomes a Unicode string literal with single quotes doubled, so
            // it's becomes N'it''s'.
            return "N'" + Convert.ToString(value, CultureInfo.InvariantCulture).Replace("'", "''") + "'";
        }
    }
}
