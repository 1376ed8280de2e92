/*
 * Builds a T-SQL preamble of DECLARE statements from a dynamic parameter object, writing each
 * value inline as a literal. Integers pass through FormatSqlInteger, text through
 * EscapeSqlLiteral, and dates are written in invariant ISO form inside CAST. Any exception while
 * reading or converting a member makes GetDeclareParams return an empty string.
 */
using SelraNia.Server.Data;
using SelraNia.Server.Data.Dashboard;
using Aspose.Cells;
using System;
using System.Globalization;
using System.Linq.Expressions;

namespace SelraNia.Server.Logic
{
    public partial class GridLogic : BaseModal
    {
        private string GetDeclareParams(dynamic parameters)
        {
            string declare = "";
            // A missing member, a non-numeric ID or a null ShowArchived throws here, so no partial
            // preamble is ever returned.
            try
            {
                // Dates treat both null and DBNull as NULL, while text fields test only null; a
                // DBNull text value becomes an empty literal, and UseDateTime is always quoted, so
                // null gives ''.
                declare += @"
DECLARE @PrincipalID BIGINT = " + FormatSqlInteger(parameters.PrincipalID) +
@"
DECLARE @DelegateID BIGINT = " + FormatSqlInteger(parameters.DelegateID) +
@"
DECLARE @SolutionID BIGINT = " + FormatSqlInteger(parameters.SolutionID) +
@"
DECLARE @DocType INT = " + FormatSqlInteger(parameters.DocType) +
@"
DECLARE @StartDate DATETIME = " + (parameters.StartDate is DBNull || parameters.StartDate == null ? "NULL" : "CAST('" + ((DateTime)parameters.StartDate).ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture) + "' AS DATETIME)") +
"            " + @"
DECLARE @EndDate DATETIME = " + (parameters.EndDate is DBNull || parameters.EndDate == null ? "NULL" : "CAST('" + ((DateTime)parameters.EndDate).ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture) + "' AS DATETIME)") +
@"
DECLARE @TemplateID NVARCHAR(MAX) = " + (parameters.TemplateID == null ? "NULL" : "N'" + EscapeSqlLiteral(parameters.TemplateID) + "'") +
@"
DECLARE @StatusIDs NVARCHAR(MAX) = " + (parameters.StatusIDs == null ? "NULL" : "N'" + EscapeSqlLiteral(parameters.StatusIDs) + "'") +
@"
DECLARE @UserRole NVARCHAR(MAX) = " + (parameters.UserRole == null ? "NULL" : "N'" + EscapeSqlLiteral(parameters.UserRole) + "'") +
@"
DECLARE @ShowArchived BIT = " + (parameters.ShowArchived ? "1" : "0") +
@"
DECLARE @DateField NVARCHAR(100) = " + (parameters.DateField == null ? "NULL" : "'" + EscapeSqlLiteral(parameters.DateField) + "'") +
@"
DECLARE @SearchStr NVARCHAR(MAX) = " + (parameters.SearchStr == null ? "NULL" : "N'" + EscapeSqlLiteral(parameters.SearchStr) + "'") +
@"
DECLARE @UseDateTime NVARCHAR(100) = '" + EscapeSqlLiteral(parameters.UseDateTime) + @"'";
            } catch (Exception)
            {
                declare = "";
            }

            return declare;
        }

        private static string EscapeSqlLiteral(object value)
        {
            // Doubling quotes keeps the value inside its literal, e.g. O'Brien becomes O''Brien;
            // null becomes an empty string.
            return Convert.ToString(value).Replace("'", "''");
        }

        private static string FormatSqlInteger(object value)
        {
            if (value == null || value is DBNull)
                return "NULL";
            // Strings parse invariantly, e.g. "42" gives 42; non-numeric text throws
            // FormatException.
            return Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
        }
    }
}
