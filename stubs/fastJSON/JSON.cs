// Stand-in for fastJSON, which is not to be had here: the three calls SelraNia.Server makes, handed on to Newtonsoft.Json.
// As fastJSON does, an untyped result is made of plain Dictionary<string, object> and List<object>.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace fastJSON
{
	public static class JSON
	{
		public static string ToJSON(object obj)
		{
			// Newtonsoft.Json's defaults throw on an object that refers back to itself; fastJSON
			// writes the repeat as a reference.
			return JsonConvert.SerializeObject(obj);
		}

		public static T ToObject<T>(string json)
		{
			if (typeof(T) == typeof(object))
			{
				return (T)Parse(json);
			}
			return JsonConvert.DeserializeObject<T>(json);
		}

		public static object Parse(string json)
		{
			if (json == null)
			{
				return null;
			}
			using (JsonTextReader reader = new JsonTextReader(new System.IO.StringReader(json)))
			{
				reader.DateParseHandling = DateParseHandling.None;
				return ToPlain(JToken.ReadFrom(reader));
			}
		}

		private static object ToPlain(JToken token)
		{
			switch (token.Type)
			{
				case JTokenType.Object:
					Dictionary<string, object> dic = new Dictionary<string, object>();
					foreach (JProperty property in ((JObject)token).Properties())
					{
						dic[property.Name] = ToPlain(property.Value);
					}
					return dic;
				case JTokenType.Array:
					return token.Select(ToPlain).ToList();
				case JTokenType.Null:
				case JTokenType.Undefined:
					return null;
				default:
					return ((JValue)token).Value;
			}
		}
	}
}
