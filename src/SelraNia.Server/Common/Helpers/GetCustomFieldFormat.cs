/*
 * Callback type that formats a custom field of an item as text, given a column and a delegate id.
 */
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Views;

namespace SelraNia.Server.Common.Helpers
{
    public delegate string GetCustomFieldFormat(Item item, long delegateID, ColumnItem column);
}
