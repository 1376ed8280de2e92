using System;
using SelraNia.Common.Cache;

namespace SelraNia.Common.LocalDatabase
{
    /// <summary>Creates the entity cache of an entity cache type (PrincipalCache, DocCache, ...) for a user.</summary>
    public interface ICacheLogic
    {
        IEntityCache CreateCache(long userID, Type type);
    }
}
