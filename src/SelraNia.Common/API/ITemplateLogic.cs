/*
 * Returns the favorite templates; the call takes no user argument.
 */
using SelraNia.Common.DataSets;

namespace SelraNia.Common.API
{
	public interface ITemplateLogic
	{
		EntityNameDataSet GetFavoriteTemplates();
	}
}
