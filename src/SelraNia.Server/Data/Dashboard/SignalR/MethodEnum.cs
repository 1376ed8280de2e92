/*
 * Single-member enum naming the UpdateItem operation.
 */
namespace SelraNia.Server.Data.Dashboard.SignalR
{
    public enum MethodEnum
    {
        UpdateItem
    };
}
