/*
 * Declares field creation and detail updates. Two batch calls take an array of IDs alongside an
 * array of rights or default flags.
 */
using SelraNia.Common.Entities;
using SelraNia.Common.Types;

namespace SelraNia.Common.API
{
	public interface IFieldLogic
	{
		Field CreateField(CreateFieldStruct details);
		Field SetFieldDetails(long fieldID, FieldDetails details);
		Field SetAccessRightMulti(long fieldID, long[] principalIDs, FieldAccessRightsEnum[] accessRights);
		void SetFieldDefaultLookups(long fieldID, long[] lookupIDs, bool[] isDefault);
	}
}
