namespace SelraNia.Common.Cache
{
	/// <summary>Counts a cache's items, requests, hits, misses, invalid entries and compactions.</summary>
	public interface ICachePerformance
	{
		void SetCount(int entityCount);
		void IncCompactCount();
		void IncRequests();
		void IncMiss();
		void IncHit();
		void IncInvalid();
	}
}
