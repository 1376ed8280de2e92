using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SelraNia.Shared.Web.Common.Entities
{
	/// <summary>
	/// [JsonExtensionData] puts every JSON property into Values and writes them back out as
	/// top-level properties.
	/// </summary>
	public class DisableOnValues
	{
		// Read from the DisableOnValues server setting (JSON) and sent to the client as it is written there.
		[JsonExtensionData]
		public IDictionary<string, JToken> Values { get; set; }
	}
}
