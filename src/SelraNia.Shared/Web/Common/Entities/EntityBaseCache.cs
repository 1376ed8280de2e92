/*
 * An empty static class, apart from the generic EntityBaseCache<T> that holds the cache.
 */
namespace SelraNia.Shared.Web.Common.Entities
{
	public static class EntityBaseCache
	{
	}
}
