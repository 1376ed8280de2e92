/*
 * Reads a typed setting by key, optionally with a caller-supplied default.
 */
using SelraNia.Common.Config;

namespace SelraNia.Common.API
{
	public interface ISettingsLogic
	{
		T Read<T>(SettingsKey key);
		T Read<T>(SettingsKey key, T @default);
	}
}
