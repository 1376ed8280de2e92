using System.Data;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.DataSets;

namespace SelraNia.Common.ExitPoints
{
    /// <summary>Exit point raised before the server creates or changes an item, a template, a report or a search.</summary>
    public interface IEntityEvents
    {
        IExitPointResult<DataSet> BeforeItemEvent(ExitPointContext context, ItemEvent itemEvent, ref CDocDataSet doc);

        IExitPointResult<DataSet> BeforeTypeEvent(ExitPointContext context, EntityEvent entityEvent, ref CTemplateDataset template);

        IExitPointResult<DataSet> BeforeReportEvent(ExitPointContext context, EntityEvent entityEvent, ref ReportDataSet report);

        IExitPointResult<DataSet> BeforeSearchEvent(ExitPointContext context, EntityEvent entityEvent, ref CSearchDataSet search);
    }
}
