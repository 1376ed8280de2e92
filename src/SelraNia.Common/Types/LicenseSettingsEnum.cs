namespace SelraNia.Common.Types
{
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
