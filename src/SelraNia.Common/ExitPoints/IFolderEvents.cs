using System.Data;

namespace SelraNia.Common.ExitPoints
{
    /// <summary>Exit point raised when items move between folders: the item IDs and the folder paths.</summary>
    public interface IFolderEvents
    {
        IExitPointResult<DataSet> BeforeFolderChangeEvent(ExitPointContext context, FolderEvent folderEvent, ref long[] itemIDs, ref string[] paths);
    }
}
