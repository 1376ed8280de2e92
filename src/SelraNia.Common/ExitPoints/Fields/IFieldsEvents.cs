using System.Collections.Generic;
using SelraNia.Common.Entities;

namespace SelraNia.Common.ExitPoints.Fields
{
    /// <summary>Exit point that supplies field values (rows of ID/value pairs) for the given fields.</summary>
    public interface IFieldsEvents
    {
        IExitPointResult<List<List<IDValue>>> GetFieldsValues(List<IDValue> fields);
    }
}
