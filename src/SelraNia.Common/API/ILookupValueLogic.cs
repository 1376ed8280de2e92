/*
 * Declares batch edits of a field's lookup values (add, enable or disable, set values, reorder).
 * Each returns a list of LookupValue.
 */
using System.Collections.Generic;
using SelraNia.Common.Entities;

namespace SelraNia.Common.API
{
	public interface ILookupValueLogic
	{
		List<LookupValue> AddLookupValueMulti(long fieldID, long parentLookupID, string[] values);
		List<LookupValue> SetEnabledStateMulti(long[] lookupIDs, bool on);
		List<LookupValue> SetLookupValues(long fieldID, long[] lookupIDs, string[] values);
		List<LookupValue> SetSortOrder(long fieldID, long[] lookupIDs, int[] sortIndexes);
	}
}
