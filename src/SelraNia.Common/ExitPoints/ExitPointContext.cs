using System;
using System.Collections.Generic;

namespace SelraNia.Common.ExitPoints
{
    /// <summary>What the server hands to every exit point module call.</summary>
    public class ExitPointContext
    {
        private readonly Dictionary<string, object> m_items = new Dictionary<string, object>();

        public ExitPointContext(ExitPointAccount account)
        {
            if (account == null)
            {
                throw new ArgumentNullException("account");
            }

            Account = account;
        }

        public ExitPointAccount Account { get; private set; }

        /// <summary>Values the modules of one run share with each other.</summary>
        public IDictionary<string, object> Items
        {
            get { return m_items; }
        }
    }
}
