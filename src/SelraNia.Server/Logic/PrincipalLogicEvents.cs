/*
 * Defines handler arguments for three principal changes: setting one property, setting a
 * collection of properties, and setting access rights. The Before classes extend
 * CancellableEventArgs and hold the requested change together with the principal ID. The After
 * classes hold the Principal entity passed to them. Fields are assigned only in constructors and
 * exposed through getters.
 */
using System;

using SelraNia.Common.Types;

namespace SelraNia.Server.Logic
{
	public class BeforeSetPropertyEventArgs : CancellableEventArgs
	{
		private long principalID;
		private string propertiesSection;
		private string propertiesKey;
		/// <summary>
		/// Typed as object, so handlers must check the runtime type of the value themselves.
		/// </summary>
		private object propertiesValue;

		/// <summary>
		/// Stores section, key and value as given, without null or empty checks.
		/// </summary>
		public BeforeSetPropertyEventArgs( long principalID, string propertiesSection,
			string propertiesKey, object propertiesValue )
		{
			this.principalID = principalID;
			this.propertiesSection = propertiesSection;
			this.propertiesKey = propertiesKey;
			this.propertiesValue = propertiesValue;
		}

		public long PrincipalID
		{
			get
			{
				return principalID;
			}
		}

		public string PropertiesSection
		{
			get
			{
				return propertiesSection;
			}
		}

		public string PropertiesKey
		{
			get
			{
				return propertiesKey;
			}
		}

		public object PropertiesValue
		{
			get
			{
				return propertiesValue;
			}
		}
	}

	public class AfterSetPropertyEventArgs : EventArgs
	{
		SelraNia.Common.Entities.Principal principal;

		public AfterSetPropertyEventArgs( SelraNia.Common.Entities.Principal principal )
		{
			this.principal = principal;
		}

		public SelraNia.Common.Entities.Principal PrincipalEntity
		{
			get
			{
				return principal;
			}
		}
	}


	public class BeforeSetPropertiesEventArgs : CancellableEventArgs
	{
		private long principalID;
		private SettingsCollection properties;

		public BeforeSetPropertiesEventArgs( long principalID, SettingsCollection properties )
		{
			this.principalID = principalID;
			this.properties = properties;
		}

		public long PrincipalID
		{
			get
			{
				return principalID;
			}
		}

		/// <summary>
		/// Returns the collection given to the constructor.
		/// </summary>
		public SettingsCollection Properties
		{
			get
			{
				return properties;
			}
		}
	}

	public class AfterSetPropertiesEventArgs : EventArgs
	{
		SelraNia.Common.Entities.Principal principal;

		public AfterSetPropertiesEventArgs( SelraNia.Common.Entities.Principal principal )
		{
			this.principal = principal;
		}

		public SelraNia.Common.Entities.Principal PrincipalEntity
		{
			get
			{
				return principal;
			}
		}
	}



	public class BeforeSetAccessRightsEventArgs : CancellableEventArgs
	{
		private long principalID;
		/// <summary>
		/// Kept separately from principalID because the constructor takes the two IDs as distinct
		/// arguments, so handlers should not assume they are equal.
		/// </summary>
		private long principalIDWithRights;
		private UserAccessRightsEnum rights;

		public BeforeSetAccessRightsEventArgs( long principalID, long principalIDWithRights, UserAccessRightsEnum rights )
		{
			this.principalID = principalID;
			this.principalIDWithRights = principalIDWithRights;
			this.rights = rights;
		}

		public long PrincipalID
		{
			get
			{
				return principalID;
			}
		}

		public long PrincipalIDWithRights
		{
			get
			{
				return principalIDWithRights;
			}
		}

		/// <summary>
		/// Exposes the rights field under the name AccessRights.
		/// </summary>
		public UserAccessRightsEnum AccessRights
		{
			get
			{
				return rights;
			}
		}
	}

	public class AfterSetAccessRightsEventArgs : EventArgs
	{
		SelraNia.Common.Entities.Principal principal;

		public AfterSetAccessRightsEventArgs( SelraNia.Common.Entities.Principal principal )
		{
			this.principal = principal;
		}

		public SelraNia.Common.Entities.Principal PrincipalEntity
		{
			get
			{
				return principal;
			}
		}
	}
}
