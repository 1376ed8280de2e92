namespace SelraNia.Shared.Web.Common.Entities
{
	public enum ActivityBatchAction
	{
		ADD,
		UPD,
		DEL,
		Create,
		Add,
		Update,
		Delete,
	}
}
