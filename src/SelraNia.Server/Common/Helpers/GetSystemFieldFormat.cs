/*
 * Callback type that produces text from an item alone.
 */
using SelraNia.Server.Logic;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;

namespace SelraNia.Server.Common.Helpers
{
    public delegate string GetSystemFieldFormat(Item item);

}
