using SelraNia.Common.Entities;

namespace SelraNia.Server.Logic
{
	public partial class DocLogic
	{
		/// <summary>The existing document of the ID as the entity type the caller expects (Task, Decision, …).</summary>
		protected internal static T GetValidEntity<T>(long entityID) where T : Doc
		{
			return (T)GetValidEntity(entityID);
		}
	}
}
