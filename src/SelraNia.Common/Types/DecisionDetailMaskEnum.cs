using System;

namespace SelraNia.Common.Types
{
	[Flags]
	public enum DecisionDetailMaskEnum : long
	{
		None = 0,
		CcRecipients = 1L << 0,
		DateDecision = 1L << 1,
		DateStart = 1L << 2,
		Decided_By = 1L << 3,
		DescriptionText = 1L << 4,
		FolderID = 1L << 5,
		ParentID = 1L << 6,
		Priority = 1L << 7,
		Subject = 1L << 8,
		TemplateID = 1L << 9,
		ToRecipients = 1L << 10,
		All = -1L,
	}
}
