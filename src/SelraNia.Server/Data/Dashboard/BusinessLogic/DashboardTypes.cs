/*
 * Kinds of object a dashboard permission applies to, numbered from 1, so 0 matches none.
 */
using SelraNia.Server.Logic;

namespace SelraNia.Server.Data.Dashboard.BusinessLogic
{
    public enum TypePermission
    {
        View = 1,
        Statistic = 2,
        Solution = 3,
        GlobalField = 4,
        Template = 5
    }
}
