/*
 * Converts the PropertiesJSON text of fields and field values to a name-to-value dictionary and
 * back, and reads one property as a string. Parse is lenient: empty, blank or unparsable JSON
 * gives an empty dictionary.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	// The PropertiesJSON column of fields and field values: a JSON object of named properties.
	internal static class FieldPropertiesHelper
	{
		public static Dictionary<string, object> Parse(string json)
		{
			Dictionary<string, object> result = new Dictionary<string, object>();
			if (string.IsNullOrWhiteSpace(json))
			{
				return result;
			}
			try
			{
				JObject obj = JObject.Parse(json);
				foreach (KeyValuePair<string, JToken> pair in obj)
				{
					JValue value = pair.Value as JValue;
					// Scalars keep their .NET value (long, double, bool, string or null). Nested
					// objects and arrays are kept as compact JSON text, so {"a":[1,2]} stores the
					// string "[1,2]" under a.
					result[pair.Key] = value != null ? value.Value : (object)pair.Value.ToString(Formatting.None);
				}
			}
			catch (JsonException)
			{
			}
			return result;
		}

		public static string Get(Dictionary<string, object> properties, string name)
		{
			object value;
			if (properties != null && properties.TryGetValue(name, out value) && value != null)
			{
				// Booleans come out lower case, "true" or "false" as in JSON, not .NET's "True".
				return value is bool ? value.ToString().ToLowerInvariant() : value.ToString();
			}
			return null;
		}

		public static string ToJSON(Dictionary<string, object> properties)
		{
			return properties == null ? null : JsonConvert.SerializeObject(properties);
		}
	}
}
