namespace SelraNia.Common.Types
{
	/// <summary>
	/// The data types of custom fields. The kinds stored in ABFields.DataType have its codes, as the SQL in the code
	/// shows them: 1 int/bool, 2 date, 3 float, 4 string, 5 lookup, 6 multi-lookup, 7 multi-user, 10 attachment.
	/// MultiList (6) and Principal (7) as DataUtil's required-field check reads their columns. Names the code uses for
	/// other kinds get codes of their own (100 and up): no stored code is known for them.
	/// </summary>
	public enum FieldDataTypeEnum
	{
		/// <summary>
		/// Members that share a number are one value. Equality, casts and Enum.IsDefined cannot
		/// tell Bool from Int, and a switch may list only one name per number.
		/// </summary>
		ATTACHMENT = 10,
		Boolean = 1,
		Bool = 1,
		Datetime = 2,
		Date = 2,
		DateTime = 2,
		DATE = 2,
		FLOAT = 3,
		Float = 3,
		Int = 1,
		LOOKUP = 5,
		Lookup = 5,
		MULTILOOKUP = 6,
		MultiLookup = 6,
		MultiUsers = 7,
		NUMERIC = 3,
		SingleLookup = 5,
		StaticList = 6,
		String = 4,
		TEXT = 4,
		Text = 4,
		USER = 7,
		UserName = 7,
		Users = 7,
		/// <summary>
		/// A kind with no stored code needs a number no member has. Reusing one makes it an alias
		/// of that kind; for example, 7 would read as a multi-user field.
		/// </summary>
		ActionFile = 100,
		Alternative = 101,
		// BOOLEAN, Boolean: FieldUpdate's UpdateBool and StandAloneLogic's yes/no check are the int/bool field (1). BOOL and DATE
		// stand where Mono's ToString names 1 and 2 by them, as the report writers' ParentFormatDic keys (BOOL, DATE, FLOAT) ask.
		BOOLEAN = 1,
		BOOL = 1,
		BooleanType = 104,
		City = 105,
		CommentJustification = 106,
		Country = 107,
		DateType = 108,
		Decimal = 109,
		EditableListType = 110,
		FORMULA = 111,
		FixedListType = 112,
		Folder = 113,
		HTML = 114,
		// Integer: DataUtil reads it as the int column (1), but the _SHELL DocLogic switches on Bool (1) and Integer apart.
		Integer = 115,
		LABEL = 116,
		LIST = 5,
		Link = 118,
		// List: DataUtil reads it as the lookup (5)
		List = 5,
		MLTEXT = 120,
		AUTOINC = 121,
		MULTIPLELIST = 6,
		MULTIPLETEXT = 123,
		MULTI_SINGLE_LINE_CHECK_TYPE = 124,
		Membership = 125,
		MultiLineString = 126,
		MultiList = 6,
		MultiSelect = 128,
		MultilineText = 129,
		Multiples = 130,
		Number = 3,
		NumericType = 133,
		PRINCIPALS = 7,
		Paragraph = 135,
		ParentLinkedField = 136,
		People = 137,
		Principal = 7,
		SearchType = 139,
		SingleSelect = 140,
		StringType = 141,
		TextField = 142,
		// UID: FieldUpdate's UpdateAttachment, the attachment field (10).
		UID = 10,
		User = 7,
		UserLookup = 7,
		UserType = 146,
		YesNo = 147,
		// Numeric: DocCommands' only float branch writes @UpdateMask = (int)Numeric, the float field (3).
		Numeric = 3,
	}
}
