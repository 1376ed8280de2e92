/*
 * Event data holding the User entity as read after an update; SetUserDetails passes it to
 * after-update handlers.
 */
using System;

namespace SelraNia.Server.Logic
{
    public class AfterUpdateUserEventArgs : EventArgs
    {
        SelraNia.Common.Entities.User user;

        public AfterUpdateUserEventArgs(SelraNia.Common.Entities.User user)
        {
            this.user = user;
        }

        public SelraNia.Common.Entities.User UserEntity
        {
            get { return user; }
        }
    }
}
