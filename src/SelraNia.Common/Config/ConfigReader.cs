using System;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;

namespace SelraNia.Common.Config
{
	/// <summary>Reads the application's appSettings (web.config).</summary>
	public static class ConfigReader
	{
		/// <summary>The value of key, or null when it is not set.</summary>
		public static string GetValue(string key)
		{
			try
			{
				return ConfigurationManager.AppSettings[key];
			}
			catch (ConfigurationErrorsException)
			{
				return null;
			}
		}

		/// <summary>The value of key converted to T, or defaultValue when it is not set or does not convert.</summary>
		public static T GetValue<T>(string key, T defaultValue)
		{
			string value = GetValue(key);
			if (value == null)
			{
				return defaultValue;
			}
			try
			{
				Type target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
				if (target == typeof(string))
				{
					return (T)(object)value;
				}
				if (target.IsEnum)
				{
					return (T)Enum.Parse(target, value, true);
				}
				if (target == typeof(bool) && (value == "1" || value == "0"))
				{
					return (T)(object)(value == "1");
				}
				TypeConverter converter = TypeDescriptor.GetConverter(target);
				return (T)converter.ConvertFromString(null, CultureInfo.InvariantCulture, value.Trim());
			}
			catch (Exception)
			{
				return defaultValue;
			}
		}
	}
}
