/*
 * Simple IAzManDBUser holding a SID, an optional user name and a dictionary of extra columns. The
 * shorter constructors chain to the full one with null for what they omit. A null dictionary is
 * replaced by an empty one, so CustomColumns is never null.
 */
using System.Collections.Generic;
using NetSqlAzMan.Interfaces;

namespace SelraNia.Server.Logic.AccessControl
{
    internal class DbAzManUser : IAzManDBUser
    {
        private readonly IAzManSid customSid;
        private readonly string userName;
        private readonly Dictionary<string, object> customColumns;

        public DbAzManUser(IAzManSid customSid)
            : this(customSid, null)
        {
        }

        public DbAzManUser(IAzManSid customSid, string userName)
            : this(customSid, userName, null)
        {
        }

        public DbAzManUser(IAzManSid customSid, string userName, Dictionary<string, object> customColumns)
        {
            this.customSid = customSid;
            this.userName = userName;
            this.customColumns = customColumns ?? new Dictionary<string, object>();
        }

        public IAzManSid CustomSid
        {
            get { return customSid; }
        }

        public string UserName
        {
            get { return userName; }
        }

        public Dictionary<string, object> CustomColumns
        {
            get { return customColumns; }
        }
    }
}
