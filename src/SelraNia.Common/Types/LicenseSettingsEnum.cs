namespace SelraNia.Common.Types
{
	// The first commit ORs and masks these (LicenseHelper 8111, DataUtil, CanExcel) but gives no bit of any member; values kept as they were.
	public enum LicenseSettingsEnum
	{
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
