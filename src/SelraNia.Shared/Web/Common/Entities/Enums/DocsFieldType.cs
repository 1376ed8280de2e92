namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum DocsFieldType
	{
		// DateAndTime: the date field's ABFields.DataType (2). SingleUser takes the 0 it left: no stored code is known for it.
		DateAndTime = 2,
		MultipleUsers = 1,
		SingleUser = 0,
	}
}
