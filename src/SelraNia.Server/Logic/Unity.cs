using System;
using NPoco;
using SelraNia.Server.Data.Dashboard;

namespace SelraNia.Server.Logic
{
    /// <summary>A unit of work over the SelraNia database: one NPoco Database for a group of grid reads.</summary>
    public class Unity : IDisposable
    {
        public Unity()
        {
            DB = BaseModal.GetStaticDB();
        }

        public Database DB { get; private set; }

        public void Dispose()
        {
            if (DB != null)
            {
                DB.Dispose();
                DB = null;
            }
        }
    }
}
