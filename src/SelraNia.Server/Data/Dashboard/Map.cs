/*
 * Changes how NPoco writes byte[] members: a null array becomes a VarBinary parameter holding
 * DBNull, so SQL Server receives a typed binary null. Non-null arrays pass through unchanged, and
 * all other member types use NPoco's default conversion.
 */
using System;
namespace SelraNia.Server.Data.Dashboard
{
    public class Map : global::NPoco.DefaultMapper
    {
        public override Func<object, object> GetToDbConverter(Type destType, System.Reflection.MemberInfo sourceMemberInfo)
        {
            if (global::NPoco.ReflectionUtils.GetMemberInfoType(sourceMemberInfo) == typeof(byte[]))
                return x =>
                {
                    var result = x;
                    if (x == null)
                    {
                        // In SqlClient, size -1 means VarBinary(max), so the null is not tied to a
                        // fixed length.
                        result = new System.Data.SqlClient.SqlParameter("_bytes", System.Data.SqlDbType.VarBinary, -1);
                        ((System.Data.Common.DbParameter)result).Value = DBNull.Value;
                    }

                    return result;
                };

            return base.GetToDbConverter(destType, sourceMemberInfo);
        }
    }
}
