using SelraNia.Shared.Web.Common.Entities;

namespace SelraNia.Common.ExitPoints
{
    /// <summary>Exit point that computes the value of a calculated field whose formula names the module.</summary>
    public interface ICalculatedFieldsEvents
    {
        IExitPointResult<string> CalculateField(long delegateID, long fieldID, Item item, string formula);
    }
}
