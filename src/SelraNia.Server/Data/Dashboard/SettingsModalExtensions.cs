using System;
using System.Globalization;

namespace SelraNia.Server.Data.Dashboard
{
	/// <summary>
	/// The typed form of SettingsModal.GetServerSettings that the modals call (GetServerSettings&lt;bool&gt;("Key", false),
	/// GetServerSettings("Key", defValue: false)). It reads the setting through SettingsModal's own (cached) string reader
	/// and converts it; a value that does not convert gives the default.
	/// </summary>
	public static class SettingsModalExtensions
	{
		public static T GetServerSettings<T>(this SettingsModal modal, string settingKey, T defValue)
		{
			string defString = defValue == null ? string.Empty : Convert.ToString(defValue, CultureInfo.InvariantCulture);
			string value = modal.GetServerSettings(settingKey, defString);
			return ConvertSetting(value, defValue);
		}

		public static T ConvertSetting<T>(string value, T defValue)
		{
			if (value == null)
			{
				return defValue;
			}
			Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
			if (type == typeof(string))
			{
				return (T)(object)value;
			}
			string trimmed = value.Trim();
			if (trimmed.Length == 0)
			{
				return defValue;
			}
			try
			{
				if (type == typeof(bool))
				{
					bool b;
					if (bool.TryParse(trimmed, out b))
					{
						return (T)(object)b;
					}
					if (trimmed == "1" || trimmed == "0")
					{
						return (T)(object)(trimmed == "1");
					}
					return defValue;
				}
				if (type.IsEnum)
				{
					return (T)Enum.Parse(type, trimmed, true);
				}
				return (T)Convert.ChangeType(trimmed, type, CultureInfo.InvariantCulture);
			}
			catch (FormatException)
			{
				return defValue;
			}
			catch (InvalidCastException)
			{
				return defValue;
			}
			catch (OverflowException)
			{
				return defValue;
			}
			catch (ArgumentException)
			{
				return defValue;
			}
		}
	}
}
