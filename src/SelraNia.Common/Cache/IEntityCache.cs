namespace SelraNia.Common.Cache
{
	/// <summary>A cache of entities by ID.</summary>
	public interface IEntityCache
	{
		ITransactionManager TransactionManager { get; set; }
		void Remove(params long[] entityIDs);
		void Clear();
	}
}
