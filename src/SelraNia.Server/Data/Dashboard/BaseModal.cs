/*
 * Creates NPoco database handles for the SelraNia connection setting and an Elasticsearch client,
 * with each call returning a new object for the caller to own. Every NPoco handle gets the Map
 * mapper, so null byte arrays are sent as typed binary nulls. GetDB also picks the isolation level
 * and a command timeout. GetStaticDB keeps NPoco's default isolation and looks only at the debug
 * timeout.
 */
using SelraNia.Common.Config;
using System;
using System.Web;

namespace SelraNia.Server.Data.Dashboard
{
    /// <summary>
    /// Used to get a db for work
    /// </summary>
    public abstract class BaseModal
    {
        /// <param name="isLogEnabled">Whether the database logs its commands; this NPoco database logs none, so false asks for what it does.</param>
        public virtual global::NPoco.Database GetDB(Boolean isDirtyRead = false, bool isLogEnabled = true)
        {
            // Dirty reads use ReadUncommitted, which can see rows that other transactions have not
            // yet committed; otherwise ReadCommitted is used.
            var isolationLevel = isDirtyRead ? System.Data.IsolationLevel.ReadUncommitted : System.Data.IsolationLevel.ReadCommitted;

            NPoco.Database db = new NPoco.Database(GlobalSettings.DBS.SelraNia, new SqlServerDatabaseType(), System.Data.SqlClient.SqlClientFactory.Instance, isolationLevel);
            db.Mappers.Add(new Map());

            // A positive debug timeout wins over the server value. For example, a debug value of 0
            // and a server value of 60 give 60. With neither set, NPoco's own default timeout
            // stays.
            if (ServerDebug.SqlTimeout > 0)
                db.CommandTimeout = ServerDebug.SqlTimeout;
            else if (SelraNia.Server.Common.StaticFields.StaticFields.ServerStaticFields.SQLTimeout.HasValue)
                db.CommandTimeout = SelraNia.Server.Common.StaticFields.StaticFields.ServerStaticFields.SQLTimeout.Value;

            return db;
        }

        public static global::NPoco.Database GetStaticDB()
        {
            // No isolation level is passed here, and the server SQLTimeout is not consulted.
            NPoco.Database db = new NPoco.Database(GlobalSettings.DBS.SelraNia, new SqlServerDatabaseType(), System.Data.SqlClient.SqlClientFactory.Instance);
            db.Mappers.Add(new Map());

            if (ServerDebug.SqlTimeout > 0)
                db.CommandTimeout = ServerDebug.SqlTimeout;
             
            return db;
        }

        public static Nest.ElasticClient GetElasticClient()
        {
            // The endpoint is fixed to the local node on the default Elasticsearch port.
            var uri = new Uri("http://localhost:9200");
            var conectionSetting = new Nest.ConnectionSettings(uri);
            var client = new Nest.ElasticClient(conectionSetting);

            return client;
        }
    }
}
