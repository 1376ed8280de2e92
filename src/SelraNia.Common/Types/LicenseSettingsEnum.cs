namespace SelraNia.Common.Types
{
	// The code ORs and masks these (LicenseHelper 8111, DataUtil, CanExcel) but no member's bit is known; values kept as they were.
	public enum LicenseSettingsEnum
	{
		/// <summary>
		/// The values run from 0 (CatalogModule) to 16 (tasks) in declared order, so inserting or
		/// moving a member changes the values after it.
		/// </summary>
		CatalogModule,
		DashboardModule,
		DocLibModule,
		Domain,
		EmailSendWhiteList,
		ExcelEnabled,
		IdeaModule,
		LicenseFrom,
		LicenseTill,
		RelationsModule,
		ServicesModule,
		dashboard,
		excel,
		external_forms,
		reporting,
		statistics,
		tasks,
	}
}
