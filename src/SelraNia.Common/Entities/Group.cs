using System;
using System.Collections.Generic;
using System.Linq;
using SelraNia.Common.DataSets;
using SelraNia.Common.Types;

namespace SelraNia.Common.Entities
{
	/// <summary>A group principal.</summary>
	public class Group : Principal
	{
		public Group(PrincipalDataSet data) : base(data)
		{
		}

		private static readonly Lazy<long> systemGroupID = new Lazy<long>(() => new SelraNia.Server.Logic.GeneralLogic().SystemGroupID);

		/// <summary>The system group of this server (server ID + 1, as GeneralLogic computes it from ABServerDetails).</summary>
		public static long SystemGroupID
		{
			get { return systemGroupID.Value; }
		}

		/// <summary>The group every principal belongs to (the one after the system group).</summary>
		public static long AllGroupID
		{
			get { return SystemGroupID + 1; }
		}

		private long[] memberIDs;

		/// <summary>The group's members, read once per group entity read from the cache (ABGroupMembers is keyed by GroupID: dbo.GroupGetMembers).</summary>
		public long[] MemberIDs
		{
			get { return memberIDs ?? (memberIDs = Entity.GetEntityIDs(SelraNia.Server.Data.GroupCommands.GetMembers(EntityID))); }
		}

		public List<Principal> Members
		{
			get { return PrincipalCache.GetPrincipals(MemberIDs); }
		}

		/// <summary>Members (and everyone, for the all group) may use the group; other rights follow the owner rules.</summary>
		public bool HasRight(User user, UserAccessRightsEnum right)
		{
			if (user == null)
				return false;
			if (right == UserAccessRightsEnum.View || right == UserAccessRightsEnum.Execute)
			{
				if (EntityID == AllGroupID || Array.IndexOf(user.GetContainingGroups(true, false), EntityID) >= 0)
					return true;
			}
			return base.HasRight(user, right);
		}
	}
}
