using System;

namespace SelraNia.Common.Types
{
	/// <summary>A new template, handed to the template's create events.</summary>
	[Serializable]
	public class CreateTemplateStruct
	{
	}
}
