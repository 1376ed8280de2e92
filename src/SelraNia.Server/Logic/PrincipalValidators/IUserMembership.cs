/*
 * Contract for group membership lookups, by principal id, with options to force a requery and to
 * include nested groups, or by group email. The internal ValueStruct pairs a GroupIDs array with a
 * GroupADIDs array.
 */
using System;

namespace SelraNia.Server.Logic.PrincipalValidators
{
    internal struct ValueStruct
    {
        public long[] GroupIDs;
        public String[] GroupADIDs;
    }

    public interface IUserMembership
    {
        long[] PrincipalMembership(long principalID, bool forceRequery, bool alsoNested);
        String[] ADMembership(string groupEmail);
    }
}
