using System;

namespace SelraNia.Server.HttpHandlers.Dashboard
{
	/// <summary>
	/// Names the entity key ("GetAttachmentImages.handler", …) under which a handler is known.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
	public class HandlerEntityKeyAttribute : Attribute
	{
		public HandlerEntityKeyAttribute(string key)
		{
			Key = key;
		}

		public string Key { get; private set; }
	}
}
