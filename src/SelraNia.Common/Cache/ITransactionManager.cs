namespace SelraNia.Common.Cache
{
	/// <summary>Tells a cache whether a database transaction is open, and hears of entities cached inside it (dropped on rollback).</summary>
	public interface ITransactionManager
	{
		bool InTransaction { get; }
		void EntityCached(IEntityCache cache, long entityID);
	}
}
