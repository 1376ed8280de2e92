namespace SelraNia.Common.Logging
{
	/// <summary>Lowest level a log writes; appSettings "LogLevel" chooses it.</summary>
	public enum LogLevel
	{
		Debug = 0,
		Info = 1,
		Warn = 2,
		Error = 3,
		Fatal = 4,
		Off = 5
	}
}
