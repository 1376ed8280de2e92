using SelraNia.Common.ClientDataSets;
using SelraNia.Common.Entities;

namespace SelraNia.Common.ReportService
{
    public interface IReport
    {
        LayoutType Layout { get; }

        /// <summary>Whether the first row of <see cref="Cells"/> holds the field names.</summary>
        bool IncludeHeaderCells { get; set; }

        /// <summary>The rows of cells of the last generated report, one row per item.</summary>
        ReportCell[][] Cells { get; }

        /// <summary>Generates the report the specification defines over the given items.</summary>
        bool Generate(ReportDataSet specification, Doc[] items);
    }
}
