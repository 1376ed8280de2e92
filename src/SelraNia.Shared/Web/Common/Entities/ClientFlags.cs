using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class ClientFlags
	{
		// The template's client flags are the web client's own: whatever it sends is kept and sent back as it came.
		[JsonExtensionData]
		public IDictionary<string, JToken> Flags { get; set; }
	}
}
