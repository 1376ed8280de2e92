// ---------------------------------------------
// Type   : SelraNia.Server.Logic.LookupLogic
// Created    On: 24/02/09
// ---------------------------------------------

using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using SelraNia.Common.API;
using SelraNia.Common.DataSets;
using SelraNia.Common.Entities;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Data;
using SelraNia.Shared.Resources.Messages;

namespace SelraNia.Server.Logic
{
	/// <summary>
	/// Cancellable arguments for adding several lookup values to one field, with the parent lookup
	/// ID and the raw value strings.
	/// </summary>
	public class BeforeAddLookupValueMultiEventArgs : CancellableEventArgs
	{
		long fieldID;
		long parentLookupID;
		string[] lookupValues;

		public BeforeAddLookupValueMultiEventArgs(long fieldID, long parentLookupID, string[] lookupValues)
		{
			this.fieldID = fieldID;
			this.parentLookupID = parentLookupID;
			this.lookupValues = lookupValues;
		}

		public long FieldID
		{
			get { return this.fieldID; }
		}

		public long ParentLookupID
		{
			get { return this.parentLookupID; }
		}

		public string[] LookupValues
		{
			get { return this.lookupValues; }
		}
	}

	/// <summary>
	/// Carries the lookup value entities after they were added.
	/// </summary>
	public class AfterAddLookupValueMultiEventArgs : EventArgs
	{
		List<LookupValue> lookupValues;

		public AfterAddLookupValueMultiEventArgs(List<LookupValue> lookupValues)
		{
			this.lookupValues = lookupValues;
		}

		public List<LookupValue> LookupValuesEntitities
		{
			get { return this.lookupValues; }
		}
	}

	/// <summary>
	/// Cancellable arguments for switching several lookup values on or off at once; On holds the
	/// requested state for every ID in LookupIDs.
	/// </summary>
	public class BeforeSetEnabledStateMultiEventArgs : CancellableEventArgs
	{
		long[] lookupIDs;
		bool on;

		public BeforeSetEnabledStateMultiEventArgs(long[] lookupIDs, bool on)
		{
			this.lookupIDs = lookupIDs;
			this.on = on;
		}

		public long[] LookupIDs
		{
			get { return this.lookupIDs; }
		}

		public bool On
		{
			get { return this.on; }
		}
	}

	/// <summary>
	/// Carries the affected lookup value entities after their enabled state was changed.
	/// </summary>
	public class AfterSetEnabledStateMultiEventArgs : EventArgs
	{
		List<LookupValue> lookupValues;

		public AfterSetEnabledStateMultiEventArgs(List<LookupValue> lookupValues)
		{
			this.lookupValues = lookupValues;
		}

		public List<LookupValue> LookupValuesEntitities
		{
			get { return this.lookupValues; }
		}
	}

}
