namespace SelraNia.Common.Types
{
	public enum FieldUsageEnum
	{
		// ABTemplateFields.Usage 3 is the response field in ExcelReportLogic (no required star, "response field").
		RecipientResponse = 3,
		/// <summary>
		/// TaskResponse shares 3 with RecipientResponse, so converting 3 back to a name may give
		/// either one. Compare values, not names.
		/// </summary>
		TaskResponse = 3,
		// No stored code is known for the names below (the SQL also reads Usage 1 and 2, unnamed); numbered after the known code.
		ByDocCreator = 4,
		/// <summary>
		/// This member is 5 and each later one is one more, so inserting a member renumbers every
		/// name after it.
		/// </summary>
		ByDocCreatorReadOnly,
		CC,
		Common,
		Creator,
		CustomField,
		Factor,
		FactorRangesOnly,
		ForViewersOnly,
		ForViewersOnlyReadOnly,
		InputEditable,
		InputMandatory,
		NoRating,
		ObjectivesField,
		Personal,
		Recepient,
		Recipient,
		ResponsibleUser1,
		ResponsibleUser2,
		Shared,
		StressfreeClient,
		TaskSend,
		ValueRange,
		Verifier,
	}
}
