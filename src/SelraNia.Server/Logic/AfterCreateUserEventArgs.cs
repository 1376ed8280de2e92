/*
 * Event data holding the User entity produced by a creation, exposed read-only through UserEntity
 * to after-create handlers.
 */
using System;

namespace SelraNia.Server.Logic
{
    public class AfterCreateUserEventArgs : EventArgs
    {
        SelraNia.Common.Entities.User user;

        public AfterCreateUserEventArgs(SelraNia.Common.Entities.User user)
        {
            this.user = user;
        }

        public SelraNia.Common.Entities.User UserEntity
        {
            get { return user; }
        }
    }
}
