/*
 * The folder-change moments an exit point can be raised for.
 */
namespace SelraNia.Common.ExitPoints
{
    public enum FolderEvent
    {
        AfterFolderChange,
        BeforeFolderChangeArray
    }
}
