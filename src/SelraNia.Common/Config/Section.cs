namespace SelraNia.Common.Config
{
	/// <summary>A section of a SettingsCollection, under the name older code gives it (the collection's sections are SettingsSection).</summary>
	public abstract class Section
	{
		public abstract void Set(string key, object value);
	}
}
