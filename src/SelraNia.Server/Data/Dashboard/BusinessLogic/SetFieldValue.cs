/*
 * Callback type that stores a field value for a custom field on behalf of a delegate id.
 */
using SelraNia.Common.Types;
using SelraNia.Shared.Web.Common.Entities.Templates;

namespace SelraNia.Server.Data.Dashboard.BusinessLogic
{
    public delegate void SetFieldValue(CustomFieldStruct customFieldStruct, Field field, FieldValue fieldValue, long delegateID);
}
